/*
 * Finds the configured site whose rootPath is a prefix of a content path. It first looks for a
 * site whose language or additional languages also match, and falls back to a root-path match
 * alone. Candidates are ordered so the longest root path wins. Among equal lengths, sites not
 * marked internal come first. The match is then fetched again by name from AmbientSites. The file
 * also resolves a page's default device from the page's store.
 */
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Sites;
using Newtonsoft.Json.Linq;

#nullable disable
namespace Ixrovik.Utils;

/// <summary>
/// Utility methods for working with sites and their configuration.
/// </summary>
public static class SiteUtils
{
    public static SiteDescriptor ResolveSite(ContentItemDescriptor page)
    {
        return ResolveSite(page.Path, page.LanguageName);
    }

    public static SiteDescriptor ResolveSite(string place, string languageName)
    {
        // A null path returns null before any site is examined.
        if (place == null)
        {
            return null;
        }

        IReadOnlyList<SiteDescriptor> sites = AmbientSites.All;
        // Both language tests ignore case. The additionalLanguages test is a substring check, so
        // "en" also matches a list holding "en-GB".
        SiteDescriptor site = languageName != null
            ? OrderByContentSitePreference(sites).Where(site => site["language"] != null).FirstOrDefault(
                site =>
                    site["rootPath"] != null
                    && place.StartsWith(site["rootPath"])
                    && (
                        site["language"].ToLowerInvariant() == languageName.ToLowerInvariant()
                        || (site["additionalLanguages"]?.ToLowerInvariant().Contains(languageName.ToLowerInvariant()) ?? false)
                    )
            )
            : null;

        if (site == null)
        {
            site = OrderByContentSitePreference(sites).FirstOrDefault(
                site => site["rootPath"] != null && place.StartsWith(site["rootPath"])
            );
        }

        if (site != null)
        {
            return AmbientSites.GetByName(site.Name);
        }

        return null;
    }

    /// <summary>
    /// A missing rootPath counts as length 0. Because false sorts before true, a site whose
    /// isInternal is anything but "true" wins at equal length. For example, a public "/content/a"
    /// beats an internal "/content/a", and both lose to "/content/a/b".
    /// </summary>
    private static System.Linq.IOrderedEnumerable<SiteDescriptor> OrderByContentSitePreference(IEnumerable<SiteDescriptor> sites)
    {
        return sites
            .OrderByDescending(site => site["rootPath"]?.Length ?? 0)
            .ThenBy(site => string.Equals(site["isInternal"], "true", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets the default device for a page from the page's store.
    /// </summary>
    public static System.Guid? GetDefaultDevice(Ixrovik.Content.Layout.ILayoutReader layouts, ContentItemDescriptor page)
    {
        return layouts.GetDefaultDeviceId(page.StoreId ?? throw new System.InvalidOperationException(
            "The content item has no explicit store identity."));
    }

}
