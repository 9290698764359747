using Ixrovik.Contentful.Server;
using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Reviews;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Tests.ServerModules;
using Xunit;

namespace Ixrovik.Tests.ContentfulServer;

public sealed class ContentfulModuleTests
{
    [Fact]
    public void TheContentfulModuleRegistersItsMountOwnersAndMapsSettingsAuthorizationAndAccountLinks()
    {
        var (services, routes) = IntegrationModuleTests.Boot(new ContentfulIntegrationModule());

        Assert.Contains(services, d => d.ServiceType == typeof(MountOwnerCollectionFactory<ContentfulMountProvider>));
        Assert.Contains(services, d => d.ServiceType == typeof(IRenderingHostMountDefaults));
        Assert.Single(services, d => d.ServiceType == typeof(ICommentAccountLinks));
        Assert.Contains("/ixrovik/integrations/contentful/mounts/{mountKey}/connection", routes);
        Assert.Contains("/ixrovik/integrations/contentful/mounts/{mountKey}/oauth/authorize", routes);
        Assert.Contains("/ixrovik/integrations/contentful/mounts/{mountKey}/my-link", routes);
        Assert.Contains("/ixrovik/integrations/contentful/oauth-app", routes);
    }
}
