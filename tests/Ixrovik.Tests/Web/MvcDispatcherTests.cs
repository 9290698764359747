/*
 * Drives IxrovikMvcDispatcher with hand-built DefaultHttpContext requests against two routes in
 * the process-wide RouteTable and a probe controller. The tests cover binding, result writing,
 * verb filtering, route constraints and redirects. The routes and dispatcher are created once
 * through a Lazy, because RouteTable.Routes is static and a second registration of the same name
 * throws. Each request gets an empty service provider and a MemoryStream response body, which
 * Dispatch reads back as UTF-8.
 */
using System.Text;
using System.Web.Mvc;
using System.Web.Routing;
using Ixrovik.Server.Web.Mvc.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik.Tests.Web;

public class WebShimProbeModel
{
    public string Name { get; set; }
}

public class WebShimProbeController : Controller
{
    /// <summary>
    /// id comes from the route, q from the query string and model from the JSON body. Without a
    /// body, model is null and name is written as null.
    /// </summary>
    [HttpPost]
    public ActionResult Echo(int id, string q, [FromBody] WebShimProbeModel model)
        => Json(new { id, q, name = model?.Name });

    /// <summary>
    /// The status description does not reach the body; the test expects an empty one.
    /// </summary>
    public ActionResult Conflict() => new HttpStatusCodeResult(409, "Already taken");

    public ActionResult Missing() => HttpNotFound();

    public ActionResult Export() => File(Encoding.UTF8.GetBytes("a,b\n1,2"), "text/csv", "export.csv");

    /// <summary>
    /// Without an id segment the result is "(none)", which shows that an optional segment binds as
    /// null.
    /// </summary>
    public ActionResult Text(string id) => Content(id ?? "(none)", "text/plain");

    /// <summary>
    /// The test expects "~/elsewhere" to be written as the root-relative Location "/elsewhere" with
    /// a 301 status.
    /// </summary>
    public ActionResult Go() => new RedirectResult("~/elsewhere", permanent: true);

    [HttpPost]
    public ActionResult Save() => Content("saved");
}

public class MvcDispatcherTests
{
    /// <summary>
    /// Registers the digits route before the general one. The namespace arrays limit controller
    /// lookup to this test namespace. The \d+ constraint must match the whole segment, so "12a" is
    /// refused even though it starts with digits.
    /// </summary>
    private static readonly Lazy<IxrovikMvcDispatcher> Dispatcher = new(() =>
    {
        RouteTable.Routes.MapRoute(
            "webshim.digits",
            "webshim-digits/{id}",
            new { controller = "WebShimProbe", action = "Text" },
            new { id = @"\d+" },
            new[] { "Ixrovik.Tests.Web" });
        // id is optional, so "/webshim/text" matches with no id value.
        RouteTable.Routes.MapRoute(
            "webshim.probe",
            "webshim/{action}/{id}",
            new { controller = "WebShimProbe", id = UrlParameter.Optional },
            new[] { "Ixrovik.Tests.Web" });
        // The dispatcher searches only the test assembly for controllers.
        return new IxrovikMvcDispatcher(new[] { typeof(WebShimProbeController).Assembly });
    });

