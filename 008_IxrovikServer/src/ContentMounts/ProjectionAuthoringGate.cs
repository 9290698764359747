using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Providers;

namespace Ixrovik.Server.ContentMounts;

/// <summary>Decides whether a person may author through a projection store.</summary>
public sealed class ProjectionAuthoringGate
{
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
