using Ixrovik.Server.ContentMounts.Settings;

namespace Ixrovik.Umbraco.Server.Integration;

/// <summary>
/// The body of a mount's connect request, raw and uninterpreted. A blank <c>ClientSecret</c> or
/// <c>DeliveryApiKey</c> on an already-stored mount keeps the stored secret while the address and
/// the client id stay the same.
/// </summary>
internal sealed record UmbracoMountConnectionRequest(
    string? BaseUrl,
    string? ClientId,
    string? ClientSecret,
    string? DeliveryApiKey,
    string? Attribution,
    string? DefaultMediaFolder,
    string? PublicBaseUrl,
    string? Name,
    int? RequestsPerSecond,
    int ExpectedMountRevision,
    int? ExpectedRevision,
    Guid MutationId) : IMountConnectionRequest;
