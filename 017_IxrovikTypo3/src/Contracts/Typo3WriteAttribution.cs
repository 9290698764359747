using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// A TYPO3 site is written as each person's own TYPO3 backend user: a write with no signed-in
/// person is refused, and a person's write is refused for whatever reason the mount gives for
/// their link.
/// </summary>
internal sealed class Typo3WriteAttribution(Typo3Mount mount) : IWriteAttributionExtension
{
    private readonly Typo3Mount _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    public string? WriteRefusalFor(ActingSubject subject)
    {
        // Only a person with a non-blank subject id writes; anyone else is refused before the
        // mount is asked.
        if (subject is null || subject.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(subject.SubjectId))
        {
            return "This TYPO3 site is written as each person's own TYPO3 backend user, and no signed-in person is known for this write.";
        }

        return _mount.PersonLinkRefusalFor(subject);
    }
}