    private static DefaultHttpContext Request(string method, string path, string query = "", string json = null)
    {
        var context = new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().BuildServiceProvider()
        };
        context.Request.Method = method;
        context.Request.Path = path;
        // QueryString requires an empty value or one that starts with "?", so callers pass
        // "?q=hello" rather than "q=hello".
        context.Request.QueryString = new QueryString(query);
        if (json != null)
        {
            context.Request.ContentType = "application/json";
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(json));
        }

        // DefaultHttpContext starts with a null stream as its response body. Replacing it with a
        // MemoryStream lets Dispatch read back what the result wrote.
        context.Response.Body = new MemoryStream();
        return context;
    }

    private static async Task<(bool handled, DefaultHttpContext context, string body)> Dispatch(
        string method, string path, string query = "", string json = null)
    {
        var context = Request(method, path, query, json);
        // TryDispatchAsync reports false when no route, action or verb matches, and the caller
        // then leaves the response untouched.
        var handled = await Dispatcher.Value.TryDispatchAsync(context);
        return (handled, context, Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    [Fact]
    public async Task MappedRouteBindsRouteQueryAndJsonBodyAndWritesJson()
    {
        // "/webshim/echo/42" selects Echo with id 42, the query supplies q "hello" and the body
        // supplies Name "Ann". The expected JSON is therefore {id: 42, q: "hello", name: "Ann"}.
        var (handled, context, body) = await Dispatch("POST", "/webshim/echo/42", "?q=hello", "{\"Name\":\"Ann\"}");

        Assert.True(handled);
        Assert.Equal(200, context.Response.StatusCode);
        Assert.Equal("application/json", context.Response.ContentType);
        var json = JObject.Parse(body);
        Assert.Equal(42, (int)json["id"]);
        Assert.Equal("hello", (string)json["q"]);
        Assert.Equal("Ann", (string)json["name"]);
    }

    [Fact]
    public async Task StatusCodeResultsSetTheStatus()
    {
        var (_, conflict, conflictBody) = await Dispatch("GET", "/webshim/conflict");
        var (_, missing, _) = await Dispatch("GET", "/webshim/missing");

        Assert.Equal(409, conflict.Response.StatusCode);
        Assert.Equal("", conflictBody);
        Assert.Equal(404, missing.Response.StatusCode);
    }

    [Fact]
    public async Task FileResultStreamsBytesAsAnAttachment()
    {
        var (handled, context, body) = await Dispatch("GET", "/webshim/export");

        Assert.True(handled);
        Assert.Equal("text/csv", context.Response.ContentType);
        Assert.Equal("a,b\n1,2", body);
        Assert.Contains("attachment", context.Response.Headers.ContentDisposition.ToString());
        Assert.Contains("export.csv", context.Response.Headers.ContentDisposition.ToString());
    }

    [Fact]
    public async Task UnknownRouteIsNotHandled()
    {
        // Four segments match neither route template, so nothing is handled and the response never
        // starts.
        var (handled, context, _) = await Dispatch("GET", "/webshim-nowhere/at/all/here");

        Assert.False(handled);
        Assert.False(context.Response.HasStarted);
    }

    [Fact]
    public async Task UnknownActionOnAMatchingRouteIsNotHandled()
    {
        // The route matches, but no action has that name, so the dispatcher declines instead of
        // answering 404.
        var (handled, _, _) = await Dispatch("GET", "/webshim/nosuchaction");

        Assert.False(handled);
    }

    [Fact]
    public async Task VerbAttributeKeepsAPostActionFromAGet()
    {
        // Save carries [HttpPost], so a GET to it is not handled at all, while the POST writes
        // "saved".
        var (getHandled, _, _) = await Dispatch("GET", "/webshim/save");
        var (postHandled, _, postBody) = await Dispatch("POST", "/webshim/save");

        Assert.False(getHandled);
        Assert.True(postHandled);
        Assert.Equal("saved", postBody);
    }

    [Fact]
    public async Task StringConstraintMustMatchTheWholeValue()
    {
        var (digits, _, digitsBody) = await Dispatch("GET", "/webshim-digits/123");
        var (letters, _, _) = await Dispatch("GET", "/webshim-digits/12a");

        Assert.True(digits);
        Assert.Equal("123", digitsBody);
        Assert.False(letters);
    }

    [Fact]
    public async Task AbsentOptionalSegmentBindsAsNull()
    {
        var (_, _, body) = await Dispatch("GET", "/webshim/text");

        Assert.Equal("(none)", body);
    }

    [Fact]
    public async Task PermanentRedirectAnswers301WithTheRootRelativeLocation()
    {
        var (_, context, _) = await Dispatch("GET", "/webshim/go");

        Assert.Equal(301, context.Response.StatusCode);
        Assert.Equal("/elsewhere", context.Response.Headers.Location.ToString());
    }

    [Fact]
    public void RouteNamesAreUnique()
    {
        // Forces the lazy registration first. Otherwise, if this test ran first, the duplicate
        // name would be added here without error and the Lazy would throw later instead.
        _ = Dispatcher.Value;

        Assert.Throws<ArgumentException>(() =>
            RouteTable.Routes.MapRoute("webshim.probe", "webshim-again/{action}", new { controller = "WebShimProbe" }));
    }
}
