using System;
using System.Collections.Generic;
using System.Globalization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Media;
using System.Linq;
using System.Runtime.Caching;
using Ixrovik.Hosting;
using Newtonsoft.Json;

namespace Ixrovik
{
    /// <summary>Shared helpers for Ixrovik Editor controllers.</summary>
    public static class Helper
    {
        /// <summary>
        /// Prefix of the cache keys under which resolved item icon URLs are memoized. The rest of
        /// the key is the JSON serialization of the coordinate, the size flag and the stored icon.
        /// </summary>
        public const string ItemIconCacheKeyPrefix = "Ixrovik.ItemIcon:";

        /// <summary>
        /// The process-wide default cache is shared with other users of MemoryCache.Default, so
        /// keys carry a prefix.
        /// </summary>
        private static readonly MemoryCache Cache = MemoryCache.Default;

        /// <summary>
        /// How long a memoized icon URL is kept before it is resolved again.
        /// </summary>
        public static readonly TimeSpan ItemIconCacheDuration = TimeSpan.FromMinutes(5);

        /// <summary>Icon URL for a qualified reference; the resolved URL is memoized.</summary>
        public static string GetItemIcon(ContentRef reference, bool large = false)
        {
            return reference == null
                ? string.Empty
                : IconUrlForCoordinate(reference.ToString(), ContractPublishReads.PresentationOf(reference)?.Icon, large);
        }

        /// <summary>Icon URL for a target's already-fetched presentation icon (memo + resolve + best-effort accessibility check); no read of its own.</summary>
        public static string IconUrlFor(string coordinate, ContentPresentation presentation, bool large = false)
        {
            return IconUrlForCoordinate(coordinate ?? string.Empty, presentation?.Icon, large);
        }

        /// <summary>
        /// The extension fallback chain for media-field rendering: the store's own
        /// extension value, else an extension parsed off the item name, else an extension
        /// derived from the type name.
        /// </summary>
        public static string MediaExtensionOf(string extensionValue, string itemName, string typeName)
        {
            if (!string.IsNullOrWhiteSpace(extensionValue))
            {
                // A leading dot is dropped, so ".png" and "png" give the same result.
                return extensionValue.TrimStart('.');
            }

            string itemNameValue = itemName ?? string.Empty;
            // A dot at position 0 or at the end is not treated as an extension: ".gitignore" and
            // "file." both fall through to the type name.
            int dotIndex = itemNameValue.LastIndexOf('.');
            if (dotIndex > 0 && dotIndex < itemNameValue.Length - 1)
            {
                return itemNameValue.Substring(dotIndex + 1);
            }

            return GetExtensionFromMediaTemplateName(typeName);
        }

        /// <summary>The MIME type the media-field controls key decisions on, or null when the store carries none worth keying on.</summary>
        public static string DecidingMimeTypeOf(ContentMediaFacts facts)
        {
            // The generic binary MIME type is treated as no information so the extension fallbacks
            // get a chance.
            return facts != null && !string.Equals(facts.MimeType, "application/octet-stream", StringComparison.OrdinalIgnoreCase)
                ? facts.MimeType
                : null;
        }

        /// <summary>
        /// Whether media should render as an image: a typed-image field wins outright, otherwise the
        /// decisive mime type is consulted, then the extension, then the item name's own extension.
        /// </summary>
        public static bool IsImageMedia(bool typeIsImage, string mimeTypeValue, string extensionValue, string itemName)
        {
            if (typeIsImage)
            {
                return true;
            }

            // A known MIME type decides alone; the extension is not consulted even if it
            // disagrees.
            if (!string.IsNullOrEmpty(mimeTypeValue))
            {
                return mimeTypeValue.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrEmpty(extensionValue))
            {
                return IsImageExtension(extensionValue);
            }

            string itemNameValue = itemName ?? string.Empty;
            int dotIndex = itemNameValue.LastIndexOf('.');
            return dotIndex > 0 && dotIndex < itemNameValue.Length - 1 && IsImageExtension(itemNameValue.Substring(dotIndex + 1));
        }

