using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Ixrovik.Media;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// The host's preview address of a medium at an exact coordinate,
    /// <c>/-/media/qualified/{id}?store=…&amp;locale=…&amp;version=…</c>, and the rules its store and locale
    /// parameters follow.
    /// </summary>
    public static class ContentMediaPreview
    {
        /// <summary>A store id fit for the address: not blank, not padded, no control characters.</summary>
        public static bool ValidStore(string? storeId) => Plain(storeId);

        /// <summary>A locale fit for the address: not blank, not padded, no control characters.</summary>
        public static bool ValidLocale(string? locale) => Plain(locale);

        /// <summary>The preview address of the coordinate's medium, shaped by <paramref name="options"/>.</summary>
        public static string BuildUrl(ContentEditCoordinate coordinate, MediaUrlOptions? options, string? origin)
        {
            if (coordinate == null)
                throw new ArgumentNullException(nameof(coordinate));
            if (!ValidStore(coordinate.StoreId) || !ValidLocale(coordinate.Locale))
                throw new ArgumentException("A preview names a valid store and locale.", nameof(coordinate));

            var query = new StringBuilder();
            MediaUrl.Add(query, "store", coordinate.StoreId);
            MediaUrl.Add(query, "locale", coordinate.Locale);
            MediaUrl.Add(query, "version", coordinate.Version);
            return MediaUrl.Compose(
                MediaUrl.Prefix + "qualified/" + coordinate.Item.ItemId.ToString("D", CultureInfo.InvariantCulture),
                query, options, origin);
        }

        private static bool Plain(string? value)
            => !string.IsNullOrWhiteSpace(value)
               && string.Equals(value, value.Trim(), StringComparison.Ordinal)
               && !value.Any(char.IsControl);
    }
}
