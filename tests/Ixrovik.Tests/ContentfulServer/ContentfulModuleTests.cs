using Ixrovik.Contentful.Server;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Reviews;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.Host;
using Ixrovik.Server.RenderingHosts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.ContentfulServer;

public sealed class ContentfulModuleTests
{
    [Fact]
    public void TheContentfulModuleRegistersItsMountOwnersAndMapsSettingsAuthorizationAndAccountLinks()
    {
        var module = new ContentfulIntegrationModule();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        var context = new HostBootContext([], "test", false, builder.Configuration);
        module.ConfigureServices(builder, context);
        var app = builder.Build();
        module.MapEndpoints(app, context);
        var routes = ((IEndpointRouteBuilder)app).DataSources
            .SelectMany(source => source.Endpoints)
            .OfType<RouteEndpoint>()
            .Select(endpoint => endpoint.RoutePattern.RawText!)
            .ToList();

        Assert.Contains(builder.Services, d => d.ServiceType == typeof(MountOwnerCollectionFactory<ContentfulMountProvider>));
        Assert.NotEmpty(app.Services.GetServices<IRenderingHostMountDefaults>());
        Assert.Single(app.Services.GetServices<ICommentAccountLinks>());
        Assert.Contains("/ixrovik/integrations/contentful/mounts/{mountKey}/connection", routes);
        Assert.Contains("/ixrovik/integrations/contentful/mounts/{mountKey}/oauth/authorize", routes);
        Assert.Contains("/ixrovik/integrations/contentful/mounts/{mountKey}/my-link", routes);
        Assert.Contains("/ixrovik/integrations/contentful/oauth-app", routes);
    }
}
