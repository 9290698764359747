using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

namespace Ixrovik.Security;

/// <summary>
/// Decides the public URL of a request from the X-Forwarded-Proto, -Host and -Port headers, and
/// honours them only when the connection comes from a proxy on the trusted list.
/// </summary>
public static class ForwardedRequestUrlPolicy
{
    /// <summary>
    /// The URL the forwarded headers name, or <paramref name="current"/> itself when the caller is
    /// not a trusted proxy or the headers name nothing usable.
    /// </summary>
    /// <param name="trustedProxies">Addresses separated by commas, semicolons or spaces.</param>
    public static Uri Resolve(Uri current, string remoteAddress, NameValueCollection forwarded, string trustedProxies)
    {
        if (current == null || !current.IsAbsoluteUri || forwarded == null || !IsTrusted(remoteAddress, trustedProxies))
            return current;

        var builder = new UriBuilder(current);
        var changed = false;

        // A proxy chain lists values left to right; the first is the client's.
        var proto = First(forwarded["X-Forwarded-Proto"]);
        if (string.Equals(proto, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(proto, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            builder.Scheme = proto.ToLowerInvariant();
            builder.Port = -1;
            changed = true;
        }

        var host = First(forwarded["X-Forwarded-Host"]);
        if (!string.IsNullOrEmpty(host))
        {
            if (!Uri.TryCreate(builder.Scheme + "://" + host, UriKind.Absolute, out var hostUri))
                return current;
            builder.Host = hostUri.Host;
            builder.Port = hostUri.IsDefaultPort ? -1 : hostUri.Port;
            changed = true;
        }

        var port = First(forwarded["X-Forwarded-Port"]);
        if (!string.IsNullOrEmpty(port))
        {
            if (!int.TryParse(port, out var number) || number <= 0 || number > 65535)
                return current;
            builder.Port = number;
            changed = true;
        }

        if (!changed)
            return current;

        var resolved = builder.Uri;
        return resolved == current ? current : resolved;
    }

    private static bool IsTrusted(string remoteAddress, string trustedProxies)
    {
        if (string.IsNullOrWhiteSpace(trustedProxies) || !IPAddress.TryParse(remoteAddress, out var remote))
            return false;

        remote = Normalize(remote);
        return trustedProxies
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(entry => IPAddress.TryParse(entry.Trim(), out var proxy) && Normalize(proxy).Equals(remote));
    }

    private static IPAddress Normalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    private static string First(string value)
        => value?.Split(',')[0].Trim();
}
