using Ixrovik.Content;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// One person's standing link to an Umbraco user, for one installation. Identity is linked, never
/// derived from profile fields: <see cref="Incarnation"/> is the value the identity port owns for
/// the link, used as the expected value of a later write.
/// </summary>
public sealed record UmbracoPersonLink
{
    /// <summary>
    /// The factories keep Incarnation set only for Linked and BrokenReason set only for Broken.
    /// </summary>
    private UmbracoPersonLink(UmbracoPersonLinkState state, string? brokenReason, long? incarnation)
    {
        State = state;
        BrokenReason = brokenReason;
        Incarnation = incarnation;
    }

    /// <summary>A live link, carrying the incarnation expected by a later write.</summary>
    public static UmbracoPersonLink Linked(long incarnation) =>
        new(UmbracoPersonLinkState.Linked, null, incarnation);

    public static UmbracoPersonLink Broken(string reason)
    {
        // A blank reason is rejected because the refusal sentence repeats it word for word.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("A broken link names its reason.", nameof(reason));
        return new UmbracoPersonLink(UmbracoPersonLinkState.Broken, reason, null);
    }

    public static UmbracoPersonLink NotLinked { get; } = new(UmbracoPersonLinkState.NotLinked, null, null);
    /// <summary>
    /// Both states carry neither reason nor incarnation, so one shared instance each is enough.
    /// </summary>
    public static UmbracoPersonLink Unavailable { get; } = new(UmbracoPersonLinkState.Unavailable, null, null);

    public UmbracoPersonLinkState State { get; }

    public string? BrokenReason { get; }

    /// <summary>Present exactly when <see cref="State"/> is Linked — the compare-and-set expected value.</summary>
    public long? Incarnation { get; }
}

/// <summary>
/// Refusal sentences for personal Umbraco identity. Refusals carry the mount marker where a mount
/// key is given, so a composing shell can place them in the owning region.
/// </summary>
public static class UmbracoPersonLinkRefusals
{
    public const string ConnectAction = "sign in with Umbraco under Settings → Personal → Connected Accounts";

    public const string UnknownWriter =
        "Umbraco write refused because the acting identity is unknown. Sign in with a verified account and try again.";

    public static string? For(UmbracoPersonLink link, ActingSubject person, string origin, string? mountKey)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(person);
        // The refusal names the person by user name, else subject id, else a generic phrase, so it
        // never has an empty subject.
        var name = person.UserName ?? person.SubjectId ?? "This person";
        // Every state except Linked, NotLinked and Broken, Unavailable included, falls through to
        // the retry-later sentence, which carries no mount marker.
        return link.State switch
        {
            // A live link writes; there is nothing to refuse.
            UmbracoPersonLinkState.Linked => null,
            UmbracoPersonLinkState.NotLinked =>
                $"{name} has no linked Umbraco account for {origin} — {ConnectAction}" + MountMarker(mountKey) + ".",
            // The host's reason is stated as given.
            UmbracoPersonLinkState.Broken =>
                $"{name}'s Umbraco sign-in for {origin} has ended: {link.BrokenReason} Use Settings → Personal → Connected Accounts" + MountMarker(mountKey) + ".",
            _ => Unavailable(origin)
        };
    }

    /// <summary>The site states no installation identity.</summary>
    public static string NoInstallation(string origin, string? mountKey) =>
        $"Personal Umbraco accounts are unavailable for {origin}: the site states no installation identity (install the current " +
        "Ixrovik.Umbraco package there), and Ixrovik keeps a person's Umbraco account per installation" + MountMarker(mountKey) + ".";

    /// <summary>
    /// No mount key is taken here, so this sentence cannot be placed in an owning region.
    /// </summary>
    public static string Unavailable(string origin) =>
        $"Umbraco account linking is unavailable for {origin} — try again later.";

    /// <summary>The link was replaced since the view opened.</summary>
    public static string Replaced(ActingSubject person, string origin, string? mountKey)
    {
        ArgumentNullException.ThrowIfNull(person);
        return $"{person.UserName ?? person.SubjectId ?? "This person"}'s Umbraco link for {origin} was replaced since this view opened — reload to continue with the account linked now" + MountMarker(mountKey) + ".";
    }

    public static string MountMarker(string? mountKey) => MountRefusalMarker.Of(mountKey);
}
