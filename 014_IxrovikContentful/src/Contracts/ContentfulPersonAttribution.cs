using System;
using Ixrovik.Content;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// A mount's attribution with the person acting: every question about the mount is answered by
/// the mount itself, and the acting subject is the given person.
/// </summary>
internal sealed class ContentfulPersonAttribution(IContentfulMountAttribution mount, ActingSubject person)
    : IContentfulMountAttribution
{
    /// <summary>
    /// Only the acting subject is replaced; every other answer comes from the wrapped mount.
    /// </summary>
    private readonly IContentfulMountAttribution _mount
        = mount ?? throw new ArgumentNullException(nameof(mount));

    public bool RequiresLinkedUser => _mount.RequiresLinkedUser;
    public bool CanWrite => _mount.CanWrite;
    public bool HasServiceCredential => _mount.HasServiceCredential;

    /// <inheritdoc/>
    public ActingSubject ActingSubject { get; } = person ?? throw new ArgumentNullException(nameof(person));

    public bool HasActiveLink(ActingSubject subject) => _mount.HasActiveLink(subject);
    public bool HasServiceGrant(ActingSubject subject) => _mount.HasServiceGrant(subject);
    public bool ReadsAsReviewGuest(ActingSubject subject) => _mount.ReadsAsReviewGuest(subject);
}

internal static class ContentfulActingCalls
{
    // The call context a write runs under: the attribution's acting subject, or none.
    internal static CmaCallContext? Of(IContentfulMountAttribution? attribution)
        => attribution is not null ? new CmaCallContext(attribution.ActingSubject) : null;
}