        /// <summary>True when the qualified reference names a media item that should render as an image.</summary>
        public static bool IsImageMediaItem(ContentRef reference)
        {
            return IsImageMediaItem(ContractPublishReads.Describe(reference));
        }

        /// <summary>True when the item is a media item that should render as an image (contract-driven type, mime sniffing).</summary>
        public static bool IsImageMediaItem(ContentStub item)
        {
            if (item == null || !item.IsMediaItem)
            {
                return false;
            }

            if (ContractTypes.IsWellKnown(item.Reference.StoreId, item.Type, ContentWellKnownType.Image))
            {
                return true;
            }

            ContentMediaFacts facts = ContractPublishReads.MediaFactsOf(item.Reference);
            return IsImageMedia(false, DecidingMimeTypeOf(facts), facts?.Extension, item.Name);
        }

        /// <summary>
        /// A statistics instant as a <c>yyyy-MM-dd'T'HH:mm:ss'Z'</c> string -- invariant culture
        /// spellings -- or null when there is no instant to report.
        /// </summary>
        public static string StatisticInstant(DateTime? instant)
        {
            if (!instant.HasValue)
            {
                return null;
            }

            // The value is formatted as is with a literal Z; no conversion to UTC happens here, so
            // callers must pass UTC.
            return instant.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Thumbnail URL for a qualified reference, or null when it has no thumbnail.</summary>
        public static string GetItemThumbnailUrl(ContentRef reference, int? maxWidth = null, int? maxHeight = null)
        {
            return reference == null
                ? null
                : ThumbnailUrlForToken(reference.StoreId, ContractPublishReads.PresentationOf(reference)?.Thumbnail, maxWidth, maxHeight);
        }

        /// <summary>Icon URL for a resolved coordinate; every icon lookup funnels through here so the memo key tracks the value it stores.</summary>
        private static string IconUrlForCoordinate(string coordinate, string storeIcon, bool large)
        {
            // Applying the default icon before building the key keeps blank and missing icons on
            // one cache entry.
            string effectiveIcon = string.IsNullOrWhiteSpace(storeIcon)
                ? "Neutral/32x32/document.svg"
                : storeIcon;

            // JSON array serialization keeps parts separated unambiguously, e.g.
            // ["db/1/en/2",true,"x.svg"], so a slash in one part cannot collide with another key.
            string cacheKey = ItemIconCacheKeyPrefix + JsonConvert.SerializeObject(
                new object[] { coordinate, large, effectiveIcon });

            if (Cache.Get(cacheKey) is string cachedResult)
            {
                return cachedResult;
            }

            effectiveIcon = Utils.IconCatalogAccess.EnsureIconUrlIsAccessible(ResolveIconUrl(effectiveIcon, large));

            // A null result is stored as empty string, so later hits return "" instead of null;
            // entries expire after ItemIconCacheDuration.
            Cache.Set(cacheKey, effectiveIcon ?? string.Empty, new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.Add(ItemIconCacheDuration)
            });
            return effectiveIcon;
        }

        /// <summary>Thumbnail resolution from the store-neutral thumbnail token to a media URL.</summary>
        private static string ThumbnailUrlForToken(string storeId, string thumbnailToken, int? maxWidth, int? maxHeight)
        {
            if (string.IsNullOrWhiteSpace(thumbnailToken))
            {
                return null;
            }

            Guid? assetId = StoreMediaFields.ThumbnailMediumOf(storeId, thumbnailToken);
            // An empty GUID counts as no thumbnail.
            if (!assetId.HasValue || assetId.Value == Guid.Empty)
            {
                return null;
            }

            // A recorded-but-pruned asset would resolve a dead media URL; existence is the read's job.
            if (ContractPublishReads.LocalesOf(storeId, assetId.Value) == null)
            {
                return null;
            }

            return MediaUrl.Resolve(
                assetId.Value,
                new MediaUrlOptions
                {
                    MaxWidth = maxWidth,
                    MaxHeight = maxHeight,
                    IncludeServerUrl = true,
                    ProtectUrl = true
                },
                GetRequestOrigin()) ?? string.Empty;
        }

