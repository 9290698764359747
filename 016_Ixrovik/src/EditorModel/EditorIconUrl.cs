using System.Text.RegularExpressions;

namespace Ixrovik.EditorModel;

/// <summary>
/// An item's icon reference rendered as a URL an editing surface can load: a relative icon path resolves below the
/// host's icon cache area.
/// </summary>
public static class EditorIconUrl
{
    /// <summary>
    /// The icon cache area relative icon paths resolve to.
    /// </summary>
    public const string IconCacheUrlPrefix = "/temp/iconcache/";

    /// <summary>
    /// The item's icon, or the generic document icon where no path is stored.
    /// </summary>
    public static string ForItem(string iconPath, bool large = false)
        => Resolve(string.IsNullOrWhiteSpace(iconPath) ? "Neutral/32x32/document.svg" : iconPath, large);

    public static string Resolve(string iconPath, bool large = false)
    {
        // A null path becomes empty, and Themed turns empty into an empty URL.
        var icon = iconPath ?? string.Empty;
        if (large)
        {
            // Large display: swap the icon-size segment to 32x32.
            icon = Themed(icon, "32x32");
        }

        // Paths starting with "~" are handed back unchanged, because "~" never starts with "/" and
        // so the branch never adds one.
        if (icon.StartsWith("~", System.StringComparison.Ordinal))
        {
            return icon.StartsWith("/", System.StringComparison.Ordinal) ? icon : "/" + icon;
        }

        // Only a path that starts with "/" and also contains ":" reaches the final return
        // unchanged. Everything else goes through Themed, which still passes rooted paths through
        // as they are.
        if (!icon.StartsWith("/", System.StringComparison.Ordinal) || !icon.Contains(":"))
        {
            // Relative, or device-absolute ("/Neutral/24x24/...") rather than scheme-absolute.
            return Themed(icon, null);
        }

        return icon;
    }

    /// <summary>
    /// Resolves a relative icon path below the icon cache area, optionally swapping its size segment; absolute,
    /// rooted or scheme-carrying references stay as they are.
    /// </summary>
    static string Themed(string image, string size)
    {
        if (string.IsNullOrEmpty(image))
        {
            return string.Empty;
        }

        if (image[0] == '/' || image[0] == '~' || image[0] == '\\' || image.Contains(":"))
        {
            return image;
        }

        // Unreachable as written, because "-/" contains no ":" and does not start with "/", "~" or
        // "\".
        if (image.StartsWith("-/", System.StringComparison.Ordinal))
        {
            return "/" + image;
        }

        // Backslashes become forward slashes. For example "Office\16x16\doc.png" with large set
        // becomes "/temp/iconcache/Office/32x32/doc.png".
        string path = image.Replace('\\', '/').TrimStart('/');
        if (size != null)
        {
            path = SizeSegment.Replace(path, size);
        }

        return IconCacheUrlPrefix + path;
    }

    /// <summary>
    /// Matches a whole "NxN" path segment that is followed by "/", so a file name such as
    /// "16x16.png" at the end of the path is never rewritten.
    /// </summary>
    static readonly Regex SizeSegment = new(@"(?<=^|/)\d+x\d+(?=/)", RegexOptions.Compiled);
}
