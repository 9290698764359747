namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// One reconcilable mount row, the neutral grain the registry reconciles on. A Settings-managed row
/// carries a snapshot of <c>ContentMountState</c> (mount revision, provider settings and connection
/// in one table read) together with the store id its connection is bound to.
/// </summary>
public sealed record MountOwnerRow(string MountKey, int MountRevision, string? BoundStoreId, object Row);
