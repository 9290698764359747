namespace Ixrovik.Content
{
	using Ixrovik.Content.Contracts;
	using Ixrovik.Content.Editor;
	using Ixrovik.Globalization;
	using Ixrovik.Operations;

	/// <summary>
	/// One locale entry of the editor language menu.
	/// </summary>
	internal sealed class HeaderLanguageRow
	{
		internal HeaderLanguageRow(string code, string countryCode, string name,
			string icon, int versions, bool? canWrite = null)
		{
			Code = code;
			CountryCode = countryCode;
			Name = name;
			Icon = icon;
			Versions = versions;
			CanWrite = canWrite;
		}

		/// <summary>The locale code, exactly as stored (e.g. "da-DK").</summary>
		internal string Code { get; }

		/// <summary>Lower-case country code for the flag icon.</summary>
		internal string CountryCode { get; }

		/// <summary>Localized display name.</summary>
		internal string Name { get; }

		/// <summary>The locale icon, or an empty string.</summary>
		internal string Icon { get; }

		/// <summary>Number of versions stored for (item, locale).</summary>
		internal int Versions { get; }

		/// <summary>
		/// The per-locale write verdict: <c>true</c> may write in this
		/// locale, <c>false</c> may not, <c>null</c> indeterminate.
		/// </summary>
		internal bool? CanWrite { get; }
	}

	/// <summary>
	/// The editor language-menu projection. The store's own locale
	/// declarations are the authority: the menu lists every locale the
	/// store declares, with the item's version count per locale. An empty
	/// list names its cause where the store declares no locales.
	/// </summary>
	internal sealed class HeaderLanguageMenu
	{
		internal HeaderLanguageMenu(System.Collections.Generic.IReadOnlyList<HeaderLanguageRow> rows, string? unavailableReason)
		{
			Rows = rows;
			UnavailableReason = unavailableReason;
		}

		/// <summary>The menu's language entries, in displayed order.</summary>
		internal System.Collections.Generic.IReadOnlyList<HeaderLanguageRow> Rows { get; }

		/// <summary>The named empty-list cause, or null.</summary>
		internal string? UnavailableReason { get; }

		/// <summary>Builds the language menu of an item from its store's declared locales.</summary>
		internal static HeaderLanguageMenu For(ContentItemDescriptor item)
		{
			if (item == null)
			{
				throw new ArgumentNullException(nameof(item));
			}

			// A null locale list gives an empty menu with a reason; an empty but non-null list
			// gives an empty menu with no reason.
			var locales = ContractItemReads.StoreLocalesOf(item.StoreId);
			if (locales == null)
			{
				return new HeaderLanguageMenu(Array.Empty<HeaderLanguageRow>(),
					"The content store " + (item.StoreId ?? "(none)") + " declares no locales through its content backend, so the language menu has nothing to list.");
			}

			var rows = new System.Collections.Generic.List<HeaderLanguageRow>(locales.Count);
			foreach (var locale in locales)
			{
				// Entries with no code are skipped, so the menu can hold fewer rows than the store
				// declares.
				if (locale == null || string.IsNullOrWhiteSpace(locale.Code))
				{
					continue;
				}

				var versions = ContractItemReads.VersionNumbersOf(item.StoreId, item.Id, locale.Code);
				rows.Add(new HeaderLanguageRow(
					locale.Code,
					(LanguageNames.GetCountryCode(locale.Code) ?? LanguageNames.GetLanguageCode(locale.Code)).ToLowerInvariant(),
					string.IsNullOrWhiteSpace(locale.DisplayName) ? locale.Code : locale.DisplayName,
					locale.Icon ?? string.Empty,
					versions != null ? versions.Count : 0,
					ContractItemReads.MayWriteLocale(item.StoreId, locale.Code)));
			}

			return new HeaderLanguageMenu(rows, null);
		}
	}

	public static class StorePlaces
	{
		/// <summary>A store model's absolute address for a place, through its installed (or default) classifier; null when the store, its classifier, or the place carries no answer.</summary>
		public static string? Of(Ixrovik.Content.Contracts.IContentExtensions? extensions, string? storeId, StorePlace place)
		{
			if (extensions == null || string.IsNullOrWhiteSpace(storeId))
			{
				return null;
			}

			// A store that throws is treated as having no answer, but out-of-memory is still
			// allowed to propagate.
			try { var answer = extensions.Of<IStorePlacesExtension>(storeId!)?.PlaceOf(place); return string.IsNullOrWhiteSpace(answer) ? null : answer; }
			catch (Exception failure) when (failure is not OutOfMemoryException) { return null; }
		}

		public static string? Of(string? storeId, StorePlace place) => Of(PersonReadRoute.Extensions, storeId, place);

		/// <summary>
		/// Matches the root itself or anything below it, ignoring trailing slashes and case. For
		/// example, with root "/a/b", both "/a/b/" and "/a/b/c" match while "/a/bc" does not.
		/// </summary>
		public static bool IsAtOrBelow(string? path, string? root)
		{
			if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
			{
				return false;
			}

			var at = root!.TrimEnd('/');
			return string.Equals(path!.TrimEnd('/'), at, StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith(at + "/", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Strict descendant only: "/a/b/c" is below "/a/b", but "/a/b" itself is not.
		/// </summary>
		public static bool IsBelow(string? path, string? root)
		{
			if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
			{
				return false;
			}

			return path!.StartsWith(root!.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Editor presentation of language names. Every presenter resolves its
	/// conventions through the native language format; portable defaults
	/// apply where none is installed.
	/// </summary>
	internal static class LanguageNameFormat
	{
		/// <summary>Normalises a language name exactly as the installed native language format does.</summary>
		public static string Normalize(string? languageName)
		{
			if (!NameFormats.Native(out var native))
			{
				return string.IsNullOrEmpty(languageName) ? string.Empty : languageName!;
			}

			return native!.NormalizeLanguage(languageName);
		}

		/// <summary>Normalises a language name without raising; false where rejected, naming the installed format's own convention.</summary>
		public static bool TryNormalize(string? languageName, out string? normalized)
		{
			if (!NameFormats.Native(out var native))
			{
				// Without a native format, nothing is ever rejected.
				normalized = Normalize(languageName);
				return true;
			}

			return native!.TryNormalizeLanguage(languageName, out normalized);
		}
	}

	/// <summary>
	/// Culture resolution through the installed native language format;
	/// hosts without one use the portable invariant-fallback default.
	/// </summary>
	internal static class LanguageCultureFormat
	{
		/// <summary>Resolves a culture for a language name; always true in default mode, where an unresolvable name falls back to the invariant culture.</summary>
		public static bool TryGetCulture(string? languageName, out System.Globalization.CultureInfo culture)
		{
			if (!NameFormats.Native(out var native))
			{
				try
				{
					// In default mode a null name is looked up as the empty string.
					culture = System.Globalization.CultureInfo.GetCultureInfo(languageName ?? string.Empty);
				}
				catch (System.Globalization.CultureNotFoundException)
				{
					culture = System.Globalization.CultureInfo.InvariantCulture;
				}

				return true;
			}

			return native!.TryGetCulture(languageName, out culture);
		}
	}

	/// <summary>
	/// Version number semantics presented by the editor and addressing
	/// paths. Hosts that recognise no version number convention accept
	/// non-negative versions as sent.
	/// </summary>
	internal static class VersionNumberFormat
	{
		/// <summary>Validates a version number; <see cref="ContentConstants.LatestVersion"/> is the latest.</summary>
		public static int Parse(int version)
		{
			if (!NameFormats.Native(out var native))
			{
				if (version < 0)
				{
					throw new ArgumentOutOfRangeException(nameof(version), version, "Version number cannot be negative.");
				}

				return version;
			}

			return native!.ParseVersion(version);
		}

		/// <summary>Parses a version number; an empty string means <see cref="ContentConstants.LatestVersion"/>; a non-number raises in both modes.</summary>
		public static int Parse(string? version)
		{
			if (!NameFormats.Native(out var native))
			{
				// In default mode an empty string gives 0, the latest version. A non-number throws
				// FormatException from int.Parse, and a negative number throws from the integer
				// overload.
				return string.IsNullOrEmpty(version) ? 0 : Parse(int.Parse(version!));
			}

			return native!.ParseVersion(version);
		}
	}
}
