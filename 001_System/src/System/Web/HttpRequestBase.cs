using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Web;

/// <summary>
/// Shim that presents an <see cref="Microsoft.AspNetCore.Http.HttpRequest"/> through the
/// classic <c>System.Web.HttpRequestBase</c> API.
/// </summary>
public class HttpRequestBase
{
    private readonly Microsoft.AspNetCore.Http.HttpRequest? _inner;
    private readonly Uri? _mockUrl;
    private readonly NameValueCollection? _mockQuery;
    private NameValueCollection? _headers;
    private NameValueCollection? _queryString;

    // -------------------------------------------------------------------------
    // Constructors
    // -------------------------------------------------------------------------

    /// <summary>Create a real request backed by an ASP.NET Core <see cref="Microsoft.AspNetCore.Http.HttpRequest"/>.</summary>
    public HttpRequestBase(Microsoft.AspNetCore.Http.HttpRequest inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Mock constructor. The URL and query-string members are backed by the supplied values;
    /// a relative URL is resolved against <c>http://localhost/</c>.
    /// </summary>
    protected HttpRequestBase(string filename, string url, string queryString)
    {
        _inner = null;
        // A leading "?" on queryString is stripped so "?a=1" and "a=1" produce the same URL, not
        // "url??a=1".
        var fullUrl = string.IsNullOrEmpty(queryString)
            ? url
            : url + "?" + queryString.TrimStart('?');
        _mockUrl = new Uri(fullUrl, UriKind.RelativeOrAbsolute);
        if (!_mockUrl.IsAbsoluteUri)
        {
            _mockUrl = new Uri(new Uri("http://localhost/"), fullUrl);
        }

        _mockQuery = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (queryString ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0)
            {
                // A bare key like "flag" is stored with an empty value and is not unescaped,
                // unlike keys that contain "=".
                _mockQuery.Add(pair, string.Empty);
            }
            else
            {
                // Splits at the first "=", so "a=b=c" yields key "a" and value "b=c". Repeated
                // keys accumulate and read back comma-joined.
                _mockQuery.Add(
                    Uri.UnescapeDataString(pair[..eq]),
                    Uri.UnescapeDataString(pair[(eq + 1)..]));
            }
        }
    }

    // -------------------------------------------------------------------------
    // Public properties
    // -------------------------------------------------------------------------

    /// <summary>HTTP method of the incoming request (GET, POST, etc.).</summary>
    public string HttpMethod => _inner?.Method ?? "GET";

    /// <summary>Full request URI including scheme, host, path and query string.</summary>
    public Uri Url
    {
        get
        {
            if (_inner is not null)
            {
                return new Uri($"{_inner.Scheme}://{_inner.Host}{_inner.PathBase}{_inner.Path}{_inner.QueryString}");
            }

            return _mockUrl!;
        }
    }

    /// <summary>The raw URL (path + query), same value that would appear on the client's URL bar.</summary>
    public string RawUrl
    {
        get
        {
            if (_inner is not null)
            {
                // PathBase is included so the result matches what the client requested even when
                // the app is mounted under a sub-path.
                return $"{_inner.PathBase}{_inner.Path}{_inner.QueryString}";
            }

            return _mockUrl!.PathAndQuery;
        }
    }

    /// <summary>Path portion of the URL.</summary>
    public string Path => _inner is not null ? _inner.Path.Value ?? string.Empty : _mockUrl!.AbsolutePath;

    /// <summary>Content-Type header value, e.g. "application/x-www-form-urlencoded".</summary>
    public string ContentType => _inner?.ContentType;

    /// <summary>Content-Length header as an int, zero when absent.</summary>
    public int ContentLength => (int)(_inner?.ContentLength ?? 0);

