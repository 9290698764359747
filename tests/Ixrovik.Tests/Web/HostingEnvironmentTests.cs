/*
 * Checks HostingEnvironment.MapPath against a temporary content root. App-relative ("~/") and
 * root-relative ("/") paths map below the root, and a path that climbs above it with ".." throws
 * HttpException. The static root is swapped for the test and restored in finally, so later tests
 * see the previous value.
 */
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace Ixrovik.Tests.Web;

public class HostingEnvironmentTests
{
    [Fact]
    public void MapPathMapsBelowTheContentRootAndRefusesToClimbAboveIt()
    {
        var previous = HostingEnvironment.ContentRootPath;
        var root = Path.Combine(Path.GetTempPath(), "webshim-root");
        HostingEnvironment.ContentRootPath = root;
        try
        {
            Assert.Equal(Path.Combine(root, "ixrovik", "app.zip"), HostingEnvironment.MapPath("~/ixrovik/app.zip"));
            Assert.Equal(Path.Combine(root, "a.txt"), HostingEnvironment.MapPath("/a.txt"));
            Assert.Throws<HttpException>(() => HostingEnvironment.MapPath("~/../outside.txt"));
        }
        finally
        {
            HostingEnvironment.ContentRootPath = previous;
        }
    }
}
