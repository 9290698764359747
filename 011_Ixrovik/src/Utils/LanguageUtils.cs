/*
 * Splits culture tags such as "sr-Latn-RS" into language and country codes. It also cuts
 * CultureInfo display names into a language part and a bracketed country part, and reads the
 * current request's Accept-Language entries into PreferredLanguage items ranked by quality factor.
 * The four name getters resolve a culture through LanguageCultureFormat.TryGetCulture and hand its
 * display name to LanguagePart or CountryPart. Only GetUserPreferredLanguages depends on
 * HttpContext.Current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;

using Ixrovik.Content;


namespace Ixrovik.Utils;


public static class LanguageUtils
{
	public static String GetLanguageCode(String language)
	{
		Int32 i = language.IndexOf('-');
		// A missing dash or a dash at index 0 returns the whole tag, so "en-US" gives "en" and
		// "en" stays "en".
		return i <= 0 ? language : language.Substring(0, i);
	}

	public static String GetCountryCode(String language)
	{
		// A Cyrl or Latn script subtag makes the last dash the split point, so "sr-Latn-RS" gives
		// "RS" while "en-US" gives "US"; no dash or a trailing dash gives null.
		Int32 i = language.IndexOf("Cyrl", StringComparison.InvariantCultureIgnoreCase) > 0 ||
		          language.IndexOf("Latn", StringComparison.InvariantCultureIgnoreCase) > 0
			          ? language.LastIndexOf('-')
			          : language.IndexOf('-');
		return i > 0 && i < language.Length - 1 ? language.Substring(i + 1) : null;
	}

	/// <summary>
	/// Each getter returns an empty string when TryGetCulture fails.
	/// </summary>
	public static String GetLanguageEnglishName(String lang) =>
		LanguageCultureFormat.TryGetCulture(lang, out CultureInfo ci) ? LanguagePart(ci.EnglishName) : String.Empty;

	public static String GetLanguageNativeName(String lang) =>
		LanguageCultureFormat.TryGetCulture(lang, out CultureInfo ci) ? LanguagePart(ci.NativeName) : String.Empty;

	public static String GetCountryEnglishName(String lang) =>
		LanguageCultureFormat.TryGetCulture(lang, out CultureInfo ci) ? CountryPart(ci.EnglishName) : String.Empty;

	public static String GetCountryNativeName(String lang) =>
		LanguageCultureFormat.TryGetCulture(lang, out CultureInfo ci) ? CountryPart(ci.NativeName) : String.Empty;

	/// <summary>
	/// Keeps everything before the first bracket, including the space before it: "English (United
	/// States)" gives "English ".
	/// </summary>
	public static String LanguagePart(String name) => !name.Contains("(") ? name : name.Substring(0, name.IndexOf("(", StringComparison.Ordinal));

	public static String CountryPart(String name)
	{
		Int32 i = name.LastIndexOf('(');
		// Drops the final character as the closing bracket, so "English (United States)" gives
		// "United States".
		return i <= 0 ? name : name.Substring(i + 1, name.Length - i - 2);
	}

	public static IEnumerable<PreferredLanguage> GetUserPreferredLanguages(SortDirection sortDirection = SortDirection.Descending)
	{
		if (HttpContext.Current == null)
		{
			return Enumerable.Empty<PreferredLanguage>();
		}

		String[] userLangs = HttpContext.Current.Request.UserLanguages;
		if (userLangs == null)
		{
			return Enumerable.Empty<PreferredLanguage>();
		}

		LinkedList<PreferredLanguage> prefLangs = new LinkedList<PreferredLanguage>();

		Regex regex = new Regex("(.*);q=(.*)");
		foreach (String userLang in userLangs)
		{
			String langCode;
			Double qualityFactor;
			if (regex.IsMatch(userLang))
			{
				Match m = regex.Match(userLang);
				langCode = m.Groups[1].Value;
				// An entry like "de;q=0.8" yields "de" and 0.8, an unparsable factor falls back to
				// 0.5, and an entry with no factor counts as 1.0.
				if (!Double.TryParse(m.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out qualityFactor))
				{
					qualityFactor = 0.5;
				}
			}

			else
			{
				langCode = userLang;
				qualityFactor = 1.0;
			}

			prefLangs.AddLast(new PreferredLanguage { LanguageCode = langCode, RelativeQualityFactor = qualityFactor });
		}

		// The ordering is deferred, and ties keep the header's order because OrderBy and
		// OrderByDescending are stable.
		return sortDirection != SortDirection.Descending
			       ? prefLangs.OrderBy(pl => pl.RelativeQualityFactor)
			       : prefLangs.OrderByDescending(pl => pl.RelativeQualityFactor);
	}


	public class PreferredLanguage
	{
		public String LanguageCode { get; set; }
		public Double RelativeQualityFactor { get; set; }

		public override String ToString() => $"{LanguageCode}, {RelativeQualityFactor:0.0}";
	}
}
