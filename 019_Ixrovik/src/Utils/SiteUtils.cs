/*
 * Maps a content item to the configured site that owns it and looks up a database's default
 * device. Site lookup scans all sites twice: first for a root path that prefixes the item path and
 * a matching language, then by root path alone, returning a context for the winner or null.
 */
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Sites;

namespace Ixrovik.Utils
{
    public static class SiteUtils
    {
        // Find the site that the page belongs to, based on the root path and the language of the page
        public static SiteContext GetSiteContext(Item page)
        {
            // Longest rootPath is ordered first, so a nested site such as
            // /sitecore/content/home/shop beats /sitecore/content/home. additionalLanguages is
            // matched as a case-insensitive substring.
            var site = SiteManager.GetSites()
                .OrderByDescending(s => s.Properties["rootPath"]?.Length ?? 0)
                .Where(site => site.Properties["language"] != null && 
                               site.Properties["rootPath"] != null &&
                               page.Paths.Path.StartsWith(site.Properties["rootPath"]) &&
                               (site.Properties["language"].ToLower() == page.Language.Name.ToLower() ||
                                site.Properties["additionalLanguages"]?.ToLower().Contains(page.Language.Name.ToLower()) == true))
                .FirstOrDefault();

            if (site == null)
            {
                // Language is ignored in this pass, so a page in an unconfigured language still
                // resolves to its deepest root.
                site = SiteManager.GetSites()
                    .OrderByDescending(s => s.Properties["rootPath"]?.Length ?? 0)
                    .Where(site => site.Properties["rootPath"] != null &&
                                   page.Paths.Path.StartsWith(site.Properties["rootPath"]))
                    .FirstOrDefault();
            }


            // Null when no site's rootPath prefixes the page path.
            if (site != null)
                return SiteContextFactory.GetSiteContext(site.Name);
            else
                return null;
        }

        public static DeviceItem GetDefaultDevice(Item contextItem)
        {
            // Null when no device in the item's database is flagged default.
            return contextItem.Database.Resources.Devices.GetAll().FirstOrDefault(d => d.IsDefault);
        }

    }
}
