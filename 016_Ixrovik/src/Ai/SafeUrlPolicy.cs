using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Ixrovik.Ai;

/// <summary>
/// Shared SSRF policy for outbound http/https fetches. The scheme, the host and every
/// resolved address are checked against the blocked network ranges. The decision is
/// point-in-time, so callers re-check redirect hops with the same policy.
/// </summary>
public static class SafeUrlPolicy
{
    // Centralized ranges so all callers share the same list.
    public static readonly IReadOnlyList<string> BlockedRanges = new[]
    {
        "0.0.0.0/8",
        "10.0.0.0/8",
        "100.64.0.0/10",
        "127.0.0.0/8",
        "169.254.0.0/16",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "198.18.0.0/15",
        "224.0.0.0/4",
        "240.0.0.0/4",
        "::/128",
        "::1/128",
        "fe80::/10",
        "fec0::/10",
        "fc00::/7",
        "ff00::/8"
    };

    /// <summary>
    /// Resolve a string URL into allow/deny using system DNS resolution.
    /// </summary>
    public static SafeUrlDecision ValidateHttpUrl(string? value)
        => ValidateHttpUrl(value, Dns.GetHostAddresses);

    /// <summary>
    /// Resolve a string URL into allow/deny with all checks:
    /// scheme allowlist, host resolution, every resolved address per blocked ranges,
    /// and address normalization.
    /// </summary>
    public static SafeUrlDecision ValidateHttpUrl(string? value, Func<string, IPAddress[]>? resolveHost)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return SafeUrlDecision.Deny("URL is empty.");
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return SafeUrlDecision.Deny("URL is invalid.");
        }

        return ValidateHttpUri(uri, resolveHost);
    }

    /// <summary>
    /// Checks the URI and every resolved address at this point in time.
    /// </summary>
    public static SafeUrlDecision ValidateHttpUri(Uri? uri)
        => ValidateHttpUri(uri, Dns.GetHostAddresses);

    public static SafeUrlDecision ValidateHttpUri(Uri? uri, Func<string, IPAddress[]>? resolveHost)
        => ValidateHttpUri(uri, resolveHost, null);

    /// <summary>
    /// Try trusted first: if <paramref name="uri"/> falls under any trusted URL prefix,
    /// skip DNS and blocked-range checks. Otherwise fall through to the existing
    /// DNS-resolve + blocked-range validation.
    /// </summary>
    public static SafeUrlDecision ValidateHttpUri(Uri? uri, Func<string, IPAddress[]>? resolveHost, WebFetchTrust? trust)
    {
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return SafeUrlDecision.Deny("URL is invalid.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return SafeUrlDecision.Deny("Only http/https URLs are supported.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return SafeUrlDecision.Deny("URL user information is not allowed.");
        }

        // Host is normalized before the trust and resolve steps so both see the same bracket-free,
        // IDNA-ASCII, lower-case form without a trailing dot.
        var host = NormalizeHost(uri);
        if (string.IsNullOrWhiteSpace(host))
        {
            return SafeUrlDecision.Deny("URL host is invalid.");
        }

        // Trust is checked only after scheme, user-info and host checks, so a trusted prefix never
        // admits a non-http URL or one carrying credentials.
        if (trust is not null && trust.Trusts(uri))
        {
            // No addresses are returned for a trusted URL because nothing was resolved; callers
            // must not treat the empty list as a resolution result.
            return SafeUrlDecision.Allow(host, resolvedAddresses: []);
        }

        var addresses = ResolveAddresses(host, resolveHost);
        // A resolver failure and an empty answer both end here, so an unresolvable host is denied
        // rather than allowed by default.
        if (addresses.Count == 0)
        {
            return SafeUrlDecision.Deny("URL host could not be resolved.", normalizedHost: host);
        }

        // Every resolved address must pass; one blocked address among several public ones denies
        // the whole URL.
        foreach (var address in addresses)
        {
            if (IsBlockedAddress(address))
            {
                return SafeUrlDecision.Deny("URL resolves to a blocked network address.", normalizedHost: host, resolvedAddresses: addresses);
            }
        }

        return SafeUrlDecision.Allow(host, addresses);
    }

    public static bool IsBlockedAddress(IPAddress? address)
    {
        if (address is null)
        {
            return true;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        // Any family other than IPv4 or IPv6 counts as blocked, so unknown kinds fail closed.
        if (address.AddressFamily is not AddressFamily.InterNetwork and not AddressFamily.InterNetworkV6)
        {
            return true;
        }

        var candidate = address.GetAddressBytes();
        foreach (var (network, bits) in ParsedBlockedRanges)
        {
            // IPv4 ranges are 4 bytes and IPv6 ranges 16, so a range of the other family is
            // skipped instead of being compared byte by byte.
            if (network.Length != candidate.Length)
            {
                continue;
            }

            if (InRange(candidate, network, bits))
            {
                return true;
            }
        }

        return false;
    }

    private static (byte[] Bytes, int PrefixBits) ParseRange(string cidr)
    {
        var slashIndex = cidr.IndexOf('/');
        var block = cidr[..slashIndex];
        var bits = int.Parse(cidr[(slashIndex + 1)..], CultureInfo.InvariantCulture);
        var address = IPAddress.Parse(block);
        return (address.GetAddressBytes(), bits);
    }

    private static bool InRange(byte[] address, byte[] network, int bits)
    {
        var wholeBytes = bits / 8;
        for (var i = 0; i < wholeBytes; i++)
        {
            if (address[i] != network[i])
            {
                return false;
            }
        }

        var remainder = bits % 8;
        if (remainder == 0)
        {
            return true;
        }

        // With remainder 2 the mask is 0xC0; the shifted int is cast to byte so only the top
        // remainder bits stay set.
        var mask = (byte)(0xFF << (8 - remainder));
        return (address[wholeBytes] & mask) == (network[wholeBytes] & mask);
    }

    internal static bool TryParseIpLiteral(string? host, out IPAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var value = StripBrackets(host.Trim());
        // Strings with ':' are IPv6 or invalid and go straight to IPAddress.TryParse; the legacy
        // parser would reject them anyway.
        if (value.IndexOf(':') < 0 && TryParseLegacyIPv4Literal(value, out address))
        {
            return true;
        }

        if (IPAddress.TryParse(value, out address))
        {
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            return true;
        }

        return false;
    }

    private static string? NormalizeHost(Uri uri)
    {
        var host = StripBrackets(uri.Host);
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        // An IP literal is returned as is, since IDN mapping does not apply to it and the resolve
        // step parses it again directly.
        if (TryParseIpLiteral(host, out _))
        {
            return host;
        }

        try
        {
            // IdnMapping throws on hosts it cannot map; that ends in null, which the caller denies
            // as an invalid host.
            return new IdnMapping().GetAscii(host).TrimEnd('.').ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    private static List<IPAddress> ResolveAddresses(string normalizedHost, Func<string, IPAddress[]>? resolveHost)
    {
        // A literal host is used without DNS, so a legacy form such as "2130706433" is checked as
        // the address it stands for.
        if (TryParseIpLiteral(normalizedHost, out var literal) && literal != null)
        {
            return [literal];
        }

        try
        {
            var resolver = resolveHost ?? Dns.GetHostAddresses;
            // Null entries are dropped and mapped IPv6 addresses unwrapped here so
            // IsBlockedAddress sees the same forms as for literals.
            return resolver(normalizedHost)
                .Where(x => x != null)
                .Select(x => x!.IsIPv4MappedToIPv6 ? x.MapToIPv4() : x)
                .ToList();
        }
        catch
        {
            // Any resolver exception yields an empty list, which the caller turns into a deny.
            return [];
        }
    }

    private static string StripBrackets(string host)
        => host != null && host.Length >= 2 && host[0] == '[' && host[^1] == ']'
            ? host[1..^1]
            : host!;

    /// <summary>
    /// Accepts canonical IPv4 plus the legacy inet_aton literal forms (octal "0177.0.0.1",
    /// hex "127.1", "2130706433") so "does it look like an IP literal" validation cannot
    /// miss a legacy IPv4 literal. Only call this for strings without ':'.
    /// </summary>
    private static bool TryParseLegacyIPv4Literal(string? value, out IPAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(value) || value.IndexOf(':') >= 0)
        {
            return false;
        }

        var parts = value.Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var numbers = new List<uint>();
        foreach (var part in parts)
        {
            if (!TryParseLegacyInteger(part, out var number))
            {
                return false;
            }

            numbers.Add(number);
        }

        uint combined;
        switch (numbers.Count)
        {
            case 1:
                combined = numbers[0];
                break;
            case 2:
                // Two parts mean a.b with b filling the low 24 bits; example "127.1" gives 127 <<
                // 24 | 1, i.e. 127.0.0.1.
                if (numbers[0] > 255 || numbers[1] > 0xFFFFFF)
                {
                    return false;
                }

                combined = (numbers[0] << 24) | numbers[1];
                break;
            case 3:
                // Three parts mean a.b.c with c filling the low 16 bits, so c may reach 0xFFFF.
                if (numbers[0] > 255 || numbers[1] > 255 || numbers[2] > 0xFFFF)
                {
                    return false;
                }

                combined = (numbers[0] << 24) | (numbers[1] << 16) | numbers[2];
                break;
            default:
                // Four parts need every part within a byte; an overflow here would otherwise shift
                // into the next octet.
                if (numbers.Any(x => x > 255))
                {
                    return false;
                }

                combined = (numbers[0] << 24) | (numbers[1] << 16) | (numbers[2] << 8) | numbers[3];
                break;
        }

        // Bytes are written in network order, most significant first, as IPAddress expects for a
        // 4-byte array.
        address = new IPAddress(new[]
        {
            (byte)((combined >> 24) & 0xFF),
            (byte)((combined >> 16) & 0xFF),
            (byte)((combined >> 8) & 0xFF),
            (byte)(combined & 0xFF)
        });
        return true;
    }

    private static bool TryParseLegacyInteger(string value, out uint number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        var style = NumberStyles.None;
        var digits = text;
        var fromBase = 10;
        // "0x" with no digits leaves an empty string, which uint.TryParse rejects, so the part
        // fails.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            digits = text[2..];
            style = NumberStyles.AllowHexSpecifier;
            fromBase = 16;
        }
        else if (text.Length > 1 && text[0] == '0')
        {
            digits = text[1..];
            fromBase = 8;
        }

        if (fromBase == 16)
        {
            return uint.TryParse(digits, style, CultureInfo.InvariantCulture, out number);
        }

        if (fromBase == 8)
        {
            foreach (var digit in digits)
            {
                if (digit is < '0' or > '7')
                {
                    return false;
                }

                // The check keeps number * 8 + digit at or below uint.MaxValue, so an oversized
                // octal part fails instead of wrapping.
                if (number > (uint.MaxValue - (digit - '0')) / 8)
                {
                    return false;
                }

                number = number * 8 + (uint)(digit - '0');
            }

            return true;
        }

        return uint.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Parsed once at type init from BlockedRanges; it is declared last but static field
    /// initializers run in text order, so BlockedRanges is already set when this runs.
    /// </summary>
    private static readonly IReadOnlyList<(byte[] Bytes, int PrefixBits)> ParsedBlockedRanges
        = BlockedRanges.Select(ParseRange).ToList();
}

/// <summary>
/// Summarizes a tool description into a short phrase: whitespace is collapsed and long
/// text is cut at a sentence boundary or shortened with an ellipsis.
/// </summary>
public static class ToolCatalogTextHelper
{
    private static readonly System.Text.RegularExpressions.Regex WhitespaceRegex =
        new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex SentenceBoundaryRegex =
        new(@"[.!?](?=\s|$)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns the whole description when it fits in <paramref name="maxChars"/>; otherwise the
    /// text up to the first sentence end past 40 characters that still fits, or a prefix cut
    /// with an ellipsis.
    /// </summary>
    public static string? Summarize(string? description, int maxChars = 120)
    {
        if (string.IsNullOrWhiteSpace(description) || maxChars <= 0)
        {
            return null;
        }

        // Clean up whitespace
        var normalized = WhitespaceRegex.Replace(description, " ").Trim();

        if (normalized.Length <= maxChars)
        {
            return normalized;
        }

        // Find first sentence end before maxChars
        var matches = SentenceBoundaryRegex.Match(normalized);
        // Sentence ends that finish before character 40 are passed over, so a short leading
        // fragment like "Gets it." is not returned alone.
        while (matches.Success && matches.Index + matches.Length < 40)
        {
            // Skip short fragments at the start
            matches = matches.NextMatch();
        }
        // Only the first sentence end past 40 characters is tried; if it lies beyond maxChars the
        // code falls back to the prefix cut.
        if (matches.Success && matches.Index + matches.Length <= maxChars)
        {
            return normalized[..(matches.Index + matches.Length)];
        }

        // Prefix cut at maxChars-1 plus ellipsis
        if (maxChars == 1)
        {
            return "…";
        }

        // Taking maxChars - 1 characters leaves room for the one-character ellipsis, so the result
        // never exceeds maxChars.
        return normalized[..(maxChars - 1)].TrimEnd() + "…";
    }
}
