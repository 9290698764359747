using Ixrovik.Content;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// The two readers a change adapter reads with: one for settling and
/// renewal, one for screens shown to a person.
/// </summary>
/// <remarks>
/// When the mount attributes work to a linked person, both go through
/// that person's own reader, which exists only for a linked person with
/// a known incarnation. Otherwise settling uses the mount's service
/// reader and screens use the service reader narrowed to the person
/// (<see cref="ForScreen"/>).
/// </remarks>
internal static class UmbracoChangeReaders
{
    /// <summary>
    /// The reader a settle or renewal resolves its containers with.
    /// </summary>
    public static UmbracoReader? ForSettle(UmbracoMount mount, ActingSubject? person)
        => mount.Attribution is UmbracoAttribution.LinkedPerson
            ? Person(mount, person)
            : mount.ServiceReader;

    /// <summary>
    /// The reader a screen carrying reasons to the person shows with.
    /// </summary>
    public static UmbracoReader? ForScreen(UmbracoMount mount, ActingSubject? person)
        => mount.Attribution is not UmbracoAttribution.LinkedPerson
            ? mount.ServiceReader.For(person)
            : Person(mount, person);

    /// <summary>
    /// A reader exists only for a person-kind subject with a non-blank id, configured gateways, and
    /// a link in the Linked state with an incarnation; anything else gives null, so callers under
    /// linked attribution must handle a null reader.
    /// </summary>
    private static UmbracoReader? Person(UmbracoMount mount, ActingSubject? person) =>
        person is { Kind: ActingSubjectKind.Person }
            && !string.IsNullOrWhiteSpace(person.SubjectId)
            && mount.PersonGateways != null
            && mount.PersonLinkOf(person) is { State: UmbracoPersonLinkState.Linked, Incarnation: { } incarnation }
            ? UmbracoReader.Person(person.SubjectId, incarnation,
                mount.PersonGateways.GatewaysFor(person, incarnation))
            : null;
}
