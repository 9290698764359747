using Ixrovik.Content;

namespace Ixrovik.Contentful.Contracts;

/// <summary>The answers <see cref="ContentfulAccessAuthority"/> asks of a mount, taken from
/// a <see cref="ContentfulItemProvider"/>.</summary>
public sealed class ContentfulProviderAttribution : IContentfulMountAttribution
{
    private readonly ContentfulItemProvider _provider;

    public ContentfulProviderAttribution(ContentfulItemProvider provider) =>
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// Every answer is read from the provider on each call, so a change to its options or state is
    /// seen at the next decision.
    /// </summary>
    public bool RequiresLinkedUser => _provider.Options.RequiresLinkedUserAttribution;

    public bool CanWrite => _provider.CanWrite;

    public bool HasServiceCredential => _provider.HasServiceManagementCredential;

    public ActingSubject? ActingSubject => _provider.MountActor;

    public bool HasActiveLink(ActingSubject subject) => _provider.HasActiveLinkFor(subject);

    /// <summary>Always <c>false</c>: no service grant is consulted.</summary>
    public bool HasServiceGrant(ActingSubject subject) => false;

    /// <summary>Whether the provider's review guests know the subject.</summary>
    public bool ReadsAsReviewGuest(ActingSubject subject) => _provider.ReviewGuests?.GuestFor(subject) is not null;
}
