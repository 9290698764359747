using System;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Adds the item's language to a published path, either as a leading path segment
    /// or as the sc_lang query parameter.
    /// </summary>
    public static class PublishedPathLanguagePolicy
    {
        /// <summary>
        /// Embeds the language when the mode is "always", or when it is not "never" and the
        /// item's language differs from the site's.
        /// </summary>
        public static string Apply(string pathAndQuery, string siteLanguage, string itemLanguage, string embeddingMode, string languageLocation)
        {
            // A null or empty path becomes "/", so a prefixed result is "/de/" rather than "/de".
            string path = string.IsNullOrEmpty(pathAndQuery) ? "/" : pathAndQuery;
            string mode = (embeddingMode ?? "").Trim().ToLowerInvariant();
            // Any mode other than "never" and "always", including empty, embeds only when the
            // languages differ (ignoring case).
            bool embed = mode != "never"
                && (mode == "always" || !string.Equals(siteLanguage, itemLanguage, StringComparison.OrdinalIgnoreCase));
            if (!embed || string.IsNullOrEmpty(itemLanguage))
            {
                return path;
            }

            string language = Uri.EscapeDataString(itemLanguage);
            if (string.Equals(languageLocation, "queryString", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "/a?x=1" with "de" gives "/a?x=1&sc_lang=de".
                return path + (path.Contains("?") ? "&" : "?") + "sc_lang=" + language;
            }

            // Any languageLocation other than "queryString" puts the language first as a path
            // segment. Example: "a" with "de" gives "/de/a".
            return "/" + language + (path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path);
        }
    }
}
