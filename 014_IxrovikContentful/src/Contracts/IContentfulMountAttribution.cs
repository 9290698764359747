using Ixrovik.Content;

namespace Ixrovik.Contentful.Contracts;

/// <summary>What <see cref="ContentfulAccessAuthority"/> needs to know about one mount.</summary>
public interface IContentfulMountAttribution
{
    bool RequiresLinkedUser { get; }

    bool CanWrite { get; }

    bool HasServiceCredential { get; }

    ActingSubject? ActingSubject { get; }

    bool HasActiveLink(ActingSubject subject);

    bool HasServiceGrant(ActingSubject subject);

    /// <summary>Whether the subject may read as a review guest. No one does unless the mount says so.</summary>
    public bool ReadsAsReviewGuest(ActingSubject subject) => false;
}
