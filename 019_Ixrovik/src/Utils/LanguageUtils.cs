/*
 * Helpers for Sitecore language names. They split names such as "en-US" into language and country
 * codes and parse names with a fallback to an upper-cased country code. They cut .NET culture
 * display names at the parenthesis into a language part and a country part, read Accept-Language
 * preferences from the current HTTP request, and cache parsed Language objects by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using Sitecore.Globalization;

namespace Ixrovik.Utils
{
    public static class LanguageUtils
    {
        public static readonly Language English = Language.Parse("en");

        /// <summary>
        /// Backs ParseLanguage; keys are the exact names passed in, so "en-us" and "en-US" are
        /// cached separately.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Language> Languages = new ConcurrentDictionary<string, Language>();

        public static string GetLanguageCode(Language language) => GetLanguageCode(language.Name);

        public static string GetLanguageCode(string language)
        {
            // Returns the text before the first hyphen, e.g. "en-US" gives "en"; a name without
            // one is returned whole.
            var index = language.IndexOf('-');
            return index > 0 ? language.Substring(0, index) : language;
        }

        public static string GetCountryCode(Language language) => GetCountryCode(language.Name);

        public static string GetCountryCode(string language)
        {
            // For script-tagged names the country follows the last hyphen: "sr-Cyrl-RS" gives "RS"
            // and "en-US" gives "US". No hyphen, or a trailing one as in "en-", gives null.
            var index = (language.IndexOf("Cyrl", StringComparison.InvariantCultureIgnoreCase) > 0 ||
                         language.IndexOf("Latn", StringComparison.InvariantCultureIgnoreCase) > 0)
                ? language.LastIndexOf('-')
                : language.IndexOf('-');
            return index > 0 && index < language.Length - 1 ? language.Substring(index + 1) : null;
        }

        /// <summary>
        /// Try to parse a language name. Falls back to trying the capital country code.
        /// </summary>
        /// <param name="languageName">Language name, e.g. "en-us" or "en-US"</param>
        /// <param name="language">The language object</param>
        /// <returns>True if language is parsed</returns>
        public static bool TryGetLanguageWithCapitalCountryCode(string languageName, out Language language)
        {
            var countryCode = GetCountryCode(languageName);
            // A missing or already upper-case country code parses the name as given; otherwise
            // "en-us" is retried as "en-US".
            if (countryCode == null || countryCode == countryCode.ToUpper())
            {
                // Check if language is known
                return Language.TryParse(languageName, out language);
            }
            
            // Validate the language with the capital country code
            var newLanguageName = languageName.Replace($"-{countryCode}", $"-{countryCode.ToUpper()}");
            return Language.TryParse(newLanguageName, out language);
        }

        public static string GetLanguageEnglishName(string lang)
        {
            if (Language.TryParse(lang, out var language))
                return GetLanguageEnglishName(language);
            return string.Empty;
        }

        private static string GetLanguageEnglishName(Language language)
        {
            var languageCountryName = language.CultureInfo.EnglishName;
            // Keeps the text before the first '(', including the space before it, e.g. "English
            // (United States)" gives "English ".
            return languageCountryName.Contains("(") ? languageCountryName.Substring(0, languageCountryName.IndexOf("(", StringComparison.Ordinal)) : languageCountryName;
        }

        public static string GetLanguageNativeName(string lang)
        {
            if (Language.TryParse(lang, out var language))
                return GetLanguageNativeName(language);
            return string.Empty;
        }

        public static string GetLanguageNativeName(Language language)
        {
            var languageCountryNativeName = language.CultureInfo.NativeName;
            return languageCountryNativeName.Contains("(") ? languageCountryNativeName.Substring(0, languageCountryNativeName.IndexOf("(", StringComparison.Ordinal)) : languageCountryNativeName;
        }

        public static string GetCountryEnglishName(string lang)
        {
            if (Language.TryParse(lang, out var language))
                return GetCountryEnglishName(language);
            return string.Empty;
        }

        public static string GetCountryEnglishName(Language language)
        {
            var languageCountryName = language.CultureInfo.EnglishName;
            var index = languageCountryName.LastIndexOf('(');
            // Takes the text inside the last parentheses and drops the final character. Example:
            // "English (United States)" has '(' at 8 and length 23, so Substring(9, 13) gives
            // "United States". A name without '(' is returned whole.
            return index > 0 ? languageCountryName.Substring(index + 1, languageCountryName.Length - index - 2) : languageCountryName;
        }

        public static string GetCountryNativeName(string lang)
        {
            if (Language.TryParse(lang, out var language))
                return GetCountryNativeName(language);
            return string.Empty;
        }

        private static string GetCountryNativeName(Language language)
        {
            var languageCountryNativeName = language.CultureInfo.NativeName;
            var index = languageCountryNativeName.LastIndexOf('(');
            return index > 0 ? languageCountryNativeName.Substring(index + 1, languageCountryNativeName.Length - index - 2) : languageCountryNativeName;
        }

        public static IEnumerable<PreferredLanguage> GetUserPreferredLanguages(SortDirection sortDirection = SortDirection.Descending)
        {
            if (HttpContext.Current == null)
                return Enumerable.Empty<PreferredLanguage>();

            var browserLanguages = HttpContext.Current.Request.UserLanguages;
            if (browserLanguages == null)
                return Enumerable.Empty<PreferredLanguage>();

            var acceptedLanguages = new LinkedList<PreferredLanguage>();

            // The greedy pattern splits "de;q=0.8" into "de" and 0.8; an unparsable factor becomes
            // 0.5 and an entry without ";q=" gets 1.0.
            var regEx = new Regex("(.*);q=(.*)");

            foreach (var t in browserLanguages)
            {
                string languageCode;
                double relativeQualityFactor;

                if (regEx.IsMatch(t))
                {
                    var match = regEx.Match(t);
                    languageCode = match.Groups[1].Value;
                    if (!double.TryParse(match.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out relativeQualityFactor))
                        relativeQualityFactor = 0.5;
                }
                else
                {
                    languageCode = t;
                    relativeQualityFactor = 1.0;
                }

                acceptedLanguages.AddLast(new PreferredLanguage { LanguageCode = languageCode, RelativeQualityFactor = relativeQualityFactor });
            }

            // LINQ ordering is stable, so entries with equal factors keep their order from the
            // header.
            return sortDirection == SortDirection.Descending
                ? acceptedLanguages.OrderByDescending(pl => pl.RelativeQualityFactor)
                : (IEnumerable<PreferredLanguage>)acceptedLanguages.OrderBy(pl => pl.RelativeQualityFactor);
        }

        // Caches the parsed language objects by name
        public static Language ParseLanguage(string name)
        {
            if (name == null)
                return null;
            // A name is parsed only the first time it is requested, and later calls return the
            // cached object.
            return Languages.GetOrAdd(name, Language.Parse);
        }

        public class PreferredLanguage
        {
            public string LanguageCode { get; set; }
            public double RelativeQualityFactor { get; set; }

            public override string ToString()
            {
                // The factor is shown with one decimal, e.g. "de, 0.8".
                return $"{LanguageCode}, {RelativeQualityFactor:0.0}";
            }
        }
    }
}
