using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrovik.Contentful.Server.Integration;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Contentful.Server.Reads;
using Ixrovik.Contentful.Server.RenderingHosts;
using Ixrovik.Contentful.Server.SignIn;
using Ixrovik.Reviews;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.Host;
using Ixrovik.Server.RenderingHosts;

namespace Ixrovik.Contentful.Server;

/// <summary>
/// The Contentful integration as an executable carries it: its storage and mounts, their settings
/// and account links, the per-person request views, its sign-in, and its routes under the
/// integration prefix.
/// </summary>
public sealed class ContentfulIntegrationModule : IContentIntegrationModule
{
    /// <inheritdoc />
    public string Name => "contentful";

    /// <inheritdoc />
    public void ConfigureServices(WebApplicationBuilder builder, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.AddContentfulStorage();
        builder.Services.AddContentfulMountProvider();
        builder.Services.AddSingleton<IMountSettingsIntegration<ContentfulMountSettings>, ContentfulMountSettingsIntegration>();
        builder.Services.AddSingleton<IMountSettingsRoutes<ContentfulMountSettings, ContentfulMountConnectionRequest>, ContentfulMountSettingsRoutes>();
        builder.Services.AddMountAccountLinks<ContentfulMountSettings, ContentfulMountAccountLinks>();
        // Review comments on a Contentful store name the Contentful account that wrote them.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ICommentAccountLinks, ContentfulCommentAccountLinks>());
        builder.Services.AddContentfulAuthorizedRequestViews();
        builder.AddContentfulSignIn();
        builder.Services.TryAddSingleton<IContentfulIntegrationAuthorization, ContentfulIntegrationAuthorization>();
        // A rendering head on a Contentful mount is proposed and given its environment by these two.
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IRenderingHostMountDefaults, ContentfulHeadDefaults>());
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<IRenderingHostMountEnvironment, ContentfulHeadEnvironment>());
    }

    /// <inheritdoc />
    public void MapEndpoints(WebApplication app, HostBootContext context)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapContentfulIntegration();
    }
}
