using Ixrovik.Content;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>What an adapter tells a person when Ixrovik refuses the Magnolia person linked to them.
/// The same situation refuses the same way from every Magnolia adapter — the caller is not a Magnolia
/// user of the one author — so the message is one.</summary>
internal static class MagnoliaPersonLinkRefusals
{
    /// <summary>No person in play: this Magnolia site is read as each person's own Magnolia user, so a
    /// read with no signed-in person cannot be served at all.</summary>
    internal const string NoPerson = "This Magnolia site is read as each person's own Magnolia user, and " +
        "no signed-in person is known for this read.";

    /// <summary>The request holds no link to a Magnolia user of this author.</summary>
    public static string NotLinked(ActingSubject person, string origin, string mountKey)
        => $"{Who(person)} is not linked to a Magnolia user of the author at {origin}: Ixrovik reads and " +
           $"writes Magnolia only as a person's own Magnolia user. Sign in to Magnolia under " +
           $"Settings → Personal → Connected Accounts{MountRefusalMarker.Of(mountKey)}.";

    /// <summary>The link fact is transiently unreadable.</summary>
    public static string Unavailable(string origin)
        => $"Ixrovik could not read the links to Magnolia users of the author at {origin} now; nothing is " +
           "read for this person. Try again.";

    /// <summary>The linked subject fails the per-subject safety checks.</summary>
    public static string SubjectRefused(ActingSubject person, string username, string refusal, string origin,
        string mountKey)
        => $"{Who(person)} is linked to the Magnolia user '{username}' of the author at {origin}, but the " +
           $"Ixrovik connector will not act as that user ({refusal switch {
               "subject-unknown" => "no such user",
               "subject-disabled" => "the user is disabled",
               "subject-privileged" => "a superuser is never acted as",
               "subject-not-enabled" => "the user lacks the 'ixrovik-person' role",
               _ => refusal
           }}). A Magnolia administrator fixes the user (Ixrovik asks again within a few minutes), or an " +
           $"administrator links the person to another one{MountRefusalMarker.Of(mountKey)}.";

    /// <summary>The refusal message for the state of <paramref name="link"/>, or null for a linked state
    /// (the caller handles it).</summary>
    public static string? For(MountPersonLink link, ActingSubject person, string origin, string mountKey)
        => link.State switch
        {
            MountPersonLinkState.Linked => null,
            MountPersonLinkState.Unavailable => Unavailable(origin),
            _ => NotLinked(person, origin, mountKey)
        };

    /// <summary>
    /// Names the person at the start of the NotLinked and SubjectRefused sentences, so the last
    /// fallback is capitalized to read as a sentence opening. The order is user name first, then
    /// subject id, then the generic phrase. Only a null falls through to the next choice. The
    /// messages always name someone, even when the subject carries neither identifier.
    /// </summary>
    private static string Who(ActingSubject person) => person.UserName ?? person.SubjectId ?? "This person";
}
