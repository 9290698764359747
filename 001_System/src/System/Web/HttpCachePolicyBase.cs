using Microsoft.AspNetCore.Http;
using System;
using System.Linq;

namespace System.Web;

/// <summary>
/// Shim that presents the HTTP cache-control settings of an
/// <see cref="Microsoft.AspNetCore.Http.HttpResponse"/> through the classic
/// <c>System.Web.HttpCachePolicyBase</c> API.  Each setter maps to the
/// corresponding <c>Cache-Control</c>, <c>Expires</c>, <c>ETag</c> or <c>Last-Modified</c>
/// response header.
/// </summary>
public class HttpCachePolicyBase
{
    private readonly Microsoft.AspNetCore.Http.HttpResponse? _inner;

    public HttpCachePolicyBase(Microsoft.AspNetCore.Http.HttpResponse? inner)
    {
        _inner = inner;
    }

    /// <summary>Sets the cache-control directive for the response body.</summary>
    public void SetCacheability(HttpCacheability cacheability)
    {
        if (_inner is null)
        {
            return;
        }

        // Replaces the whole Cache-Control value, so call it before SetMaxAge, SetNoStore or
        // extensions or they are lost.
        _inner.Headers.CacheControl = cacheability switch
        {
            HttpCacheability.NoCache => "no-cache",
            HttpCacheability.Public => "public",
            _ => "private"
        };
    }

    /// <summary>Sets the absolute expiry of the cached response.</summary>
    public void SetExpires(DateTime date)
    {
        if (_inner is not null)
        {
            // "R" is the RFC 1123 format HTTP dates need; local times are converted to UTC first,
            // e.g. "Tue, 01 Jan 2030 00:00:00 GMT".
            _inner.Headers.Expires = date.ToUniversalTime().ToString("R");
        }
    }

    /// <summary>Sets the <c>max-age</c> directive of the cached response.</summary>
    public void SetMaxAge(TimeSpan delta) => AppendCacheControl($"max-age={(int)delta.TotalSeconds}");

    /// <summary>Sets the <c>no-store</c> directive of the cached response.</summary>
    public void SetNoStore() => AppendCacheControl("no-store");

    /// <summary>Sets the response <c>ETag</c>.</summary>
    public void SetETag(string etag)
    {
        if (_inner is not null)
        {
            _inner.Headers.ETag = etag;
        }
    }

    /// <summary>Sets the response <c>Last-Modified</c> timestamp.</summary>
    public void SetLastModified(DateTime date)
    {
        if (_inner is not null)
        {
            _inner.Headers.LastModified = date.ToUniversalTime().ToString("R");
        }
    }

    /// <summary>Appends a custom cache-control directive (e.g. <c>no-transform</c>).</summary>
    public void AppendCacheExtension(string extension) => AppendCacheControl(extension);

    /// <summary>Sets the revalidation policy for downstream caches.</summary>
    public void SetRevalidation(HttpCacheRevalidation revalidation)
    {
        if (revalidation == HttpCacheRevalidation.AllCaches)
        {
            AppendCacheControl("must-revalidate");
        }
    }

    public void SetValidUntilExpires(bool validUntilExpires)
    {
        // Intentionally a no-op.
    }

    private void AppendCacheControl(string directive)
    {
        if (_inner is null)
        {
            return;
        }

        var existing = _inner.Headers.CacheControl.ToString();
        // Skips a directive already present, matched whole and case-insensitively, so repeated
        // calls do not duplicate it; "max-age=60" and "max-age=120" are distinct and can both end
        // up present.
        if (existing.Split(',', StringSplitOptions.None).Any(part =>
                string.Equals(part.Trim(), directive, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Appends after the existing value, e.g. "private" plus "no-store" gives "private,
        // no-store".
        _inner.Headers.CacheControl = string.IsNullOrEmpty(existing)
            ? directive
            : existing + ", " + directive;
    }
}
