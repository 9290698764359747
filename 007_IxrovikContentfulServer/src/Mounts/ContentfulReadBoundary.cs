using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Providers;
using Ixrovik.Server.ContentMounts;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// One read opened over a mount's registered generation: it holds the generation's lease, resolves
/// the service read credential of exactly that generation and publishes at most one read
/// candidate. Disposing it releases the lease; afterwards nothing resolves or publishes.
/// </summary>
internal sealed class ContentfulReadBoundary(
    MountGenerationLease<ContentfulMountGeneration> lease,
    Func<ContentfulMountIdentity, ContentfulReadCredentialResolution> resolveServiceCredential,
    Func<ContentfulAuthorizedContentRegistration, ContentStoreRegistration?> publish) : IDisposable
{
    private MountGenerationLease<ContentfulMountGeneration>? _lease = lease ?? throw new ArgumentNullException(nameof(lease));
    private readonly Func<ContentfulMountIdentity, ContentfulReadCredentialResolution> _resolve =
        resolveServiceCredential ?? throw new ArgumentNullException(nameof(resolveServiceCredential));
    private readonly Func<ContentfulAuthorizedContentRegistration, ContentStoreRegistration?> _publish =
        publish ?? throw new ArgumentNullException(nameof(publish));
    private readonly object _sync = new();
    private bool _published;

    /// <summary>The service read credential for <paramref name="requested"/>, or unavailable once the boundary is closed.</summary>
    public ContentfulReadCredentialResolution ResolveServiceCredential(ContentfulMountIdentity requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        lock (_sync)
            return _lease is null ? ContentfulReadCredentialResolution.Unavailable : _resolve(requested);
    }

    /// <summary>Publishes the candidate once; a second attempt, or one after the boundary closed, publishes nothing.</summary>
    public bool TryPublish(ContentfulAuthorizedContentRegistration candidate, out ContentStoreRegistration? published)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        lock (_sync)
        {
            published = null;
            if (_published || _lease is null)
                return false;
            _published = true;
            published = _publish(candidate);
            return published is not null;
        }
    }

    public void Dispose()
    {
        MountGenerationLease<ContentfulMountGeneration>? lease;
        lock (_sync)
        {
            lease = _lease;
            _lease = null;
        }

        lease?.Dispose();
    }
}
