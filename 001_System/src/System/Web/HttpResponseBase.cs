using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;

namespace System.Web;

/// <summary>
/// Shim that presents an <see cref="Microsoft.AspNetCore.Http.HttpResponse"/> through the
/// classic <c>System.Web.HttpResponseBase</c> API.
/// </summary>
public class HttpResponseBase
{
    /// <summary>
    /// Private object keys cannot collide with string keys that other code puts in
    /// HttpContext.Items.
    /// </summary>
    private static readonly object ResponseCookieCollectionKey = new();
    private static readonly object ResponseCookieFlushRegisteredKey = new();

    private readonly Microsoft.AspNetCore.Http.HttpResponse? _inner;
    private readonly TextWriter? _mockWriter;
    private string? _mockContentType;
    private int _mockStatusCode = 200;
    private NameValueCollection? _headers;

    // -------------------------------------------------------------------------
    // Constructors
    // -------------------------------------------------------------------------

    public HttpResponseBase(Microsoft.AspNetCore.Http.HttpResponse inner)
    {
        _inner = inner;
        // The collection lives in HttpContext.Items, so every wrapper over the same response
        // shares one cookie list.
        Cookies = inner is null ? new HttpCookieCollection() : GetOrCreateResponseCookies(inner);
        // Registers at most once per request; if the response has already started, no flush is
        // registered and cookies later added to Cookies are never sent.
        RegisterCookieFlush(inner!);
    }

    /// <summary>
    /// Mock constructor. Output is written to the supplied writer and status code and
    /// content type are kept in memory.
    /// </summary>
    protected HttpResponseBase(TextWriter writer)
    {
        _inner = null;
        _mockWriter = writer;
        Cookies = new HttpCookieCollection();
    }

    // -------------------------------------------------------------------------
    // Public properties
    // -------------------------------------------------------------------------

    /// <summary>Buffering flag kept for compatibility; defaults to true.</summary>
    public bool Buffer { get; set; } = true;

    /// <summary>
    /// HTTP status code to return to the client.
    /// Cannot be changed after headers have been flushed (HasStarted = true).
    /// </summary>
    public int StatusCode
    {
        get => _inner?.StatusCode ?? _mockStatusCode;
        set
        {
            if (_inner is not null)
            {
                // Changes after headers are sent are silently ignored rather than throwing as
                // ASP.NET Core would.
                if (!_inner.HasStarted)
                {
                    _inner.StatusCode = value;
                }
            }
            else
            {
                _mockStatusCode = value;
            }
        }
    }

    /// <summary>Human-readable description of the status code (shown by some error pages).</summary>
    public string? StatusDescription { get; set; }

    /// <summary>MIME type of the response body, e.g. "text/html".</summary>
    public string? ContentType
    {
        get => _inner != null ? _inner.ContentType : _mockContentType;
        set
        {
            if (_inner is not null)
            {
                if (!_inner.HasStarted)
                {
                    _inner.ContentType = value!;
                }
            }
            else
            {
                _mockContentType = value;
            }
        }
    }

    /// <summary>
    /// IIS-specific directive that tells the web server to bypass custom error pages
    /// for this response.  ASP.NET Core equivalent: do nothing (no IIS here).
    /// </summary>
    public bool TrySkipIisCustomErrors { get; set; }

    /// <summary>
    /// Cancellation token that fires when the client disconnects.
    /// Useful for streaming long-running responses.
    /// </summary>
    public CancellationToken ClientDisconnectedToken =>
        _inner?.HttpContext.RequestAborted ?? CancellationToken.None;

    /// <summary>True while the TCP connection to the client is still alive.</summary>
    public bool IsClientConnected
    {
        get
        {
            var inner = _inner;
            if (inner == null)
            {
                return true;
            }

            return !inner.HttpContext.RequestAborted.IsCancellationRequested;
        }
    }

    public HttpCachePolicyBase Cache => new(_inner);

