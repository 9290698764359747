namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>The one definition of a path's normal form (§23.6), shared by the two sides that must not diverge: the connector's admittance and the client's refusal to send anything the connector would refuse.</summary>
/// <remarks>
/// A syntactic fact about a path the client writes and the connector reads, so it is the same on every platform.
/// </remarks>
public static class ConnectorPathForm
{
    /// <summary>Whether the path is in normal form.</summary>
    /// <remarks>
    /// Refused are the shapes §23.6.1 names: a path not beginning with '/'; a semicolon or backslash; an encoded
    /// separator or encoded dot; a percent sequence whose hexadecimal digits are not uppercase or that would decode to
    /// an unreserved character; and an empty segment other than the last, or a dot segment. <paramref name="rawPath" />
    /// is the path exactly as it travels, without the query.
    /// </remarks>
    public static bool IsCanonical(string rawPath)
    {
        // The path must start with '/', and an empty path is refused outright.
        if (string.IsNullOrEmpty(rawPath) || rawPath[0] != '/' || rawPath.Contains(';') || rawPath.Contains('\\')) return false;
        // An encoded separator or an encoded dot, in either letter case.
        if (rawPath.Contains("%2F", StringComparison.OrdinalIgnoreCase) || rawPath.Contains("%5C", StringComparison.OrdinalIgnoreCase) || rawPath.Contains("%2E", StringComparison.OrdinalIgnoreCase)) return false;
        for (var i = 0; i < rawPath.Length; i++)
        {
            if (rawPath[i] is '%')
            {
                // "i + 2 >= Length" rejects a '%' with fewer than two characters after it, such as
                // a path ending "%4"; lowercase digits like "%3a" are refused.
                if (i + 2 >= rawPath.Length || !IsUpperHex(rawPath[i + 1]) || !IsUpperHex(rawPath[i + 2])) return false;
                var decoded = (char)Convert.ToByte(rawPath[(i + 1)..(i + 3)], 16);
                // For example "%41" decodes to 'A' and is refused, while "%20" is kept.
                if (char.IsAsciiLetterOrDigit(decoded) || decoded is '-' or '.' or '_' or '~') return false; // an unreserved character is never encoded
            }
        }
        var parts = rawPath[1..].Split('/');
        for (var p = 0; p < parts.Length; p++)
        {
            // A trailing '/' gives an empty last part and is allowed; "//" inside the path is not.
            if (parts[p].Length == 0 && p < parts.Length - 1) return false;
            if (parts[p] is "." or "..") return false;
        }
        return true;
    }

    static bool IsUpperHex(char c) => c is >= '0' and <= '9' or >= 'A' and <= 'F';
}
