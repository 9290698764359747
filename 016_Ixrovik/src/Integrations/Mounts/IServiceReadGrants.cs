namespace Ixrovik.Integrations.Mounts;

/// <summary>Decides whether one authenticated store subject holds a read grant on exactly one mount.</summary>
public interface IServiceReadGrants
{
    /// <summary>True when a live read grant is recorded for the exact mount, store, and subject.</summary>
    Task<bool> IsGrantedAsync(
        MountIdentity mount,
        string storeId,
        string subjectId,
        CancellationToken cancellationToken = default);
}