    /// <summary>
    /// Encoding inferred from the Content-Type header's charset parameter; defaults to UTF-8.
    /// </summary>
    public Encoding ContentEncoding
    {
        get
        {
            var ct = _inner?.ContentType;
            if (!string.IsNullOrEmpty(ct))
            {
                var idx = ct.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // Takes the text after "charset=" up to the next ";", dropping quotes:
                    // 'text/html; charset="utf-8"; x=y' gives "utf-8".
                    var charset = ct[(idx + "charset=".Length)..].Split(';')[0].Trim().Trim('"');
                    try
                    {
                        // Names not registered with the runtime throw ArgumentException and fall
                        // through to UTF-8.
                        return Encoding.GetEncoding(charset);
                    }
                    catch (ArgumentException)
                    {
                        /* unknown charset name */
                    }
                }
            }

            return Encoding.UTF8;
        }
    }

    /// <summary>User-Agent header string, empty string when absent.</summary>
    public string UserAgent => _inner?.Headers.UserAgent.ToString() ?? string.Empty;

    /// <summary>Remote IP address of the calling client (IPv4 or IPv6 string).</summary>
    public string UserHostAddress =>
        _inner?.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

    /// <summary>
    /// Collection of server variables.  Only <c>REMOTE_ADDR</c> is populated.
    /// </summary>
    public NameValueCollection ServerVariables
    {
        get
        {
            var colle = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            if (_inner is not null)
            {
                colle["REMOTE_ADDR"] = _inner.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
            }

            return colle;
        }
    }

    /// <summary>
    /// True when the remote address is unknown, is a loopback address, or equals the
    /// local address of the connection. Mock requests are always local.
    /// </summary>
    public bool IsLocal
    {
        get
        {
            if (_inner is null)
            {
                return true;
            }

            var conn = _inner.HttpContext.Connection;
            if (conn.RemoteIpAddress is null)
            {
                return true;
            }

            // A request whose remote address equals the local interface address also counts as
            // local, even when it is not loopback.
            return System.Net.IPAddress.IsLoopback(conn.RemoteIpAddress)
                   || conn.RemoteIpAddress.Equals(conn.LocalIpAddress);
        }
    }

    /// <summary>True when the request arrived over HTTPS.</summary>
    public bool IsSecureConnection => _inner?.IsHttps ?? false;

    /// <summary>Indexer that searches query string first, then form body, then cookies.</summary>
    public string? this[string key]
    {
        get
        {
            if (_inner is null)
            {
                // Mock requests consult only the query string; forms and cookies are not modelled.
                return _mockQuery![key];
            }

            // An empty query value is skipped so that a non-empty form or cookie value with the
            // same key can still win.
            if (_inner.Query.TryGetValue(key, out StringValues qVal) &&
                !string.IsNullOrEmpty(qVal))
            {
                return qVal.ToString();
            }

            // HasFormContentType is checked first because reading Form on a non-form request
            // throws; reading Form buffers the body synchronously.
            if (_inner.HasFormContentType && _inner.Form.TryGetValue(key, out StringValues fVal) &&
                !string.IsNullOrEmpty(fVal))
            {
                return fVal.ToString();
            }

            if (_inner.Cookies.TryGetValue(key, out string? cVal))
            {
                return cVal;
            }

            return null;
        }
    }

    /// <summary>Splits the Accept-Language header into its comma-separated entries.</summary>
    public string[]? UserLanguages
    {
        get
        {
            var acceptLanguage = _inner?.Headers.AcceptLanguage.ToString();
            if (string.IsNullOrEmpty(acceptLanguage))
            {
                return null;
            }

            // Entries keep any quality parameter (";q=0.8").
            return acceptLanguage
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();
        }
    }

    /// <summary>Snapshot of the request headers, taken on first access.</summary>
    public NameValueCollection Headers
    {
        get
        {
            // The snapshot is cached for this wrapper's lifetime; headers changed later by
            // middleware are not seen through it.
            if (_headers is null)
            {
                _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                if (_inner is not null)
                {
                    foreach (var kv in _inner.Headers)
                    {
                        // Multi-valued headers are joined into one comma-separated string per
                        // name.
                        _headers.Add(kv.Key, kv.Value.ToString());
                    }
                }
            }

            return _headers;
        }
    }

    /// <summary>Query string parameters as a name-value collection.</summary>
    public NameValueCollection QueryString
    {
        get
        {
            if (_queryString is null)
            {
                if (_inner is null)
                {
                    // The mock collection is returned directly, so changes made by callers affect
                    // this[key] too.
                    return _queryString = _mockQuery!;
                }

                // ToString() on the result returns the raw query string without its leading "?".
                var raw = _inner.QueryString.HasValue ? _inner.QueryString.Value!.TrimStart('?') : string.Empty;
                // ToString returns the raw query text, so callers can rebuild URLs without
                // re-encoding the decoded values.
                var snap = new QueryStringCollection(StringComparer.OrdinalIgnoreCase, raw);
                foreach (KeyValuePair<string, StringValues> kv in _inner.Query)
                {
                    snap.Add(kv.Key, kv.Value.ToString());
                }

                _queryString = snap;
            }

            return _queryString;
        }
    }

    /// <summary>Readable content stream for the request body.</summary>
    /// <remarks>
    /// Enables buffering via <see cref="HttpRequestRewindExtensions.EnableBuffering(Microsoft.AspNetCore.Http.HttpRequest)"/>
    /// and rewinds the stream to the start when it is seekable.
    /// </remarks>
    public Stream InputStream
    {
        get
        {
            if (_inner is null)
            {
                return Stream.Null;
            }

            // Buffering must be enabled before the body is read so the stream can be rewound;
            // calling it again after a read still allows the rewind to position 0.
            _inner.EnableBuffering();
            if (_inner.Body.CanSeek)
            {
                // Rewinding on every access means each caller starts at the beginning, even after
                // another reader has consumed the body.
                _inner.Body.Position = 0;
            }
            return _inner.Body;
        }
    }

    /// <summary>
    /// Wraps cookies into a <see cref="HttpCookieCollection"/> for compatibility with
    /// code that expects the classic <c>System.Web.HttpCookie</c> type.
    /// </summary>
    public HttpCookieCollection Cookies
    {
        get
        {
            var col = new HttpCookieCollection();
            if (_inner is not null)
            {
                foreach (var kv in _inner.Cookies)
                {
                    // A new collection per read, so changes to it never reach the response; set
                    // cookies through the response's Cookies instead.
                    col.Add(new HttpCookie(kv.Key, kv.Value));
                }
            }

            return col;
        }
    }

    /// <summary>Collection of files uploaded with this request.</summary>
    public HttpFileCollectionBase Files => new(_inner);

    /// <summary>
    /// <see cref="NameValueCollection"/> subclass that reports a caller-supplied
    /// raw query string back through <see cref="ToString"/>, while behaving
    /// exactly like any other collection for indexed/key access.
    /// </summary>
    private sealed class QueryStringCollection : NameValueCollection
    {
        private readonly string _raw;

        public QueryStringCollection(IEqualityComparer equalityComparer, string raw)
            : base(equalityComparer) => _raw = raw ?? string.Empty;

        public override string ToString() => _raw;
    }
}
