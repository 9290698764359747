/*
 * Boots each CMS integration module on a bare production host and checks the services it registers
 * and the route patterns it maps. Boot runs the module's ConfigureServices on the builder and then
 * MapEndpoints on the built app, passing both the same boot context. It then collects the raw
 * pattern of every route endpoint from all endpoint data sources and returns them together with
 * the builder's service collection.
 */
using Ixrovik.Magnolia.Server;
using Ixrovik.Magnolia.Server.Mounts;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.Host;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Typo3.Server;
using Ixrovik.Typo3.Server.Mounts;
using Ixrovik.Umbraco.Server;
using Ixrovik.Umbraco.Server.Mounts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.ServerModules;

public sealed class IntegrationModuleTests
{
    /// <summary>Composes one module on a bare host and maps its endpoints; answers its services and route patterns.</summary>
    internal static (IServiceCollection Services, IReadOnlyList<string> Routes) Boot(IContentIntegrationModule module)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        // One context object, built over the builder's configuration, is handed to both module
        // steps.
        var context = new HostBootContext([], "test", false, builder.Configuration);
        module.ConfigureServices(builder, context);
        var app = builder.Build();
        module.MapEndpoints(app, context);
        // Only RouteEndpoint instances carry a route pattern; other endpoint types are skipped.
        var routes = ((IEndpointRouteBuilder)app).DataSources
            .SelectMany(source => source.Endpoints)
            .OfType<RouteEndpoint>()
            .Select(endpoint => endpoint.RoutePattern.RawText!)
            .ToList();
        // The service collection still holds its descriptors after Build, so the registrations can
        // be inspected.
        return (builder.Services, routes);
    }

    [Fact]
    public void TheMagnoliaModuleRegistersItsMountOwnersAndMapsPersonLinksUnderItsPrefix()
    {
        var (services, routes) = Boot(new MagnoliaIntegrationModule());

        // The module registers a mount owner collection factory for its own mount provider, and
        // maps per-person link and connection routes under its prefix.
        Assert.Contains(services, d => d.ServiceType == typeof(MountOwnerCollectionFactory<MagnoliaMountProvider>));
        Assert.Contains("/ixrovik/integrations/magnolia/mounts/{mountKey}/people/{subjectId}/link", routes);
        Assert.Contains("/ixrovik/integrations/magnolia/mounts/{mountKey}/connection", routes);
    }

    [Fact]
    public void TheTypo3ModuleRegistersItsMountOwnersAndMapsPersonLinksUnderItsPrefix()
    {
        var (services, routes) = Boot(new Typo3IntegrationModule());

        // Typo3 registers its factory the same way and maps the per-person link route under its
        // prefix.
        Assert.Contains(services, d => d.ServiceType == typeof(MountOwnerCollectionFactory<Typo3MountProvider>));
        Assert.Contains("/ixrovik/integrations/typo3/mounts/{mountKey}/people/{subjectId}/link", routes);
    }

    [Fact]
    public void TheUmbracoModuleRegistersItsMountOwnersAndHeadDefaultsAndMapsItsAccountLinks()
    {
        var (services, routes) = Boot(new UmbracoIntegrationModule());

        Assert.Contains(services, d => d.ServiceType == typeof(MountOwnerCollectionFactory<UmbracoMountProvider>));
        // Umbraco also registers rendering host mount defaults and maps a my-link route instead of
        // a per-person one.
        Assert.Contains(services, d => d.ServiceType == typeof(IRenderingHostMountDefaults));
        Assert.Contains("/ixrovik/integrations/umbraco/mounts/{mountKey}/my-link", routes);
    }
}