        /// <summary>
        /// Compared without case and without a leading dot, so "PNG" and ".png" both match.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "jpg", "jpeg", "png", "gif", "bmp", "tiff", "tif", "webp", "svg", "ico"
            };

        /// <summary>True if the extension indicates an image file.</summary>
        public static bool IsImageExtension(string extension)
        {
            return !string.IsNullOrEmpty(extension) &&
                   ImageExtensions.Contains(extension.TrimStart('.'));
        }

        /// <summary>Icon URL for a content item; the resolved URL is memoized.</summary>
        public static string GetItemIcon(ContentItemDescriptor item, bool large = false)
        {
            if (item == null)
            {
                return string.Empty;
            }

            string storeId = item.StoreId;
            // Stores ids with surrounding whitespace, over 450 characters or containing NUL are
            // rejected because the id becomes part of the cache key coordinate.
            if (string.IsNullOrWhiteSpace(storeId) || storeId != storeId.Trim() || storeId.Length > 450 || storeId.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("A qualified icon requires an exact store identity.", nameof(item));
            }

            string coordinate = CoordinateKey(storeId, item.Id, item.LanguageName, item.Version);
            return IconUrlForCoordinate(coordinate, ContractPublishReads.PresentationOf(storeId, item.Id, item.LanguageName, item.Version)?.Icon, large);
        }

