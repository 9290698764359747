using System.IO;

namespace System.Web.Hosting;

/// <summary>
/// The application's place on disk. The host sets <see cref="ContentRootPath"/> at start-up;
/// virtual paths (<c>~/x</c>, <c>/x</c>) map below it.
/// </summary>
public static class HostingEnvironment
{
    public static string ContentRootPath { get; set; }

    /// <summary>
    /// The physical path of <paramref name="virtualPath"/>, or null before the host has set the
    /// content root. A path that climbs above the root is refused.
    /// </summary>
    public static string MapPath(string virtualPath)
    {
        var root = ContentRootPath;
        if (root == null)
        {
            return null;
        }

        var relative = (virtualPath ?? string.Empty).TrimStart('~').TrimStart('/', '\\')
            .Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var fullRoot = Path.GetFullPath(root);
        var mapped = Path.GetFullPath(Path.Combine(fullRoot, relative));
        var rootWithSeparator = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        if (!mapped.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mapped, fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpException(400, $"Cannot use a leading .. to exit above the top directory ('{virtualPath}').");
        }

        // "~/" maps to the root itself, with its trailing separator as IIS gives it.
        return relative.Length == 0 ? rootWithSeparator : mapped;
    }
}
