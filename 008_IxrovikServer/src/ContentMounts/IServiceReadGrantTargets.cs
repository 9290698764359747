namespace Ixrovik.Server.ContentMounts;

/// <summary>Resolves the targets of service read grants for a provider's mounts.</summary>
internal interface IServiceReadGrantTargets
{
    string Provider { get; }

    string CmsName { get; }

    Task<ServiceReadGrantTarget> ResolveAsync(string mountKey, CancellationToken cancellationToken);

    /// <summary>
    /// The target must match the expected revision and store exactly, so grants are not issued
    /// against a mount that has changed.
    /// </summary>
    Task<ServiceReadGrantTarget> RequireExactAsync(
        string mountKey,
        int expectedMountRevision,
        string expectedStoreId,
        CancellationToken cancellationToken);
}