        private static string CoordinateKey(string storeId, Guid itemId, string languageName, int version)
        {
            // Version uses invariant culture so the key never depends on server locale.
            return storeId
                + "/" + itemId.ToString("D")
                + "/" + languageName
                + "/" + version.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Resolve a raw icon asset (+path or relative) to a browser-addressable href, falling back to the default document icon.</summary>
        public static string ResolveItemIconUrl(string rawIcon, bool large = false)
        {
            string icon = rawIcon;
            if (string.IsNullOrWhiteSpace(icon))
            {
                icon = "Neutral/32x32/document.svg";
            }

            return ResolveIconUrl(icon, large);
        }

        /// <summary>
        /// Resolve a raw stored Icon reference to a browser-addressable href via <see cref="ItemIconUrlPolicy"/>.
        /// </summary>
        public static string ResolveIconUrl(string icon, bool large = false)
        {
            return ItemIconUrlPolicy.Resolve(
                icon ?? string.Empty,
                large,
                (source, useLargeIcon) => EditorModel.ThemedImagePath.Resolve(source, useLargeIcon ? "32x32" : null),
                Ixrovik.Utils.IconCatalogAccess.StandardThemeFolder);
        }

        /// <summary>Thumbnail URL for a content item, or null when it has no thumbnail.</summary>
        public static string GetItemThumbnailUrl(ContentItemDescriptor item, int? maxWidth = null, int? maxHeight = null)
        {
            return item == null
                ? null
                : ThumbnailUrlForToken(item.StoreId, ContractPublishReads.PresentationOf(item.StoreId, item.Id, item.LanguageName, item.Version)?.Thumbnail, maxWidth, maxHeight);
        }

        /// <summary>The request origin used when building absolute media URLs.</summary>
        public static string GetRequestOrigin()
        {
            return RequestOrigin.Current;
        }

        private static ContentMediaFacts MediaFacts(ContentItemDescriptor item)
        {
            return ContractPublishReads.MediaFactsOf(item.StoreId, item.Id, item.LanguageName, item.Version);
        }

        /// <summary>True when the descriptor refers to an image media item.</summary>
        public static bool IsImageMediaItem(ContentItemDescriptor item)
        {
            if (item == null || !item.IsMediaItem)
            {
                return false;
            }

            if (ContractTypes.IsWellKnown(item.StoreId, item.TemplateId, ContentWellKnownType.Image))
            {
                return true;
            }

            ContentMediaFacts facts = MediaFacts(item);

            string modelMimeType = DecidingMimeTypeOf(facts);
            if (!string.IsNullOrEmpty(modelMimeType))
            {
                return modelMimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
            }

            string modelExtension = facts?.Extension;
            if (!string.IsNullOrEmpty(modelExtension))
            {
                return IsImageExtension(modelExtension);
            }

            // Throws when Name is null, unlike IsImageMedia, which treats a null name as empty.
            int lastDotIndex = item.Name.LastIndexOf('.');
            return lastDotIndex > 0
                && lastDotIndex < item.Name.Length - 1
                && IsImageExtension(item.Name.Substring(lastDotIndex + 1));
        }

        /// <summary>The file extension for a media descriptor, from persisted metadata, the media item name or the template name; null for non-media or unknown facts.</summary>
        public static string GetMediaExtension(ContentItemDescriptor item)
        {
            if (item == null || !item.IsMediaItem)
            {
                return null;
            }

            ContentMediaFacts facts = MediaFacts(item);

            string modelExtension = facts?.Extension;
            if (!string.IsNullOrWhiteSpace(modelExtension))
            {
                return modelExtension.TrimStart('.');
            }

            int lastDotIndex = item.Name.LastIndexOf('.');
            if (lastDotIndex <= 0 || lastDotIndex >= item.Name.Length - 1)
            {
                return GetExtensionFromMediaTemplateName(item.TemplateName);
            }

            return item.Name.Substring(lastDotIndex + 1);
        }

        /// <summary>
        /// Fallback for template-named media records when the filename has no extension.
        /// </summary>
        public static string GetExtensionFromMediaTemplateName(string templateName)
        {
            if (string.IsNullOrWhiteSpace(templateName))
            {
                return null;
            }

            // Checks run in order and stop at the first match, so "jpeg" is tried before "jpg" and
            // "bitmap" before "bmp"; a name containing several format words gets the first listed.
            if (templateName.IndexOf("jpeg", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "jpg";
            }

            if (templateName.IndexOf("jpg", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "jpg";
            }

            if (templateName.IndexOf("png", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "png";
            }

            if (templateName.IndexOf("gif", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "gif";
            }

            if (templateName.IndexOf("svg", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "svg";
            }

            if (templateName.IndexOf("webp", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "webp";
            }

            if (templateName.IndexOf("avif", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "avif";
            }

            if (templateName.IndexOf("bitmap", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "bmp";
            }

            if (templateName.IndexOf("bmp", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "bmp";
            }

            if (templateName.IndexOf("pdf", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return "pdf";
            }

            return null;
        }

        /// <summary>The MIME type of a media descriptor, or null when not a media item or no MIME type is known.</summary>
        public static string GetMediaMimeType(ContentItemDescriptor item)
        {
            if (item == null || !item.IsMediaItem)
            {
                return null;
            }

            string modelMimeType = DecidingMimeTypeOf(MediaFacts(item));
            if (!string.IsNullOrWhiteSpace(modelMimeType))
            {
                return modelMimeType;
            }

            return null;
        }

        /// <summary>URL of the image in the media route at max width and max height.</summary>
        public static string GetImageUrl(Guid itemId, int maxWidth, int maxHeight)
        {
            return MediaUrl.Resolve(
                itemId,
                new MediaUrlOptions
                {
                    MaxWidth = maxWidth,
                    MaxHeight = maxHeight,
                    IncludeServerUrl = true,
                    ProtectUrl = true
                },
                GetRequestOrigin());
        }

        /// <summary>The layout hint: the item's presentation hasLayout flag, else whether its resolved type has a "content parts" field.</summary>
        public static bool HasLayout(ContentItemDescriptor item)
        {
            if (item == null)
            {
                return false;
            }

            ContentPresentation presentation = ContractPublishReads.PresentationOf(item.StoreId, item.Id, item.LanguageName, item.Version);
            if (presentation?.HasLayout ?? false)
            {
                return true;
            }

            // Any failure while resolving the type is reported as no layout rather than thrown.
            try
            {
                var typeView = ContractTypes.TypeOf(item);
                return typeView != null
                    && typeView.Fields.Any(@field =>
                        string.Equals(@field.TypeKey, "content parts", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
    }
}
