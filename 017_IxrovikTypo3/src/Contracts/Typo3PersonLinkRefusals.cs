using Ixrovik.Content;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Typo3.Contracts;

/// <summary>What an adapter tells a person when Ixrovik refuses the TYPO3 backend user linked to them.
/// The same situation refuses the same way from every TYPO3 adapter, so the message is one.</summary>
internal static class Typo3PersonLinkRefusals
{
    /// <summary>The request holds no link to a backend user of this installation.</summary>
    public static string NotLinked(ActingSubject person, string origin, string mountKey)
        => $"{Who(person)} is not linked to a TYPO3 backend user of the site at {origin}: Ixrovik reads and " +
           $"writes TYPO3 only as a person's own backend user. Sign in to TYPO3 under " +
           $"Settings → Personal → Connected Accounts{MountRefusalMarker.Of(mountKey)}.";

    /// <summary>The link fact is transiently unreadable.</summary>
    public static string Unavailable(string origin)
        => $"Ixrovik could not read the links to TYPO3 backend users of the site at {origin} now; nothing is " +
           "read for this person. Try again.";

    /// <summary>The linked backend user fails the connector's per-subject checks.</summary>
    public static string SubjectRefused(ActingSubject person, string user, string refusal, string origin,
        string mountKey)
        => $"{Who(person)} is linked to the TYPO3 backend user {user} of the site at {origin}, but the " +
           $"Ixrovik connector will not act as that user ({refusal switch {
               "subject-malformed" => "it is not a backend user uid",
               "subject-unknown" => "no such backend user, or it is disabled",
               "subject-not-member" => "the user is not a member of the workspace",
               "subject-privileged" => "an administrator is never acted as",
               "subject-not-opted-in" => "the user is not in the connector's opt-in group",
               _ => refusal
           }}). A TYPO3 administrator fixes the user (Ixrovik asks again within a few minutes), or an " +
           $"administrator links the person to another one{MountRefusalMarker.Of(mountKey)}.";

    /// <summary>The refusal message for the state of <paramref name="link"/>, or null for a linked state
    /// (the caller handles it). No link at all reads as not linked.</summary>
    public static string? For(MountPersonLink? link, ActingSubject person, string origin, string mountKey)
        => link?.State switch
        {
            MountPersonLinkState.Linked => null,
            MountPersonLinkState.Unavailable => Unavailable(origin),
            _ => NotLinked(person, origin, mountKey)
        };

    /// <summary>The person's user name, else their subject id, else a generic sentence opening.</summary>
    private static string Who(ActingSubject person) => person.UserName ?? person.SubjectId ?? "This person";
}
