/*
 * Reads a content row for a task only on behalf of an existing non-agent account: coordinates are
 * validated, the account is resolved and impersonated, and the row is read and access-checked
 * inside that scope. TaskContentCoordinates holds the shape rules for store, item and locale, for
 * required and optional targets.
 */
using System;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Tasks;

internal static class TaskContentAuthorization
{
    internal static ContractRow Read(
        IContentSubjectResolver subjects,
        IActingContextSwitcher switcher,
        string user,
        string store,
        Guid itemId,
        string locale)
    {
        // Coordinates are checked before the account, so malformed input fails with
        // ArgumentException even for an unknown user.
        TaskContentCoordinates.Validate(store, itemId, locale);
        // Names starting with "Agent:" are refused here, so content is read only under a user
        // account.
        if (string.IsNullOrWhiteSpace(user) || user.StartsWith("Agent:", StringComparison.Ordinal)
            || subjects == null || switcher == null || !subjects.Exists(user))
        {
            throw new UnauthorizedAccessException("An existing initiating account is required to access content");
        }
        ContentSubject subject = subjects.Describe(user);
        // The resolved name must match ordinally, including case.
        if (subject == null || !string.Equals(subject.UserName, user, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("The initiating account could not be resolved exactly");
        }
        // The scope is disposed when the method returns or throws, so the read and both access
        // checks run as the subject.
        using var scoped = switcher.Impersonate(subject) ?? throw new UnauthorizedAccessException("The initiating account scope is unavailable");
        var row = ContractRowReads.Describe(store, itemId, locale, null);
        if (row == null || !row.Is(store, itemId, locale, null) || row.Version < 0)
        {
            throw new ArgumentException("Content did not resolve to the exact requested coordinate");
        }
        // Anything other than exactly true from the item check denies, and the locale check must
        // also pass.
        if (ContractAccess.MayReadAs(store, itemId, locale, subject) != true || !MayReadLocaleOfItem(store, itemId, locale, subject))
        {
            throw new UnauthorizedAccessException("The initiating account cannot read this content");
        }
        return row;
    }

    private static bool MayReadLocaleOfItem(string store, Guid itemId, string locale, ContentSubject subject)
    {
        // Any exception while resolving the store or checking the locale counts as denial.
        try
        {
            IContentAccess access = ContractAccess.Stores?.Resolve(store)?.Access;
            return access != null && access.MayReadLocale(new ContentRef(store, itemId, locale, VersionSelector.Current), subject);
        }
        catch (Exception) { return false; }
    }
}

internal static class TaskContentCoordinates
{
    internal static void Validate(string store, Guid itemId, string locale)
    {
        if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("A targetStore with an exact content store identity is required.");
        }
        // Example: locale " en" fails because it differs from its trimmed form; "*" is refused
        // too, so one locale must be named.
        if (itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || locale.Length > 50 || locale == "*" || locale != locale.Trim() || locale.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("An explicit target item and locale are required.");
        }
    }

    /// <summary>
    /// Allows either an item with a valid store and locale, or none of the three.
    /// </summary>
    internal static void ValidateOptional(string store, Guid? itemId, string locale)
    {
        if (itemId.HasValue)
        {
            Validate(store, itemId.Value, locale);
        }
        else if (store != null || locale != null)
        {
            throw new ArgumentException("A store or locale cannot be supplied without a target item.");
        }
    }
}
