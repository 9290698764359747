/*
 * Exposes one provider's mount owners with the same Provider, CmsName, RevisionTables and
 * IsOwnershipRefusal members as the planner interface. Stores are read asynchronously, ApplyAsync
 * acts on one mount key, and the TryGet members report success as a bool with the value in an out
 * parameter.
 */
using Ixrovik.Providers;

namespace Ixrovik.Server.ContentMounts;

/// <summary>The mount owners of one provider.</summary>
public interface IMountOwnerRegistry
{
    string Provider { get; }

    string CmsName { get; }

    IReadOnlyList<string> RevisionTables { get; }

    Task<IReadOnlyList<ContentStoreRegistration>> GetStoresAsync(CancellationToken cancellationToken = default);

    Task ReconcileAsync(CancellationToken cancellationToken = default);

    Task ApplyAsync(string mountKey, CancellationToken cancellationToken = default);

    bool TryGetApplying(string mountKey, int mountRevision, out MountHealth health);

    bool TryGetOwner(string mountKey, out IMountOwner? owner);

    IReadOnlyList<ConfiguredMountOwner> GetConfiguredOwners();

    bool IsOwnershipRefusal(Exception exception);
}
