namespace Ixrovik.EditorModel;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Resolves a registry-relative image path (Sitecore media library form: "service/service.png",
/// "16x16/document.png") to the root-relative URL it is served from.
/// </summary>
public static class ThemedImagePath
{
    public const string IconCacheUrlPrefix = "/temp/iconcache/";

    /// <summary>
    /// Resolves a path as authored in the item: relative media paths gain the icon-cache
    /// prefix; rooted, tilde and absolute-URL paths pass through unchanged, and server-wide
    /// "-/..." URLs gain a leading slash.
    /// </summary>
    public static string Resolve(string? image)
    {
        return Resolve(image, null);
    }

    /// <summary>
    /// As <see cref="Resolve(string?)"/>, but also rewrites the icon size directory to
    /// <paramref name="sizeSegment"/> when set ("16x16", "24x24", "32x32", "48x48"). A path with
    /// no size directory is unchanged.
    /// </summary>
    public static string Resolve(string? image, string? sizeSegment)
    {
        if (string.IsNullOrEmpty(image))
        {
            return string.Empty;
        }
        // Rooted, tilde, backslash-rooted and anything with a colon, such as a scheme or drive,
        // are returned unchanged.
        if (image[0] == '/' || image[0] == '~' || image[0] == '\\' || image.IndexOf(':') >= 0)
        {
            return image;
        }
        if (image.StartsWith("-/", StringComparison.Ordinal))
        {
            return "/" + image;
        }
        // Backslashes become slashes and leading slashes are dropped before the prefix is added,
        // so the result never holds "//".
        var relative = image.Replace('\\', '/').TrimStart('/');
        if (sizeSegment != null)
        {
            // Replaces every whole path segment of the form NxN that is followed by a further
            // segment. For example, with sizeSegment "32x32", "16x16/document.png" becomes
            // "32x32/document.png".
            relative = Regex.Replace(relative, @"(?<=^|/)\d+x\d+(?=/)", sizeSegment);
        }
        return IconCacheUrlPrefix + relative;
    }
}
