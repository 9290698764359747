using System;
using System.Linq;

namespace Ixrovik.SpellCheck
{
	/// <summary>
	/// Resolves a request language string (a bare language tag like "en", or a full
	/// culture name like "en-US", possibly with "_" or mixed case) to a registered
	/// dictionary descriptor.
	/// </summary>
	public static class SpellCheckLanguageResolver
	{
		/// <summary>
		/// Returns the matching descriptor, or null when the language is empty or no
		/// dictionary matches.
		///
		/// Resolution order:
		///   1. When the last subtag is a two-letter region, the dictionary whose id is
		///      exactly language_REGION.
		///   2. Otherwise the manifest's default dictionary for the language.
		/// </summary>
		public static SpellCheckDictionaryDescriptor Resolve(string language)
		{
			if (string.IsNullOrWhiteSpace(language))
			{
				return null;
			}

			// "_" is folded into "-" so "en_us" and "en-US" split the same way; empty pieces from
			// "--" are dropped.
			var parts = language.Trim().Replace('_', '-')
				.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
			{
				return null;
			}

			var primaryLanguage = parts[0].ToLowerInvariant();
			string region = null;
			if (parts.Length > 1)
			{
				// Only the last subtag is tried as a region, so "sr-Latn-RS" gives region "RS"
				// with language "sr".
				var candidate = parts[parts.Length - 1];
				// A three-letter or numeric last subtag is not a region and falls through to the
				// language default.
				if (candidate.Length == 2 && candidate.All(char.IsLetter))
				{
					region = candidate.ToUpperInvariant();
				}
			}

			// 1. Exact language+region tag, e.g. "en_US".
			if (region != null)
			{
				// Ids are built as lowercase language plus uppercase region, e.g. "EN-us" looks up
				// "en_US".
				var exact = SpellCheckDictionaryManifest.Find($"{primaryLanguage}_{region}");
				if (exact != null)
				{
					return exact;
				}
			}

			// 2. Default dictionary for the language.
			return SpellCheckDictionaryManifest.FindDefaultForLanguage(primaryLanguage);
		}

		/// <summary>Convenience wrapper returning just the dictionary id, or null when resolution fails.</summary>
		public static string ResolveDictionaryId(string language)
		{
			return Resolve(language)?.Id;
		}
	}
}