    /// <summary>
    /// Headers collection of the response.
    /// Additions and updates made through this collection are reflected on the
    /// underlying HTTP response via write-through wrapper (plain collection for the mock).
    /// </summary>
    public NameValueCollection Headers
    {
        get
        {
            if (_headers is null)
            {
                // Cached per wrapper; a write-through collection copies existing headers once and
                // then mirrors Add, Set and Remove onto the response.
                _headers = _inner is null
                    ? new NameValueCollection(StringComparer.OrdinalIgnoreCase)
                    : new WriteThroughHeaders(_inner);
            }

            return _headers;
        }
    }

    /// <summary>Sends a 302 redirect to the given URL.</summary>
    public void Redirect(string url) => Redirect(url, true);

    /// <summary>
    /// Sends a redirect response.
    /// <paramref name="endResponse"/> is ignored.
    /// </summary>
    public void Redirect(string url, bool endResponse)
    {
        // Goes through StatusCode, so a response that has started keeps its old status while
        // Location is still set.
        StatusCode = 302;
        if (_inner is not null)
        {
            // Setting Location after the response has started throws from ASP.NET Core. The mock
            // records only the 302 status.
            _inner.Headers.Location = url;
        }
    }

    /// <summary>Discards any buffered output (headers AND body) before the response has started.</summary>
    public void Clear()
    {
        if (_inner is not null && !_inner.HasStarted)
        {
            // Clears status, headers and buffered body; cookies already queued in Cookies stay and
            // are flushed on start.
            Microsoft.AspNetCore.Http.ResponseExtensions.Clear(_inner);
        }
    }

    /// <summary>
    /// Flushes the response body to the client (or the mock writer).
    /// </summary>
    public void End()
    {
        if (_inner is not null)
        {
            // Synchronous flush; ASP.NET Core rejects synchronous IO unless AllowSynchronousIO is
            // enabled. Does not stop further execution.
            _inner.Body.Flush();
        }
        else
        {
            _mockWriter?.Flush();
        }
    }

    /// <summary>
    /// Always reads as true. Setting it to false disables response buffering through
    /// <see cref="IHttpResponseBodyFeature.DisableBuffering"/>.
    /// </summary>
    public bool BufferOutput
    {
        get => true;
        set
        {
            if (!value)
            {
                _inner?.HttpContext.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            }
        }
    }

    /// <summary>
    /// Output stream for the response body; the mock context returns a no-op stream.
    /// </summary>
    public Stream OutputStream
    {
        get
        {
            if (_inner is not null)
            {
                return _inner.Body;
            }

            return Stream.Null;
        }
    }

    /// <summary>Cookie collection for this response — used to set <c>Set-Cookie</c> headers.</summary>
    public HttpCookieCollection Cookies { get; }

