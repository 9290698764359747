namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// A service-read grant asked for one person: the mount revision and store the administrator saw,
/// so a grant never lands on a mount that changed since.
/// </summary>
public sealed record ServiceReadGrantRequest(int ExpectedMountRevision, string ExpectedStoreId);
