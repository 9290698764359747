using Ixrovik.Server.Host;
using Ixrovik.Typo3.Server.Integration;
using Ixrovik.Typo3.Server.Mounts;

namespace Ixrovik.Typo3.Server;

/// <summary>
/// The TYPO3 integration as an executable carries it: its mounts, settings, person links and
/// connector sign-in, and its routes under the integration prefix.
/// </summary>
public sealed class Typo3IntegrationModule : IContentIntegrationModule
{
    /// <inheritdoc />
    public string Name => "typo3";

    /// <inheritdoc />
    public void ConfigureServices(WebApplicationBuilder builder, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.AddTypo3Mounts();
    }

    /// <inheritdoc />
    public void MapEndpoints(WebApplication app, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapTypo3Integration();
    }
}
