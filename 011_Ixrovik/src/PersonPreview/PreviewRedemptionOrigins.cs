using System.Collections.Generic;
using System.Linq;
using System.Net;
using Ixrovik.Preview.Protocol.Signing;

namespace Ixrovik.PersonPreview;

// The origin check that gates script-issued guest sessions.
//
// An editor deep-links into a rendering host by host name. In local
// development that name resolves to loopback (localhost, 127.x or ::1),
// while the mint may have been recorded under a different loopback name
// for the same target.
//
// The rule: a configured origin always matches. Otherwise the redemption
// origin's authority must equal the mint authority, or both hosts must be
// loopback and carry the same explicit port. The port term is what keeps
// the grant confined to the one preview target on this machine: an
// unrelated local service has a different port.
internal sealed class PreviewRedemptionOrigins
{
    /// <summary>
    /// Holds only origins that normalized successfully, so lookups compare against the normalized
    /// form and never against raw configuration text.
    /// </summary>
    private readonly HashSet<string> _configured;

    internal PreviewRedemptionOrigins(IEnumerable<string> configured,
        Action<string>? ignored = null)
    {
        _configured = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in configured ?? Enumerable.Empty<string>())
        {
            // Entries that fail to normalize are reported through the callback and never added, so
            // a malformed origin cannot widen what is accepted; blank entries are dropped without
            // a report.
            if (PreviewSignatureCore.TryNormalizeOrigin(raw, out var origin))
                _configured.Add(origin);
            else if (!string.IsNullOrWhiteSpace(raw))
                ignored?.Invoke(raw);
        }
    }

    internal bool Accepts(string origin, string? mintAuthority)
    {
        if (_configured.Contains(origin)) return true;

        var target = PreviewSignatureCore.AuthorityOf(origin);
        // Lower-cased and trimmed so a mint recorded as "LocalHost:3000" still equals the target's
        // authority.
        var minted = mintAuthority?.Trim().ToLowerInvariant();
        if (target is null || string.IsNullOrEmpty(minted)) return false;
        if (string.Equals(target, minted, StringComparison.Ordinal)) return true;

        return Split(target, out var targetHost, out var targetPort)
            && Split(minted, out var mintedHost, out var mintedPort)
            && targetPort is not null && string.Equals(targetPort, mintedPort, StringComparison.Ordinal)
            && IsLoopback(targetHost) && IsLoopback(mintedHost);
    }

    private static bool Split(string authority, out string host, out string? port)
    {
        // Splitting on the last colon only past the closing bracket keeps "[::1]:8080" as host
        // "[::1]" and port "8080" instead of cutting inside the IPv6 literal.
        var colon = authority.LastIndexOf(':');
        var bracket = authority.LastIndexOf(']');
        if (colon > bracket)
        {
            host = authority[..colon];
            port = authority[(colon + 1)..];
        }
        else
        {
            host = authority;
            port = null;
        }

        return host.Length > 0;
    }

    /// <summary>
    /// The "127." prefix test runs before parsing, so only IPv4 loopback text reaches
    /// IPAddress.TryParse; IPv6 loopback is matched only in its bracketed "[::1]" form.
    /// </summary>
    internal static bool IsLoopback(string host) =>
        host == "localhost" || host == "[::1]"
        || (host.StartsWith("127.", StringComparison.Ordinal) && IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
}
