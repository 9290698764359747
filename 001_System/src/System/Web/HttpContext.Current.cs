using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using System.IO;
using System.Threading;
using System.Web.WebSockets;

namespace System.Web;

/// <summary>
/// Holds the <see cref="IHttpContextAccessor"/> that <see cref="HttpContext.Current"/> falls back to
/// when no override has been set for the current asynchronous flow.
/// </summary>
public static class IxrovikHttpContext
{
    public static IHttpContextAccessor Accessor { get; set; } = null!;
}

/// <summary>
/// Classic request context. <see cref="Current"/> returns the value set for the current
/// asynchronous flow (kept in an <see cref="AsyncLocal{T}"/>), otherwise it wraps the
/// ASP.NET Core context exposed by <see cref="IxrovikHttpContext.Accessor"/>.
/// </summary>
public class HttpContext : HttpContextBase
{
    /// <summary>
    /// Per-flow override: a value set here flows into awaited continuations and child tasks, not
    /// back to the caller's flow.
    /// </summary>
    private static readonly AsyncLocal<HttpContext?> Override = new();

    public static HttpContext? Current
    {
        get
        {
            if (Override.Value != null)
            {
                return Override.Value;
            }

            // The null-conditional on Accessor lets Current return null instead of throwing while
            // no accessor has been assigned.
            var core = IxrovikHttpContext.Accessor?.HttpContext;

            // Builds a new wrapper on every read, so reference equality between two reads of
            // Current does not hold.
            return core is null ? null : new HttpContext(core);
        }
        // Assigning null clears the override and restores the accessor fallback for this flow.
        set => Override.Value = value;
    }

    public HttpContext(Microsoft.AspNetCore.Http.HttpContext inner) : base(inner)
    {
    }

    /// <summary>
    /// Creates a mock HttpContext with the supplied request and response.
    /// </summary>
    public HttpContext(HttpRequest request, HttpResponse response) : base(request, response)
    {
    }
}

public class HttpRequest : HttpRequestBase
{
    public HttpRequest(string filename, string url, string queryString)
        : base(filename, url, queryString)
    {
    }
}

public class HttpResponse : HttpResponseBase
{
    public HttpResponse(TextWriter writer) : base(writer)
    {
    }
}

public class HttpContextWrapper : HttpContextBase
{
    public HttpContextWrapper(HttpContextBase context)
        : base(context)
    {
    }
}
