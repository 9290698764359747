using System.Net;

namespace Ixrovik.Markup;

/// <summary>
/// The test of an address a link or source carries: whether a browser would run it as script.
/// </summary>
public static class MarkupUrls
{
    /// <summary>
    /// The script scheme the address opens with, as a finding (<c>a javascript: address</c>), or
    /// null when it would not run. Character references are read first unless
    /// <paramref name="decoded"/> says that was done; tabs and line breaks inside the address and
    /// leading spaces and control characters are dropped, as a browser drops them.
    /// </summary>
    public static string? ExecutableFinding(string? address, bool decoded)
    {
        if (string.IsNullOrEmpty(address)) return null;
        var text = decoded ? address : WebUtility.HtmlDecode(address);
        text = new string(text.Where(c => c is not ('\t' or '\n' or '\r')).ToArray()).TrimStart(' ', '\0', '\u0001', '\u0002', '\u0003', '\u0004', '\u0005', '\u0006', '\u0007', '\b', '\u000B', '\f', '\u000E', '\u000F', '\u0010', '\u0011', '\u0012', '\u0013', '\u0014', '\u0015', '\u0016', '\u0017', '\u0018', '\u0019', '\u001A', '\u001B', '\u001C', '\u001D', '\u001E', '\u001F');
        var colon = text.IndexOf(':');
        if (colon <= 0) return null;
        var scheme = text[..colon].ToLowerInvariant();
        return scheme is "javascript" or "vbscript" ? "a " + scheme + ": address" : null;
    }
}