    /// <summary>Writes a string to the response body.</summary>
    public void Write(string text)
    {
        if (_inner is null)
        {
            _mockWriter?.Write(text);
            return;
        }

        // Always UTF-8, regardless of any charset declared in ContentType.
        var bytes = Encoding.UTF8.GetBytes(text);
        // Synchronous write, subject to the same AllowSynchronousIO restriction as Flush.
        _inner.Body.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Flushes buffered output to the client without closing the connection.</summary>
    public void Flush()
    {
        if (_inner is not null)
        {
            _inner.Body.Flush();
        }
        else
        {
            _mockWriter?.Flush();
        }
    }

    /// <summary>Adds a header value to the response (appends if it already exists).</summary>
    public void AppendHeader(string name, string value)
    {
        var inner = _inner;
        if (inner == null)
        {
            return;
        }

        inner.Headers.Append(name, value);
    }

    /// <summary>Adds a header to the response.</summary>
    public void AddHeader(string name, string value) => AppendHeader(name, value);

    /// <summary>Adds a Set-Cookie header with the cookie's current property values.</summary>
    public void SetCookie(HttpCookie cookie) => this.AppendCookie(cookie);

    /// <summary>Adds a <c>Set-Cookie</c> header carrying the cookie's name, value, and directives.</summary>
    public void AppendCookie(HttpCookie cookie)
    {
        if (_inner == null)
        {
            return;
        }

        // Writes Set-Cookie immediately, independent of the Cookies collection; silently skipped
        // once the response has started.
        AppendCookie(_inner, cookie, false);
    }

    private static HttpCookieCollection GetOrCreateResponseCookies(Microsoft.AspNetCore.Http.HttpResponse response)
    {
        var items = response.HttpContext.Items;
        // Reuses the collection of an earlier wrapper on the same request so cookies added through
        // any wrapper are flushed together.
        if (items.TryGetValue(ResponseCookieCollectionKey, out var existing) && existing is HttpCookieCollection cookies)
        {
            return cookies;
        }

        cookies = new HttpCookieCollection();
        items[ResponseCookieCollectionKey] = cookies;
        return cookies;
    }

    private static void RegisterCookieFlush(Microsoft.AspNetCore.Http.HttpResponse response)
    {
        if (response == null || response.HasStarted)
        {
            return;
        }

        var items = response.HttpContext.Items;
        if (items.ContainsKey(ResponseCookieFlushRegisteredKey))
        {
            return;
        }

        // The flag is set before OnStarting so a second wrapper on the same request does not
        // register a second flush and append cookies twice.
        items[ResponseCookieFlushRegisteredKey] = true;
        response.OnStarting(static state =>
        {
            var httpResponse = (Microsoft.AspNetCore.Http.HttpResponse)state;
            if (httpResponse.HttpContext.Items.TryGetValue(ResponseCookieCollectionKey, out var cookies) && cookies is HttpCookieCollection cookieCollection)
            {
                // Runs inside OnStarting where HasStarted may already read true, so fromOnStarting
                // bypasses the started check in AppendCookie.
                FlushCookies(httpResponse, cookieCollection, true);
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }, response);
    }

    private static void AppendCookie(Microsoft.AspNetCore.Http.HttpResponse response, HttpCookie cookie, bool fromOnStarting)
    {
        if (response == null || cookie == null)
        {
            return;
        }

        // Outside OnStarting, appending after start would throw, so the cookie is dropped instead.
        if (!fromOnStarting && response.HasStarted)
        {
            return;
        }

        try
        {
            response.Cookies.Append(cookie.Name, cookie.Value, new Microsoft.AspNetCore.Http.CookieOptions
            {
                Expires = cookie.Expires == default ? null : cookie.Expires,
                HttpOnly = cookie.HttpOnly,
                Secure = cookie.Secure,
                Path = cookie.Path ?? "/",
                Domain = string.IsNullOrEmpty(cookie.Domain) ? null : cookie.Domain,
                SameSite = cookie.SameSite switch
                {
                    SameSiteMode.None => Microsoft.AspNetCore.Http.SameSiteMode.None,
                    SameSiteMode.Strict => Microsoft.AspNetCore.Http.SameSiteMode.Strict,
                    _ => Microsoft.AspNetCore.Http.SameSiteMode.Lax
                }
            });
        }
        catch (InvalidOperationException) when (response.HasStarted)
        {
            // The response has already started; the cookie is dropped.
        }
    }

    internal void FlushCookies()
    {
        FlushCookies(_inner, Cookies, false);
    }

    private static void FlushCookies(Microsoft.AspNetCore.Http.HttpResponse? response, HttpCookieCollection cookies, bool fromOnStarting)
    {
        if (cookies is null)
        {
            return;
        }

        // Iterates a copy so the list can be cleared afterwards; clearing means a second flush
        // never appends the same cookies again.
        foreach (var cookie in cookies.ToArray())
        {
            AppendCookie(response!, cookie, fromOnStarting);
        }

        cookies.Clear();
    }

    private sealed class WriteThroughHeaders : NameValueCollection
    {
        private readonly Microsoft.AspNetCore.Http.HttpResponse _response;

        public WriteThroughHeaders(Microsoft.AspNetCore.Http.HttpResponse response)
        {
            _response = response;
            foreach (var kv in response.Headers)
            {
                // base.Add is used so headers copied in the constructor are not appended to the
                // response again.
                base.Add(kv.Key, kv.Value.ToString());
            }
        }

        public override void Add(string name, string? value)
        {
            base.Add(name, value);
            // Add appends a value to the response header, while Set replaces every existing value.
            _response.Headers.Append(name, value!);
        }

        public override void Set(string name, string? value)
        {
            base.Set(name, value);
            _response.Headers[name] = value!;
        }

        public override void Remove(string name)
        {
            base.Remove(name);
            _response.Headers.Remove(name);
        }
    }

}
