using Ixrovik.DependencyInjection;

namespace Ixrovik.Utils;

/// <summary>
/// The host's native icon catalog, read where no instance is injected. Without one, icon URLs
/// pass through as they are and there is no standard theme folder.
/// </summary>
public static class IconCatalogAccess
{
    private static readonly LocatedOnce<INativeIconCatalog> Catalog = new();

    /// <summary>The folder prefix of the standard icon theme, or null without a catalog.</summary>
    public static string StandardThemeFolder => Catalog.Value?.StandardThemeFolder;

    /// <summary>
    /// An icon URL the browser can load; a null URL gives an empty string.
    /// </summary>
    public static string EnsureIconUrlIsAccessible(string url)
    {
        var catalog = Catalog.Value;
        return catalog != null ? catalog.EnsureIconUrlIsAccessible(url) : url ?? string.Empty;
    }
}
