using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Users;

/// <summary>
/// The outcome of resolving an action token to a credential identity link. Token-specific causes stay
/// distinct rather than collapsing into denial.
/// </summary>
public sealed class LinkedTokenLookup
{
    /// <param name="token">The action token carrying the answer; null unless <see cref="Status"/> is
    /// <see cref="LinkedTokenStatus.Linked"/> or <see cref="LinkedTokenStatus.Reserved"/>.</param>
    /// <param name="credentialId">The credential row id, for audit; null unless linked or reserved.</param>
    public LinkedTokenLookup(LinkedTokenStatus status, string token = null, long? credentialId = null)
    {
        // No cross-check between status and token here, so callers must keep the
        // null-unless-linked-or-reserved rule themselves.
        Status = status;
        Token = token;
        CredentialId = credentialId;
    }

    /// <summary>Why, or that, the lookup did not produce a linked token.</summary>
    public LinkedTokenStatus Status { get; }

    /// <summary>The linked action token; null unless <see cref="Status"/> is <see cref="LinkedTokenStatus.Linked"/>
    /// or <see cref="LinkedTokenStatus.Reserved"/>.</summary>
    public string Token { get; }

    /// <summary>The credential row id behind <see cref="Token"/>, for audit; null unless linked or reserved.</summary>
    public long? CredentialId { get; }
}

/// <summary>
/// The outcome of resolving a credential identity to its linked CMS user. Read-only, like
/// <see cref="LinkedTokenLookup"/>; person attribution is <see cref="LinkedPeopleLookup"/>, separate by design.
/// </summary>
public sealed class LinkedCmsUserLookup
{
    private LinkedCmsUserLookup(LinkedTokenStatus status, string cmsUserId)
    {
        Status = status;
        CmsUserId = cmsUserId;
    }

    /// <summary>A linked account.</summary>
    /// <param name="cmsUserId">The linked CMS user id; required.</param>
    public static LinkedCmsUserLookup Linked(string cmsUserId)
    {
        // Whitespace-only ids are refused too, so a Linked answer always carries a usable id.
        if (string.IsNullOrWhiteSpace(cmsUserId))
        {
            throw new ArgumentException("A linked answer names the CMS user id.", nameof(cmsUserId));
        }

        return new LinkedCmsUserLookup(LinkedTokenStatus.Linked, cmsUserId);
    }

    /// <summary>Why, or that, the lookup did not produce a linked account. <see cref="LinkedTokenStatus.Reserved"/> never
    /// appears here.</summary>
    public LinkedTokenStatus Status { get; }

    /// <summary>The linked CMS user id; null unless <see cref="Status"/> is <see cref="LinkedTokenStatus.Linked"/>.</summary>
    public string CmsUserId { get; }

    /// <summary>The conventional not-linked answer; shared because it carries nothing beyond its status.</summary>
    public static LinkedCmsUserLookup NotLinked { get; } = new(LinkedTokenStatus.NotLinked, null);

    /// <summary>The answer when the store itself could not be read, which callers refuse as an outage.</summary>
    public static LinkedCmsUserLookup Unavailable { get; } = new(LinkedTokenStatus.Unavailable, null);
}

/// <summary>
/// The outcome of resolving a credential identity to linked people. A credential may hold several linked
/// people, so the count is preserved rather than flattened to a boolean.
/// </summary>
public sealed class LinkedPeopleLookup
{
    private LinkedPeopleLookup(LinkedPeopleStatus status, IReadOnlyList<ActingSubject> people)
    {
        Status = status;
        People = people;
    }

    /// <summary>Builds a lookup from the linked people, whose count decides the status. Duplicate
    /// subject ids are collapsed, and more than one survives as
    /// <see cref="LinkedPeopleStatus.Multiple"/> — an
    /// ambiguity, not a selection rule.</summary>
    /// <param name="people">Linked people; required, and every entry must be a person subject with a
    /// subject id.</param>
    public static LinkedPeopleLookup Of(IEnumerable<ActingSubject> people)
    {
        if (people == null)
        {
            throw new ArgumentNullException(nameof(people));
        }

        var resolved = new List<ActingSubject>();
        // Ordinal comparison: subject ids differing only in case count as different people.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var person in people)
        {
            // One invalid entry rejects the whole list rather than being skipped, so a bad store
            // row cannot quietly shrink the count.
            if (person == null || person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId))
            {
                throw new ArgumentException("A linked person is a person subject with a subject id.", nameof(people));
            }

            // The first occurrence of a subject id wins; later duplicates are dropped, not merged.
            if (seen.Add(person.SubjectId))
            {
                resolved.Add(person);
            }
        }

        // The count is taken after de-duplication, e.g. three entries with two distinct ids give
        // Multiple, and two copies of one id give One.
        var status = resolved.Count == 0 ? LinkedPeopleStatus.None : resolved.Count == 1
            ? LinkedPeopleStatus.One
            : LinkedPeopleStatus.Multiple;
        // AsReadOnly wraps the private list, so callers cannot add to or remove from People.
        return new LinkedPeopleLookup(status, resolved.AsReadOnly());
    }

    /// <summary>How many linked people the credential holds.</summary>
    public LinkedPeopleStatus Status { get; }

    /// <summary>The linked people, in no significant order; empty unless <see cref="Status"/> is
    /// <see cref="LinkedPeopleStatus.One"/> or <see cref="LinkedPeopleStatus.Multiple"/>.</summary>
    public IReadOnlyList<ActingSubject> People { get; }

    /// <summary>The one linked person for callers that require exactly one; null for
    /// <see cref="LinkedPeopleStatus.None"/>, <see cref="LinkedPeopleStatus.Multiple"/> and
    /// <see cref="LinkedPeopleStatus.Unavailable"/> — they differ in <em>why</em> a linked answer is refused but not in the
    /// answer itself.</summary>
    public ActingSubject Person => Status == LinkedPeopleStatus.One ? People[0] : null;

    /// <summary>The conventional "no linked people" answer; shared because it carries nothing beyond
    /// its status.</summary>
    public static LinkedPeopleLookup None { get; } = new(LinkedPeopleStatus.None, Array.Empty<ActingSubject>());

    /// <summary>The answer when the store itself could not be read, which callers refuse as an outage,
    /// not as "not linked".</summary>
    public static LinkedPeopleLookup Unavailable { get; } = new(LinkedPeopleStatus.Unavailable, Array.Empty<ActingSubject>());
}
