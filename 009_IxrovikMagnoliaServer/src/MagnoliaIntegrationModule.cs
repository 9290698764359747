using Ixrovik.Magnolia.Server.Integration;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Magnolia.Server.Reads;
using Ixrovik.Server.Host;

namespace Ixrovik.Magnolia.Server;

/// <summary>
/// The Magnolia integration as an executable carries it: its mounts, settings, person links,
/// connector sign-in and per-person request views, and its routes under the integration prefix.
/// </summary>
public sealed class MagnoliaIntegrationModule : IContentIntegrationModule
{
    /// <inheritdoc />
    public string Name => "magnolia";

    /// <inheritdoc />
    public void ConfigureServices(WebApplicationBuilder builder, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.AddMagnoliaMounts();
        builder.Services.AddMagnoliaRequestViews();
    }

    /// <inheritdoc />
    public void MapEndpoints(WebApplication app, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapMagnoliaIntegration();
    }
}
