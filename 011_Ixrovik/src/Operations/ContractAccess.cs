using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Security;

namespace Ixrovik.Operations;

/// <summary>The access questions an editor request puts to the store an item lives in, through
/// its <see cref="IContentAccess"/> face.</summary>
/// <remarks>Every answer is <see langword="true"/> or <see langword="false"/> where the store
/// could be asked, and <see langword="null"/> where it could not (no store, item, locale or
/// access face, or the store failed to answer); a caller grants only on an explicit
/// <see langword="true"/>. A null subject leaves the choice of subject to the store.</remarks>
public static class ContractAccess
{
    /// <summary>The content-store registry the questions resolve from; located once, read live.</summary>
    private static readonly LocatedOnce<IContentStores> Registry = new();

    /// <summary>The content-store registry the access questions resolve against.</summary>
    public static IContentStores Stores { get => PersonReadRoute.InScope(Registry.Value); set => Registry.Value = value; }

    /// <summary>Whether the subject may read the item (current version) in
    /// <paramref name="locale"/>, or the store's default locale when it is blank.</summary>
    public static bool? MayRead(string? storeId, Guid itemId, string? locale, ContentSubject? subject = null)
        => Ask(storeId, itemId, locale, 0, (access, reference) => access.MayRead(reference, subject));

    /// <summary>Whether the subject may read the item a reference names.</summary>
    public static bool? MayRead(ContentRef? reference, ContentSubject? subject = null)
        => Ask(reference, access => access.MayRead(reference!, subject));

    /// <summary>Whether the subject may read one version of the item.</summary>
    public static bool? MayReadAt(string? storeId, Guid itemId, string? locale, int version, ContentSubject? subject = null)
        => Ask(storeId, itemId, locale, version, (access, reference) => access.MayRead(reference, subject));

    /// <summary>Whether the subject may read both the item and its locale.</summary>
    public static bool? MayReadPair(string? storeId, Guid itemId, string? locale, ContentSubject? subject = null)
        => Ask(storeId, itemId, locale, 0, (access, reference) => access.MayRead(reference, subject) && access.MayReadLocale(reference, subject));

    /// <summary>Whether the subject may read the item in the store's default locale.</summary>
    public static bool? MayReadInStoreDefault(string? storeId, Guid itemId, ContentSubject? subject)
        => MayRead(storeId, itemId, null, subject);

