using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// A TYPO3 site is read as each person's own TYPO3 backend user: a read with no signed-in person is
/// refused, and a person's read is refused for whatever reason the mount gives for their link.
/// </summary>
internal sealed class Typo3ReadAttribution(Typo3Mount mount) : IReadAttributionExtension
{
    private readonly Typo3Mount _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    public bool ReadsAsPerson => true;

    public string? ReadRefusalFor(ActingSubject subject)
    {
        // Only a person with a non-blank subject id can read. Services, an empty id, or a null
        // subject are refused before the mount is asked.
        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return "This TYPO3 site is read as each person's own TYPO3 backend user, and no signed-in person is known for this read.";
        }

        // A null from the mount means the person's link allows the read. Any text is the refusal
        // shown to them.
        return _mount.PersonLinkRefusalFor(subject);
    }
}
