using System.Net;
using System.Net.Sockets;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Whether a CMS base address is the machine's own loopback (<c>localhost</c>, <c>127.0.0.0/8</c>, <c>::1</c>, or an IPv4-mapped loopback).
/// A host name is compared as the uri string spells it, and an IP literal by the address the uri parsed.
/// </summary>
public static class LoopbackAddresses
{
    /// <summary>true when <paramref name="uri"/> names the machine's own loopback by a literal spelling this process can decide.</summary>
    public static bool IsLoopback(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return uri.HostNameType switch
        {
            UriHostNameType.Dns => string.Equals(HostAsWritten(uri), "localhost", StringComparison.OrdinalIgnoreCase),
            UriHostNameType.IPv4 or UriHostNameType.IPv6 => IPAddress.TryParse(uri.DnsSafeHost, out var address) && IsLoopback(address),
            _ => false,
        };

        static bool IsLoopback(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return IPAddress.IsLoopback(address);
            if (address.IsIPv4MappedToIPv6)
                return IPAddress.IsLoopback(address.MapToIPv4());
            return address.Equals(IPAddress.IPv6Loopback);
        }
    }

    /// <summary>the host as the uri string spells it, before .NET decodes and canonicalises it: the authority is read by hand,
    /// userinfo aside (a literal after the last <c>@</c> before the path), up to the colon that opens the port.</summary>
    private static string HostAsWritten(Uri uri)
    {
        var written = uri.OriginalString.Trim();
        var schemeEnd = written.IndexOf("://", StringComparison.Ordinal);
        // Without a scheme separator, the parsed Host is used instead.
        if (schemeEnd < 0)
            return uri.Host;
        var authorityStart = schemeEnd + 3;
        var terminus = written.IndexOfAny(['/', '\\', '?', '#'], authorityStart);
        var authority = terminus < 0 ? written[authorityStart..] : written[authorityStart..terminus];
        // Only the part after the last @ is host and port, so user@localhost reads as localhost;
        // with no @ the index is -1 and the whole authority is kept.
        authority = authority[(authority.LastIndexOf('@') + 1)..];
        // The last colon opens the port; an IPv6 literal never reaches this path, since only DNS
        // hosts are read here.
        var port = authority.LastIndexOf(':');
        return port < 0 ? authority : authority[..port];
    }
}
