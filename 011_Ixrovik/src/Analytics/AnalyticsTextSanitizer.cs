using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrovik.Analytics;

/// <summary>
/// Everything a Google response contributes to an Editor response passes here first.
/// Free text is confined to printable characters and short lengths, dimensions are
/// matched against closed vocabularies, and URLs are parsed rather than trusted.
/// </summary>
public static class AnalyticsTextSanitizer
{
    public const int MaxQueryLength = 100;
    public const int MaxLabelLength = 60;
    public const int MaxUrlLength = 160;

    /// <summary>
    /// Lookups ignore case. Whitelisted returns the set's own spelling, so output casing stays
    /// consistent.
    /// </summary>
    private static readonly HashSet<string> ChannelGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Direct", "Organic Search", "Paid Search", "Display", "Paid Social", "Organic Social",
        "Email", "Affiliates", "Referral", "Audio", "SMS", "Mobile Push Notifications", "Cross-network",
        "Organic Video", "Paid Video", "Organic Shopping", "Paid Shopping", "Paid Other", "Unassigned", "(other)",
    };

    private static readonly HashSet<string> DeviceCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop", "mobile", "tablet", "smart tv", "(other)",
    };

    /// <summary>
    /// An event name is a letter followed by up to 39 letters, digits or underscores, 40 characters
    /// at most. Anything else becomes null.
    /// </summary>
    private static readonly Regex EventNamePattern = new("^[A-Za-z][A-Za-z0-9_]{0,39}$", RegexOptions.Compiled);
    private static readonly Regex CountryPattern = new(@"^[\p{L} .,'()&-]{1,60}$", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    public static string? ChannelGroup(string? value) => Whitelisted(ChannelGroups, value);
    public static string? DeviceCategory(string? value) => Whitelisted(DeviceCategories, value);
    public static string? EventName(string? value) => value != null && EventNamePattern.IsMatch(value) ? value : null;
    /// <summary>
    /// A country that is empty after cleaning, or that contains characters outside the pattern, is
    /// reported as "Other".
    /// </summary>
    public static string Country(string? value) => Text(value, MaxLabelLength) is { } country && CountryPattern.IsMatch(country) ? country : "Other";

    /// <summary>Keeps only the scheme, host, and path of a URL Google returned, dropping any query string or fragment that may carry visitor data.</summary>
    public static string? Url(string? value)
    {
        // Only absolute http and https URLs pass. Relative URLs and every other scheme return
        // null.
        if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }
        // The path is unescaped before cleaning, so an encoded '<' still becomes a space. A path
        // that cleans to nothing becomes "/". A non-default port is kept.
        var path = Text(Uri.UnescapeDataString(uri.AbsolutePath), MaxUrlLength) ?? "/";
        var display = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port) + path;
        // The cap covers scheme and host too. A cut result is MaxUrlLength characters plus the
        // ellipsis.
        return display.Length <= MaxUrlLength ? display : display[..MaxUrlLength] + "…";
    }

    public static string? SearchQuery(string? value) => Text(value, MaxQueryLength);

    /// <summary>Removes control, format, and invisible characters (which can hide instruction-like text) and caps the length.</summary>
    public static string? Text(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        // The capacity is only a sizing hint, since the output is trimmed later.
        var builder = new StringBuilder(Math.Min(value.Length, maxLength * 2));
        foreach (var ch in value)
        {
            var category = char.GetUnicodeCategory(ch);
            // Each half of a surrogate pair is replaced, so characters outside the Basic
            // Multilingual Plane, such as emoji, become spaces.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.PrivateUse or UnicodeCategory.Surrogate or UnicodeCategory.OtherNotAssigned)
            {
                builder.Append(' ');
            }
            else
            {
                // Angle brackets and backticks are blanked as well, so markup and code fences
                // cannot survive.
                builder.Append(ch is '<' or '>' or '`' ? ' ' : ch);
            }
        }
        // Whitespace runs, including the spaces just inserted, collapse to one space. Text that
        // was all removed returns null.
        var text = Whitespace.Replace(builder.ToString(), " ").Trim();
        if (text.Length == 0)
        {
            return null;
        }
        // Text is cut, trimmed at the end, then given an ellipsis, so the result can be maxLength
        // + 1 characters.
        return text.Length <= maxLength ? text : text[..maxLength].TrimEnd() + "…";
    }

    private static string? Whitelisted(HashSet<string> allowed, string? value)
    {
        // A blank value maps to "Unassigned". A non-blank value outside the set maps to "Other".
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unassigned";
        }
        return allowed.Contains(value.Trim()) ? allowed.First(a => string.Equals(a, value.Trim(), StringComparison.OrdinalIgnoreCase)) : "Other";
    }
}
