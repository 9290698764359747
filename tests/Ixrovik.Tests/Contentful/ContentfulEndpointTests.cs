using Ixrovik.Contentful;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulEndpointTests
{
    [Fact]
    public void RegionDecidesEveryApiHostUnlessAnOverrideIsSet()
    {
        var options = new ContentfulOptions { Region = "eu" };

        Assert.Equal("https://api.eu.contentful.com", options.ManagementApiBaseUrl);
        Assert.Equal("https://cdn.eu.contentful.com", options.DeliveryApiBaseUrl);

        // A value equal to the global default is not an override: the region still wins.
        options.ManagementApiBaseUrl = "https://api.contentful.com/";
        Assert.Equal("https://api.eu.contentful.com", options.ManagementApiBaseUrl);

        // Any other address (a local stand-in, say) is used as given.
        options.ManagementApiBaseUrl = "http://127.0.0.1:5081";
        Assert.Equal("http://127.0.0.1:5081", options.ManagementApiBaseUrl);
    }

    [Theory]
    [InlineData(null, "https://upload.contentful.com")]
    [InlineData("Global", "https://upload.contentful.com")]
    [InlineData("somewhere", "https://upload.contentful.com")]
    [InlineData(" EU ", "https://upload.eu.contentful.com")]
    public void UnknownRegionsFallBackToTheGlobalHosts(string? region, string upload)
    {
        Assert.Equal(upload, ContentfulRegions.UploadApiBaseUrl(region));
    }
}
