using System;
using System.Collections.Generic;

namespace Ixrovik.PublicSites;

/// <summary>
/// The single formatting point for public origins and paths. Both resolvers
/// produce an origin; only this class joins an origin with a path.
/// </summary>
public static class PublicOrigin
{
    /// <summary>
    /// Returns the canonical origin: 'scheme://host[:port]' with lower-case
    /// scheme and host and no trailing slash.
    /// </summary>
    public static bool TryNormalize(string value, out string origin, out string error)
    {
        origin = null;
        error = "Origin must be an absolute http(s) URL with a host and optional port, without credentials, path, query or fragment.";
        var trimmed = value?.Trim();
        // Backslashes are rejected because Uri treats them as slashes, which would let a path slip
        // past the later checks.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Contains("\\") || !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if ((uri.Scheme != "http" && uri.Scheme != "https")
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.AbsolutePath != "/"
            || trimmed.Contains("?")
            || trimmed.Contains("#")
            || uri.Host.Contains("*") || uri.Host.Contains("|"))
        {
            return false;
        }

        var pathStart = trimmed.IndexOf('/', trimmed.IndexOf("://", StringComparison.Ordinal) + 3);
        if (pathStart >= 0 && trimmed.Substring(pathStart) != "/")
        {
            return false;
        }

        origin = uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant().TrimEnd('/');
        error = null;
        return true;
    }

    /// <summary>
    /// Reconstructs an origin from a captured site candidate: its target host
    /// name when usable, otherwise its host name, plus the scheme and, when
    /// present, its port. On-prem targets carry the port in the target host
    /// name ("machine:8080"); edge configurations keep it in a separate port
    /// field.
    /// </summary>
    public static string FromSiteCandidate(PublicSiteCandidate site, string fallbackScheme, List<string> warnings)
    {
        var hostName = site.TargetHostName;
        // A target host with a wildcard, list separator or comma is not one host, so the plain
        // host name is tried instead.
        if (!string.IsNullOrWhiteSpace(hostName) && hostName.IndexOfAny(new[] { '*', '|', ',' }) >= 0)
        {
            warnings.Add("Site '" + site.Name + "' has an ambiguous target host name; trying its host name.");
            hostName = null;
        }

        if (string.IsNullOrWhiteSpace(hostName)) hostName = site.HostName;

        if (string.IsNullOrWhiteSpace(hostName) || hostName.IndexOfAny(new[] { '*', '|', ',' }) >= 0)
        {
            warnings.Add("Site '" + site.Name + "' has no target host name or single non-wildcard host name.");
            return null;
        }

        var scheme = site.Scheme;
        hostName = hostName.Trim();
        string inlinePort = null;
        if (hostName.IndexOf("://", StringComparison.Ordinal) >= 0)
        {
            // A full URL as target host name: take scheme and host from it.
            if (!Uri.TryCreate(hostName, UriKind.Absolute, out var embedded) || string.IsNullOrEmpty(embedded.Host))
            {
                warnings.Add($"Site '{site.Name}' has an invalid host name '{hostName}'.");
                return null;
            }

            scheme = embedded.Scheme;
            hostName = embedded.Host;
            if (!embedded.IsDefaultPort) inlinePort = embedded.Port.ToString();
        }

        if (string.IsNullOrWhiteSpace(scheme))
        {
            scheme = string.IsNullOrWhiteSpace(fallbackScheme) ? "https" : fallbackScheme;
            warnings.Add($"Site '{site.Name}' has no scheme; using '{scheme}'.");
        }

        // The external port wins over the port field; "0" counts as unset at each step, and a port
        // inside a full-URL host name is the last resort.
        var port = string.IsNullOrWhiteSpace(site.ExternalPort) || site.ExternalPort == "0"
            ? site.Port
            : site.ExternalPort;
        if (string.IsNullOrWhiteSpace(port) || port == "0") port = inlinePort;

        var candidate = scheme + "://" + hostName;
        if (!string.IsNullOrWhiteSpace(port) && port != "0")
        {
            // Any other value than a whole number from 1 to 65535 rejects the site instead of
            // ignoring the port.
            if (!int.TryParse(port, out var portNumber) || portNumber < 1 || portNumber > 65535)
            {
                warnings.Add("Site '" + site.Name + "' has an invalid port.");
                return null;
            }

            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            {
                candidate = new UriBuilder(uri) { Port = portNumber }.Uri.GetLeftPart(UriPartial.Authority);
            }
        }

        // Normalisation runs last, so a host taken from a candidate follows the same rules as a
        // configured origin.
        if (TryNormalize(candidate, out var origin, out var error)) return origin;
        warnings.Add("Site '" + site.Name + "': " + error);
        return null;
    }

    public static string Join(string origin, string pathAndQuery, List<string> warnings)
    {
        if (!TryNormalize(origin, out var normalized, out var error))
        {
            warnings?.Add(error);
            return null;
        }

        // A null path gives null with no warning, but an invalid origin always adds one.
        if (pathAndQuery == null) return null;
        if (Uri.TryCreate(pathAndQuery, UriKind.Absolute, out var absolute) && (absolute.Scheme == "http" || absolute.Scheme == "https"))
        {
            pathAndQuery = absolute.PathAndQuery; // ignore its origin; keep only the path
            warnings?.Add("The path provider returned an absolute URL; its origin was replaced by the selected public origin.");
        }

        return normalized + "/" + pathAndQuery.TrimStart('/');
    }
}
