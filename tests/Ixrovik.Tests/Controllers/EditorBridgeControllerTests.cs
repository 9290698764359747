/*
 * Sends requests through an IxrovikMvcDispatcher over a DefaultHttpContext to check the two editor
 * bridge script routes. Write methods are refused with 405 and an Allow header, and a script that
 * is not in the build answers 404 with an empty body. The routes are added to the shared
 * RouteTable once, lazily, before the dispatcher is built over the assembly that holds
 * EditorBridgeController. Every test then reuses that dispatcher.
 */
using System.Web.Mvc;
using System.Web.Routing;
using Ixrovik.Server.Web.Mvc.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixrovik.Tests.Controllers;

/// <summary>
/// The editor bridge scripts, reached through the routes Init maps for them.
/// </summary>
public class EditorBridgeControllerTests
{
    /// <summary>
    /// Lazy keeps the route mapping on the static RouteTable to a single run, however many tests
    /// dispatch.
    /// </summary>
    private static readonly Lazy<IxrovikMvcDispatcher> Dispatcher = new(() =>
    {
        RouteTable.Routes.MapRoute(
            "ctl.editor-bridge-runtime",
            "ixrovik/editor-bridge/v1/ixrovik-bridge.js",
            new { controller = "EditorBridge", action = "Runtime" },
            new[] { "Ixrovik" });
        RouteTable.Routes.MapRoute(
            "ctl.editor-bridge-snapdom",
            "ixrovik/editor-bridge/v1/snapdom.min.js",
            new { controller = "EditorBridge", action = "Snapdom" },
            new[] { "Ixrovik" });
        return new IxrovikMvcDispatcher(new[] { typeof(Ixrovik.EditorBridgeController).Assembly });
    });

    /// <summary>
    /// Each call builds a fresh context with an empty service provider and an in-memory response
    /// body, so the body length can be read back. The assertion fails the test when no route claims
    /// the path.
    /// </summary>
    private static async Task<DefaultHttpContext> Dispatch(string method, string path)
    {
        var context = new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().BuildServiceProvider()
        };
        context.Request.Method = method;
        context.Request.Path = path;
        context.Response.Body = new MemoryStream();
        Assert.True(await Dispatcher.Value.TryDispatchAsync(context));
        return context;
    }

    [Theory]
    [InlineData("POST")]
    [InlineData("PUT")]
    [InlineData("DELETE")]
    public async Task WriteMethodsAreRefusedWithTheAllowedMethods(string method)
    {
        var context = await Dispatch(method, "/ixrovik/editor-bridge/v1/ixrovik-bridge.js");

        Assert.Equal(405, context.Response.StatusCode);
        // The refusal names the two read methods the route accepts.
        Assert.Equal("GET, HEAD", context.Response.Headers["Allow"].ToString());
    }

    [Theory]
    [InlineData("GET")]
    [InlineData("HEAD")]
    public async Task AScriptTheBuildDoesNotEmbedIsNotFound(string method)
    {
        // This build embeds no editor bridge scripts, neither as resources nor in the editor zip.
        var context = await Dispatch(method, "/ixrovik/editor-bridge/v1/snapdom.min.js");

        Assert.Equal(404, context.Response.StatusCode);
        Assert.Equal(0, context.Response.Body.Length);
    }
}