    /// <summary>Whether the subject may read anything in a locale of the store.</summary>
    public static bool? MayReadLocale(string? storeId, string? locale, ContentSubject? subject = null)
    {
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(locale)) return null;
        IContentAccess? access = Backend(storeId!)?.Access;
        return access is null ? null : Answer(() => access.MayReadLocale(storeId!, locale!, subject));
    }

    /// <summary>Whether the named account may read the item; <see langword="false"/> for an
    /// account that cannot be described.</summary>
    public static bool? MayReadAs(string? storeId, Guid itemId, string? locale, string? userName)
    {
        if (string.IsNullOrWhiteSpace(userName)) return null;
        ContentSubject? subject = Describe(userName!);
        return subject is null ? false : MayRead(storeId, itemId, locale, subject);
    }

    /// <summary>Whether the subject may read the item.</summary>
    public static bool? MayReadAs(string? storeId, Guid itemId, string? locale, ContentSubject? subject)
        => MayRead(storeId, itemId, locale, subject);

    /// <summary>Whether the named account may read one version of the item. An administrator
    /// reads everything; an account that cannot be described reads nothing.</summary>
    public static bool? MayReadItemAs(string? storeId, Guid itemId, string? locale, int version, string? userName)
    {
        ContentSubject? subject = string.IsNullOrWhiteSpace(userName) ? null : Describe(userName!);
        if (subject is null) return false;
        return subject.IsAdministrator ? true : MayReadAt(storeId, itemId, locale, version, subject);
    }

    /// <summary>Whether the named account may edit one version of the item. An administrator
    /// edits everything; an account that cannot be described edits nothing.</summary>
    public static bool? MayEditAs(string? storeId, Guid itemId, string? locale, int version, string? userName)
    {
        ContentSubject? subject = string.IsNullOrWhiteSpace(userName) ? null : Describe(userName!);
        if (subject is null) return false;
        return subject.IsAdministrator ? true : MayEdit(storeId, itemId, locale, version, subject);
    }

    /// <summary>Whether the subject may edit one version of the item.</summary>
    public static bool? MayEdit(string? storeId, Guid itemId, string? locale, int version, ContentSubject? subject = null)
        => Ask(storeId, itemId, locale, version, (access, reference) => access.MayEdit(reference, subject));

    /// <summary>Whether the subject may rename the item.</summary>
    public static bool? MayRename(string? storeId, Guid itemId, string? locale, ContentSubject? subject = null)
        => Ask(storeId, itemId, locale, 0, (access, reference) => access.MayRename(reference, subject));

    /// <summary>Whether the subject may create items below the parent.</summary>
    public static bool? MayCreate(string? storeId, Guid parentId, string? locale, ContentSubject? subject = null)
        => Ask(storeId, parentId, locale, 0, (access, reference) => access.MayCreate(reference, null, subject));

    /// <summary>Whether the acting person may create an item of one type (by its type key)
    /// below the parent.</summary>
    public static bool? MayCreateItemAs(string? storeId, Guid parentId, string? locale, string? typeKey)
        => Ask(storeId, parentId, locale, 0, (access, reference) => access.MayCreate(reference, string.IsNullOrWhiteSpace(typeKey) ? null : typeKey));

    /// <summary>Whether the acting person may create an item of one type (by its native id)
    /// below the parent; <see cref="Guid.Empty"/> asks only for the right to create there.
    /// <see langword="null"/> where the store names no type for the id.</summary>
    public static bool? MayCreateItem(string? storeId, Guid parentId, string? locale, Guid typeId)
    {
        if (typeId == Guid.Empty) return MayCreateItemAs(storeId, parentId, locale, null);
        if (string.IsNullOrWhiteSpace(storeId)) return null;

        string? typeKey;
        try
        {
            typeKey = Backend(storeId!)?.Types?.TypeKeyOf(storeId!, typeId);
        }
        catch (Exception)
        {
            return null;
        }

        return typeKey is null ? null : MayCreateItemAs(storeId, parentId, locale, typeKey);
    }

    /// <summary>One question about one item, put to the access face of its store.</summary>
    private static bool? Ask(string? storeId, Guid itemId, string? locale, int version, Func<IContentAccess, ContentRef, bool> question)
    {
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return null;

        ContentBackend? backend = Backend(storeId!);
        string? language = string.IsNullOrWhiteSpace(locale) ? backend?.DefaultLocale : locale;
        if (backend?.Access is null || string.IsNullOrWhiteSpace(language)) return null;

        VersionSelector selector;
        try
        {
            // A positive number names a persisted version through the store's own mapping.
            selector = version > 0 ? backend.Editable.SelectorForPersistedVersion(version) : VersionSelector.Current;
        }
        catch (Exception)
        {
            return null;
        }

        var reference = new ContentRef(storeId!, itemId, language!, selector);
        return Answer(() => question(backend.Access, reference));
    }

    /// <summary>One question about the item a reference names.</summary>
    private static bool? Ask(ContentRef? reference, Func<IContentAccess, bool> question)
    {
        if (reference is null) return null;
        IContentAccess? access = Backend(reference.StoreId)?.Access;
        return access is null ? null : Answer(() => question(access));
    }

    /// <summary>A store that fails to answer leaves the question open.</summary>
    private static bool? Answer(Func<bool> question)
    {
        try
        {
            return question();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The account a name describes, or <see langword="null"/> when it describes none.</summary>
    private static ContentSubject? Describe(string userName)
    {
        try
        {
            return ContentSubjects.DescribeAccount(userName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The store's backend, or <see langword="null"/> when the registry is unreachable
    /// or the store cannot load.</summary>
    private static ContentBackend? Backend(string storeId)
    {
        try
        {
            return Stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
