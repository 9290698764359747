using Ixrovik.Content;
using Ixrovik.Security;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Which verified subject a projection reads through: it must be a person.
/// </summary>
public static class ProjectionSubject
{
    /// <summary>Why a subject that is not a person is refused.</summary>
    public const string NotAPersonReason = "A projection is one verified person's: a person with a stable subject id.";

    /// <summary>
    /// The person's <c>SubjectId</c>. Refused unless the subject is a person with a
    /// non-blank subject id.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="person"/> is null</exception>
    /// <exception cref="ArgumentException">it is another kind or names no subject</exception>
    public static string RequirePerson(ActingSubject person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // Blank means null, empty or whitespace; such an id cannot identify a person.
        return person.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(person.SubjectId)
            ? throw new ArgumentException(NotAPersonReason, nameof(person))
            : person.SubjectId;
    }
}
