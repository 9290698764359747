using Ixrovik.Content;

namespace Ixrovik.PersonPreview;

/// <summary>
/// The active person a preview acts as, carried from mint into the ticket and
/// from the ticket into every read.
/// </summary>
public sealed record PreviewPerson(Guid SubjectId, string UserName, Guid SecurityStamp)
{
    /// <summary>
    /// The person as an acting user, so the preview runs under exactly the
    /// authority granted to them.
    /// </summary>
    public ActingSubject Acting => new(ActingSubjectKind.Person, SubjectId.ToString("D"), UserName);
}
