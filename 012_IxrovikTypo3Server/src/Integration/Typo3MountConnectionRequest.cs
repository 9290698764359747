namespace Ixrovik.Typo3.Server.Integration;

/// <summary>
/// The connection form's submission, raw and uninterpreted; <see cref="Typo3MountConnectionForm"/>
/// owns its reading.
/// </summary>
internal sealed record Typo3MountConnectionRequest(
    string? BaseUrl, string? KeyId, string? Key, string? Installation,
    long? Workspace, string? Name, int? RequestsPerSecond, int ExpectedMountRevision,
    int? ExpectedRevision, Guid MutationId, string? ReviewUser = null) :
    Ixrovik.Server.ContentMounts.Settings.IMountConnectionRequest;
