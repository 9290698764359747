/*
 * Static helpers that turn Sitecore items into values the editor UI needs: icon URLs, media URLs,
 * insert-option DTOs, and items resolved from an ItemDescriptor. Icon lookups are memoized in the
 * process-wide MemoryCache.Default for five minutes. GetInsertOptionDto goes through the same icon
 * cache. The media URL methods switch to the "shell" site while building URLs, and GetImageUrl
 * gets its builder options from GetEditorMediaUrlBuilderOptions.
 */
using Ixrovik.Operations;
using Ixrovik.Utils;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Links.UrlBuilders;
using Sitecore.Resources;
using Sitecore.Resources.Media;
using Sitecore.Sites;
using Sitecore.StringExtensions;
using Sitecore.Web.UI;
using System;
using System.Runtime.Caching;
using System.Web;

namespace Ixrovik
{
    public static class Helper
    {
        private const string ItemIconCacheKeyPrefix = "Ixrovik.ItemIcon:";
        /// <summary>
        /// Entries share MemoryCache.Default with any other code using it; only the key prefix sets
        /// them apart.
        /// </summary>
        private static readonly MemoryCache Cache = MemoryCache.Default;
        private static readonly TimeSpan ItemIconCacheDuration = TimeSpan.FromMinutes(5);

        public static string GetItemIcon(Item item, bool large = false)
        {
            if (item == null)
            {
                return "";
            }

            // The raw icon, before theming, is part of the cache key, so changing an item's icon
            // produces a new key rather than a stale hit.
            string icon = item.Appearance.Icon;
            string cacheKey = GetItemIconCacheKey(item, large, icon);
            // A cached empty string is not null, so it also counts as a hit and is returned as is.
            string cachedIcon = Cache.Get(cacheKey) as string;
            if (cachedIcon != null)
            {
                return cachedIcon;
            }

            if (large)
            {
                icon = Images.GetThemedImageSource(icon, ImageDimension.id32x32);
            }

            // A path starting with ~ is made root-relative, e.g. "~/icon.png" becomes
            // "/~/icon.png"; other values go through theming unless they both start with / and
            // contain a colon.
            if (icon.StartsWith("~"))
            {
                icon = Sitecore.StringUtil.EnsurePrefix('/', icon);
            }
            else if (!icon.StartsWith("/") || !icon.Contains(":"))
            {
                icon = Images.GetThemedImageSource(icon);
            }

            icon = SitecoreIconCatalog.EnsureIconUrlIsAccessible(icon, "standard");
            // A null result is stored as an empty string, so a later call with the same key
            // returns "" instead of null.
            Cache.Set(cacheKey, icon ?? string.Empty, new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.Add(ItemIconCacheDuration)
            });

            return icon;
        }

        /// <summary>
        /// Example key: "Ixrovik.ItemIcon:master:{item id}:en:small:" followed by the raw icon
        /// path.
        /// </summary>
        private static string GetItemIconCacheKey(Item item, bool large, string rawIcon)
        {
            string language = item?.Language?.Name ?? string.Empty;
            return string.Format("{0}{1}:{2}:{3}:{4}:{5}",
                ItemIconCacheKeyPrefix,
                item?.Database?.Name,
                item?.ID,
                language,
                large ? "large" : "small",
                rawIcon ?? string.Empty);
        }

        /// <summary>
        /// Falls back rather than failing. An unparsable language becomes "en", a version of zero
        /// or below or an unparsable one becomes the latest, and a blank or unknown database name
        /// becomes "master". It returns null for a null descriptor, an Id that is not a Sitecore
        /// ID, or when the lookup finds nothing.
        /// </summary>
        public static Item GetItem(ItemDescriptor itemDescriptor)
        {
            if (itemDescriptor == null)
            {
                return null;
            }

            if (!ID.TryParse(itemDescriptor.Id, out ID itemId))
            {
                return null;
            }

            Language language;
            try
            {
                language = Language.Parse(itemDescriptor.Language);
            }
            catch
            {
                language = Language.Parse("en");
            }

            Sitecore.Data.Version version;
            if (itemDescriptor.Version <= 0)
            {
                version = Sitecore.Data.Version.Latest;
            }
            else
            {
                try
                {
                    version = Sitecore.Data.Version.Parse(itemDescriptor.Version);
                }
                catch
                {
                    version = Sitecore.Data.Version.Latest;
                }
            }

            string databaseName = !string.IsNullOrWhiteSpace(itemDescriptor.Database)
                ? itemDescriptor.Database
                : "master";

            Database database = Database.GetDatabase(databaseName);
            if (database == null)
            {
                database = Database.GetDatabase("master");
            }

            Item item = database.GetItem(itemId, language, version);
            return item;
        }

        public static ItemDescriptor GetItemDescriptor(Item item)
        {
            return new ItemDescriptor(item);
        }

        /// <summary>
        /// Builds the media URL in the shell site context. If the Media.RequestProtection.Enabled
        /// setting is true, the URL is passed through HashingUtils.ProtectAssetUrl.
        /// </summary>
        public static string GetImageUrl(Item item, int maxWidth, int maxHeight)
        {
            var siteContext = SiteContextFactory.GetSiteContext("shell");
            using (new SiteContextSwitcher(siteContext))
            {
                var url = MediaManager.GetMediaUrl(
                    new MediaItem(item),
                    GetEditorMediaUrlBuilderOptions(maxHeight, maxWidth)
                );

                if (Sitecore.Configuration.Settings.GetBoolSetting("Media.RequestProtection.Enabled", false))
                {
                    url = HashingUtils.ProtectAssetUrl(url);
                }

                return url;
            }
        }

        /// <summary>
        /// AlwaysIncludeServerUrl makes the URLs absolute. Max height and width are set only when
        /// supplied.
        /// </summary>
        public static MediaUrlBuilderOptions GetEditorMediaUrlBuilderOptions(int? maxHeight = null, int? maxWidth = null)
        {
            var siteContext = SiteContextFactory.GetSiteContext("shell");
            using (new SiteContextSwitcher(siteContext))
            {
                var options = new MediaUrlBuilderOptions
                {
                    Site = siteContext.SiteInfo,
                    AlwaysIncludeServerUrl = true
                };

                // Optionally apply maxHeight / maxWidth if provided
                if (maxHeight.HasValue)
                    options.MaxHeight = maxHeight.Value;

                if (maxWidth.HasValue)
                    options.MaxWidth = maxWidth.Value;

                return options;
            }
        }

        /// <summary>
        /// Returns true when the item's layout field reads as non-empty. A null item counts as
        /// having no layout.
        /// </summary>
        public static bool HasLayout(Sitecore.Data.Items.Item item)
        {
            if (item == null) return false;
            return !string.IsNullOrEmpty(item[Sitecore.FieldIDs.LayoutField]);
        }

        /// <summary>
        /// Always reads from the master database, unlike the descriptor overload.
        /// </summary>
        public static Item GetItem(ID itemId)
        {
            return Sitecore.Data.Database.GetDatabase("master").GetItem(itemId);
        }

        public static InsertOptionDto GetInsertOptionDto(Item item)
        {
            if (item == null) return null;

            var dto = new InsertOptionDto
            {
                Name = item.Name,
                TemplateId = item.ID.Guid,
                Icon = GetItemIcon(item)
            };

            return dto;
        }
    }
}
