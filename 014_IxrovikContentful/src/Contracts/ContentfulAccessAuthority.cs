using Ixrovik.Content;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The decisions Pos.0009 A13 fixes for what a credential may do inside one mount, made once
/// (pos.0010 A19, A20).
/// </summary>
/// <remarks>
/// Surface-blind by construction: a decision returns only yes or no, because what to say
/// about a refusal is the provider's business.
/// </remarks>
public sealed class ContentfulAccessAuthority
{
    private readonly IContentfulMountAttribution _mount;

    public ContentfulAccessAuthority(IContentfulMountAttribution mount) =>
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <summary>Whether the subject may read what the mount mounts.</summary>
    public bool MayRead(ContentSubject? subject) => Decide(subject, editing: false);

    /// <summary>Whether the subject may change it. Reads are necessary but not sufficient:
    /// an edit the mount cannot write is refused here.</summary>
    public bool MayEdit(ContentSubject? subject) => Decide(subject, editing: true);

    /// <summary>
    /// The order matters. An unresolved principal is refused first. A read-only mount refuses every
    /// edit before any credential is consulted. A service is decided only by the mount's service
    /// credential and never by links or grants.
    /// </summary>
    private bool Decide(ContentSubject? subject, bool editing)
    {
        var acting = Resolve(subject);
        if (acting is null)
        {
            return false;
        }

        if (editing && !_mount.CanWrite)
        {
            return false;
        }

        if (acting.Kind == ActingSubjectKind.System)
        {
            return _mount.HasServiceCredential;
        }

        // Anything other than a person with a subject id is refused as given.
        if (acting.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(acting.SubjectId))
        {
            return false;
        }

        // A review guest may read but never edit.
        if (!editing && _mount.RequiresLinkedUser && _mount.ReadsAsReviewGuest(acting))
        {
            return true;
        }

        // A linked-user mount needs an active link for the person; any other mount needs a service
        // grant for them.
        return _mount.RequiresLinkedUser
            ? _mount.HasActiveLink(acting)
            : _mount.HasServiceGrant(acting);
    }

    private ActingSubject? Resolve(ContentSubject? subject)
    {
        // An explicit subject overrides the mount's declared actor, even when it resolves to null.
        if (subject is not null)
        {
            return subject.Acting();
        }

        // Without a subject the mount's own declared acting subject answers; an anonymous
        // one is no principal.
        var declared = _mount.ActingSubject;
        return declared is not null && declared.Kind != ActingSubjectKind.Unknown ? declared : null;
    }
}
