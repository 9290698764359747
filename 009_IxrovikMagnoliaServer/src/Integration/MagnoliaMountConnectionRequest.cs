using Ixrovik.Server.ContentMounts.Settings;

namespace Ixrovik.Magnolia.Server.Integration;

/// <summary>
/// The body of a mount's connect request. A <c>null</c> or empty <c>Key</c> on an already-persisted mount
/// reuses the stored secret. <c>BaseUrl</c> names the installation's own endpoint.
/// </summary>
internal sealed record MagnoliaMountConnectionRequest(
    string BaseUrl,
    string? KeyId,
    string? Key,
    string Installation,
    string? Name,
    string PublicBaseUrl,
    int? RequestsPerSecond,
    int ExpectedMountRevision,
    int? ExpectedRevision,
    Guid MutationId,
    string? ReviewUser = null) : IMountConnectionRequest
{
}
