using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>Write attribution for the Magnolia provider: a write needs a signed-in person, whose link
/// to a Magnolia user the mount checks.</summary>
internal sealed class MagnoliaWriteAttribution(MagnoliaMount mount) : IWriteAttributionExtension
{
    public string? WriteRefusalFor(ActingSubject? subject)
    {
        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return "This Magnolia site is read as each person's own Magnolia user, and no signed-in person is known for this read.";
        }

        return mount.PersonLinkRefusalFor(subject);
    }
}
