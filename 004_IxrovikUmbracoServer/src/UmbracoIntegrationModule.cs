using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Server.Host;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Umbraco.Server.Integration;
using Ixrovik.Umbraco.Server.Mounts;
using Ixrovik.Umbraco.Server.Reads;
using Ixrovik.Umbraco.Server.RenderingHosts;
using Ixrovik.Umbraco.Server.SignIn;

namespace Ixrovik.Umbraco.Server;

/// <summary>
/// The Umbraco integration as an executable carries it: its mounts and settings, its back-office
/// sign-in and person links, its rendering heads' defaults, and its routes under the integration prefix.
/// </summary>
public sealed class UmbracoIntegrationModule : IContentIntegrationModule
{
    /// <inheritdoc />
    public string Name => "umbraco";

    /// <inheritdoc />
    public void ConfigureServices(WebApplicationBuilder builder, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.AddUmbracoMounts();
        builder.Services.AddUmbracoRequestViews();
        builder.AddUmbracoSignIn();
        // A rendering head on an Umbraco mount is proposed and given its environment by these two.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IRenderingHostMountDefaults, UmbracoHeadDefaults>());
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IRenderingHostMountEnvironment, UmbracoHeadEnvironment>());
    }

    /// <inheritdoc />
    public void MapEndpoints(WebApplication app, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapUmbracoIntegration();
    }
}
