using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// A projection registration's provenance: the mount it was built over, its store, the person it reads for and the
/// access mode, bound to the registration once that is built so the provenance answers for that registration alone.
/// </summary>
public sealed class BoundProjectionProvenance : IRequestProjectionProvenanceExtension
{
    private readonly IEqualityComparer<string> _storeIds;
    private ContentStoreRegistration? _registration;

    /// <param name="mount">The mount the projection was built over.</param>
    /// <param name="storeId">The projection's store.</param>
    /// <param name="subjectId">The person the projection reads for.</param>
    /// <param name="accessMode">How the projection reaches the store.</param>
    /// <param name="storeIds">How the store's ids compare; ordinal when none is given.</param>
    public BoundProjectionProvenance(MountIdentity mount, string storeId, string subjectId, ProjectionAccessMode accessMode, IEqualityComparer<string>? storeIds = null)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        Mount = mount;
        StoreId = storeId;
        SubjectId = subjectId;
        AccessMode = accessMode;
        _storeIds = storeIds ?? StringComparer.Ordinal;
    }

    public MountIdentity Mount { get; }

    public string StoreId { get; }

    public string SubjectId { get; }

    public ProjectionAccessMode AccessMode { get; }

    /// <summary>The registration this provenance is bound to; null until <see cref="Bind"/>.</summary>
    public ContentStoreRegistration? Registration => Volatile.Read(ref _registration);

    /// <summary>Binds the provenance to the registration built over it; a provenance is bound once.</summary>
    /// <exception cref="InvalidOperationException">The provenance is already bound to another registration.</exception>
    public void Bind(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        var bound = Interlocked.CompareExchange(ref _registration, registration, null);
        if (bound is not null && !ReferenceEquals(bound, registration))
            throw new InvalidOperationException("A projection's provenance is bound to the one registration built over it.");
    }

    /// <summary>True for the bound registration itself, or, before binding, for a registration of this store.</summary>
    public bool MatchesRegistration(ContentStoreRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        return Registration is { } bound
            ? ReferenceEquals(bound, registration)
            : _storeIds.Equals(registration.Store.Id, StoreId);
    }

    /// <summary>True for a reference into this projection's store.</summary>
    public bool Holds(ContentRef reference) => reference is not null && _storeIds.Equals(reference.StoreId, StoreId);
}
