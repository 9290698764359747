using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Server.ContentMounts;

/// <summary>Decides whether a person may author through a projection store.</summary>
public sealed class ProjectionAuthoringGate : IProjectionAuthoringGate
{
    private readonly IReadOnlyList<IMountOwnerRegistry> _registries;
    private readonly IServiceReadGrants? _grants;

    public ProjectionAuthoringGate(IEnumerable<IMountOwnerRegistry> registries, IServiceReadGrants? grants)
    {
        _registries = [.. registries ?? throw new ArgumentNullException(nameof(registries))];
        _grants = grants;
    }

    /// <summary>
    /// Allowed when the projection does not ask to be asked. Otherwise the provenance must be the
    /// actor's own, its mount still served and a service grant still current.
    /// </summary>
    public async Task<ProjectionAuthoring> MayAuthorAsync(ContentStoreRegistration projection,
        IRequestProjectionProvenanceExtension provenance, ActingSubject actor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(provenance);
        var extension = projection.GetCapability<IProjectionAuthoringExtension>();
        if (extension is null)
            return ProjectionAuthoring.Allowed;
        if (PersonsOwnProvenance(projection, actor, provenance.Mount, provenance.StoreId) is null
            || !_registries.Any(registry
                => string.Equals(registry.Provider, provenance.Mount.Provider, StringComparison.Ordinal)
                   && registry.TryGetOwner(provenance.Mount.Key.Value, out _)))
            return ProjectionAuthoring.Refused(ProjectionAuthoringStatus.NotConnected);
        if (provenance.AccessMode == ProjectionAccessMode.ServiceGrant
            && (_grants is null || !await _grants.IsGrantedAsync(provenance.Mount, provenance.StoreId,
                actor.SubjectId, cancellationToken).ConfigureAwait(false)))
            return ProjectionAuthoring.Refused(ProjectionAuthoringStatus.NotGranted);
        // The projection's extension is the one that asked this gate, so it is not asked back.
        return ProjectionAuthoring.Allowed;
    }

    /// <summary>
    /// The projection's provenance when it is the actor's own through <paramref name="mount"/> against
    /// the store <paramref name="storeId"/>: the actor is a person, and the provenance names this mount,
    /// this store and that person. Null otherwise.
    /// </summary>
    public static IRequestProjectionProvenanceExtension? PersonsOwnProvenance(
        ContentStoreRegistration projection, ActingSubject actor, MountIdentity mount, string storeId)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(mount);
        if (actor is null || actor.Kind != ActingSubjectKind.Person || string.IsNullOrWhiteSpace(actor.SubjectId))
            return null;
        var provenance = projection.GetCapability<IRequestProjectionProvenanceExtension>();
        return provenance is not null
               && mount.Equals(provenance.Mount)
               && string.Equals(provenance.StoreId, storeId, StringComparison.Ordinal)
               && string.Equals(provenance.SubjectId, actor.SubjectId, StringComparison.Ordinal)
            ? provenance
            : null;
    }
}
