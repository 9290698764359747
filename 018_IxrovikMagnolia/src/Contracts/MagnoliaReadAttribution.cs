using Ixrovik.Content;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Who a nameless Magnolia read is read as: the signed-in person, never a workspace anonymous
/// user pinned in configuration.
/// </summary>
internal sealed class MagnoliaReadAttribution(MagnoliaMount mount) : Ixrovik.Extensions.Attribution.IReadAttributionExtension
{
    private readonly MagnoliaMount _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    public bool ReadsAsPerson => true;

    public string? ReadRefusalFor(ActingSubject subject)
    {
        // Anything but a named person is refused here, before the mount is asked, so a service or
        // anonymous subject never reaches the per-person link check.
        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return "This Magnolia site is read as each person's own Magnolia user, and no signed-in person is known for this read.";
        }

        // Null means the read may go ahead; any text is the reason it is refused.
        return _mount.PersonLinkRefusalFor(subject);
    }
}
