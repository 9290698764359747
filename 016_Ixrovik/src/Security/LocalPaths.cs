using System;
using System.Linq;


namespace Ixrovik.Security;

/// <summary>
/// The rule a value must pass before anything may treat it as a path the host serves.
///
/// A leading <c>//</c> names another origin (<c>//evil.com/x</c>), and <c>/%2f%2f</c> reads as a
/// path before decoding and as an origin after it.  The rule here has no remote-origin arm, and
/// it decodes repeatedly, checking the value again after every pass.
/// </summary>
internal static class LocalPaths
{
    /// <summary>
    /// Up to five passes run (round 0 through 4); a value still changing after the last one is
    /// refused.
    /// </summary>
    private const int DecodingRounds = 4;

    /// <summary>One leading <c>/</c> that no decoding turns into two.</summary>
    public static bool IsLocalPath(string value)
    {
        if (value == null || value.Length == 0) return false;

        for (int round = 0; round <= DecodingRounds; round++)
        {
            // The single-slash check runs before each decode, so an encoded "//" appearing at any
            // layer refuses the value.
            if (!IsSingleSlashPath(value)) return false;

            string decoded = Uri.UnescapeDataString(value);
            // Equal output means decoding has nothing left to change, so this is the only path
            // that answers yes.
            if (string.Equals(decoded, value, StringComparison.Ordinal)) return true;

            value = decoded;
        }

        // Decoding never settled within the bound, so answer no.
        return false;
    }

    /// <summary>
    /// A redirect vetted before the host issues it: a local path, or an absolute URL that is
    /// exactly the request's own origin, reduced to its local part.  Anything else is dropped
    /// (null).
    /// </summary>
    public static string ProxiedHeadLocation(string location, string headUrl)
    {
        // Leading or trailing whitespace, backslashes and control characters all refuse the value
        // before any parsing.
        if (location == null || location.Length == 0
            || char.IsWhiteSpace(location[0])
            || char.IsWhiteSpace(location[location.Length - 1])
            || location.IndexOf('\\') >= 0
            || location.Any(char.IsControl))
            return null;

        // Relative values are resolved by the browser against the proxied request; only
        // rooted ones must pass the local-path rule.
        if (!HasScheme(location))
            return location.StartsWith("/", StringComparison.Ordinal) && !IsLocalPath(location)
                ? null
                : location;

        // Scheme, host and port must all match the request URL; a missing or unparsable headUrl
        // refuses every absolute target.
        if (!Uri.TryCreate(location, UriKind.Absolute, out var target)
            || !Uri.TryCreate(headUrl ?? string.Empty, UriKind.Absolute, out var origin)
            || !string.Equals(target.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(target.Host, origin.Host, StringComparison.OrdinalIgnoreCase)
            || target.Port != origin.Port)
            return null;

        // Only the local part of a same-origin target is handed on, and it must pass the same rule.
        string localPath = target.PathAndQuery + target.Fragment;
        return IsLocalPath(localPath) ? localPath : null;
    }

    /// <summary>
    /// Callers must pass a non-empty string, since value[0] is read with no length check.
    /// </summary>
    private static bool IsSingleSlashPath(string value) =>
        value[0] == '/' && (value.Length == 1 || value[1] != '/') && value.IndexOf('\\') < 0
        && !value.Any(char.IsControl);

    /// <summary>
    /// An RFC 3986 scheme: a letter, then letters, digits, <c>+</c>, <c>-</c>, <c>.</c>.
    /// Only its presence decides behaviour above; an empty authority is not special.
    /// </summary>
    private static bool HasScheme(string value)
    {
        // A colon at index 0, or no colon at all, means no scheme, so ":x" and "x" both count as
        // relative.
        int colon = value.IndexOf(':');
        if (colon <= 0 || !IsAsciiLetter(value[0])) return false;

        for (int i = 1; i < colon; i++)
        {
            char c = value[i];
            if (!IsAsciiLetter(c) && (c < '0' || c > '9') && c != '+' && c != '-' && c != '.')
                return false;
        }
        return true;
    }

    private static bool IsAsciiLetter(char c) =>
        c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z');
}
