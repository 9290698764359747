namespace Ixrovik.Ai;

/// <summary>
/// Trusted URL prefixes for web fetches. A URL that falls under any prefix skips the
/// DNS-resolve/blocked-range validation. A trusted host serving a private-range address is
/// allowed deliberately; the trust list is configured by the operator, not derived.
/// </summary>
public sealed class WebFetchTrust
{
    /// <summary>
    /// Shared empty instance; with no prefixes Trusts always returns false, so validation runs the
    /// full DNS and range checks.
    /// </summary>
    public static readonly WebFetchTrust None = new(Array.Empty<string>());

    private readonly IReadOnlyList<Uri> _prefixes;

    public WebFetchTrust(IEnumerable<string> trustedUrlPrefixes)
    {
        var prefixes = new List<Uri>();
        foreach (var value in trustedUrlPrefixes ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Prefixes with a query, fragment or user info are rejected, because matching compares
            // only scheme, host, port and path.
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                // One bad entry fails construction of the whole list instead of being skipped, so
                // a misconfigured prefix cannot go unnoticed.
                throw new ArgumentException(
                    $"A trusted web fetch prefix is an absolute http(s) URL without user information, query or fragment: '{value}'.",
                    nameof(trustedUrlPrefixes));
            }

            prefixes.Add(uri);
        }
        _prefixes = prefixes;
    }

    public IReadOnlyList<Uri> Prefixes => _prefixes;

    /// <summary>
    /// True when <paramref name="uri"/> falls under a trusted prefix: the same scheme, the same
    /// IDNA host and the same port, with a path that starts on a segment boundary.
    /// </summary>
    public bool Trusts(Uri uri)
    {
        if (uri is null || !uri.IsAbsoluteUri || _prefixes.Count == 0)
        {
            return false;
        }

        foreach (var prefix in _prefixes)
        {
            if (!string.Equals(prefix.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(prefix.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase)
                || prefix.Port != uri.Port)
            {
                continue;
            }

            var prefixPath = prefix.AbsolutePath;
            var path = uri.AbsolutePath;
            // Segment boundary example: prefix "/api" matches "/api" and "/api/x" but not "/apix";
            // a prefix ending in '/' matches only below it.
            var matched = prefixPath.EndsWith("/", StringComparison.Ordinal)
                ? path.StartsWith(prefixPath, StringComparison.Ordinal)
                : path == prefixPath || path.StartsWith(prefixPath + "/", StringComparison.Ordinal);
            if (matched)
            {
                return true;
            }
        }

        return false;
    }
}
