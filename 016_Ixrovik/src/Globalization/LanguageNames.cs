using System;
using System.Globalization;

namespace Ixrovik.Globalization
{
    /// <summary>
    /// Helpers for the parts of a content language's name.
    /// </summary>
    public static class LanguageNames
    {
        /// <summary>
        /// The name up to its first hyphen when there is one, otherwise the whole name.
        /// </summary>
        public static string GetLanguageCode(string language)
        {
            if (language == null)
            {
                throw new ArgumentNullException(nameof(language));
            }

            var hyphen = language.IndexOf('-');
            // A leading hyphen is not a split point; e.g. "-x" is returned whole, and "en-GB"
            // gives "en".
            return hyphen > 0 ? language.Substring(0, hyphen) : language;
        }

        /// <summary>
        /// The country a content language's name carries — what follows its base language, when it has one.
        /// </summary>
        /// <param name="language">A content language's name.</param>
        /// <returns>
        /// The part of <paramref name="language"/> after its first hyphen, or after its last one for a Latin or Cyrillic
        /// scripted culture; <c>null</c> when there is no country to carry.
        /// </returns>
        public static string GetCountryCode(string language)
        {
            if (language == null)
            {
                throw new ArgumentNullException(nameof(language));
            }

            // The script check is case-insensitive and matches anywhere after the start, e.g.
            // "sr-Latn-RS" gives "RS".
            var separator = language.IndexOf("Cyrl", StringComparison.InvariantCultureIgnoreCase) > 0
                || language.IndexOf("Latn", StringComparison.InvariantCultureIgnoreCase) > 0
                // A scripted culture carries its country after the script.
                ? language.LastIndexOf('-')
                : language.IndexOf('-');

            // A trailing hyphen or none yields null; e.g. "en-" and "en" both give null.
            return separator > 0 && separator < language.Length - 1
                ? language.Substring(separator + 1)
                : null;
        }

        /// <summary>
        /// A language's display name.
        /// </summary>
        /// <param name="language">A content language's name.</param>
        /// <returns>
        /// The culture's display name where the culture is known, otherwise <paramref name="language"/> itself;
        /// the empty string for null.
        /// </returns>
        public static string GetDisplayName(string language)
        {
            if (string.IsNullOrEmpty(language))
            {
                return language ?? string.Empty;
            }

            CultureInfo culture;
            try
            {
                // Unknown names fall back to the invariant culture, whose empty name makes the
                // text itself the display name.
                culture = CultureInfo.GetCultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.InvariantCulture;
            }

            return string.IsNullOrEmpty(culture.Name) ? language : culture.DisplayName;
        }
    }
}
