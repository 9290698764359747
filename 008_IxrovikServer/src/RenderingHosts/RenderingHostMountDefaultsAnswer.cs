using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.RenderingHosts;

/// <summary>
/// A provider's answer for a mount's add-head defaults: the defaults, or, when there are none, a
/// summary and details the dialog shows under <see cref="Status"/>.
/// </summary>
public sealed record RenderingHostMountDefaultsAnswer(
    RenderingHostMountDefaults? Defaults,
    int Status,
    string? Summary = null,
    string? Details = null)
{
    /// <summary>The defaults of a connected mount.</summary>
    public static RenderingHostMountDefaultsAnswer Of(RenderingHostMountDefaults defaults)
        => new(defaults, StatusCodes.Status200OK);

    /// <summary>No defaults: the mount is not connected, so there is nothing to suggest.</summary>
    public static RenderingHostMountDefaultsAnswer NotConnected(string details)
        => new(null, StatusCodes.Status409Conflict, "Not connected", details);
}
