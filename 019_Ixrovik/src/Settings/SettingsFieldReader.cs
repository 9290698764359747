using System;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings
{
	/// <summary>
	/// Utility class for reading settings item fields.
	/// Provides typed field access with validation and null-safety.
	/// </summary>
	public static class SettingsFieldReader
	{
		/// <summary>
		/// Parsed once and shared; used only when a non-shared field is empty in a non-English
		/// language.
		/// </summary>
		private static readonly Language FallbackLanguage = Language.Parse("en");

		/// <summary>
		/// Get a field value from the item.
		/// For non-shared fields in a language other than English, an empty value falls back to the English version of the item.
		/// </summary>
		public static string GetFieldValue(Item item, string fieldName, Language currentLanguage = null)
		{
			if (item == null || string.IsNullOrEmpty(fieldName))
				return null;

			// Verify the field exists on this item
			var field = item.Fields[fieldName];
			if (field == null)
				return null;

			var fieldIsShared = field.Shared;
			
			// If this is a shared field, just return it directly
			if (fieldIsShared)
			{
				return item[fieldName];
			}

			// For non-shared fields: if the requested language is English, return the value
			var targetLanguage = currentLanguage ?? item.Language;
			// A null language means the item's own language. English never falls back, even when
			// the value is empty.
			if (targetLanguage.Name.Equals("en", StringComparison.OrdinalIgnoreCase))
			{
				return item[fieldName];
			}

			// Other languages: use the item's own value when present
			var itemValue = item[fieldName];
			if (!string.IsNullOrEmpty(itemValue))
			{
				return itemValue;
			}

			// If still nothing, try fallback language
			try
			{
				// Re-reads the same item in English. The result is null, not empty, when English
				// is also empty or the lookup throws.
				var fallbackItem = item.Database.GetItem(item.ID, FallbackLanguage);
				if (fallbackItem != null)
				{
					var fallbackValue = fallbackItem[fieldName];
					if (!string.IsNullOrEmpty(fallbackValue))
					{
						return fallbackValue;
					}
				}
			}
			catch
			{
				// Fallback failed, return null
			}

			return null;
		}

		/// <summary>
		/// Get a field value by field ID, with the same language fallback as the field name overload.
		/// </summary>
		public static string GetFieldValue(Item item, ID fieldId, Language currentLanguage = null)
		{
			if (item == null || fieldId == null)
				return null;

			// Verify the field exists on this item
			var field = item.Fields[fieldId];
			if (field == null)
				return null;

			var fieldIsShared = field.Shared;
			
			// If this is a shared field, just return it directly
			if (fieldIsShared)
			{
				return item[fieldId];
			}

			// For non-shared fields: if the requested language is English, return the value
			var targetLanguage = currentLanguage ?? item.Language;
			if (targetLanguage.Name.Equals("en", StringComparison.OrdinalIgnoreCase))
			{
				return item[fieldId];
			}

			// Other languages: use the item's own value when present
			var itemValue = item[fieldId];
			if (!string.IsNullOrEmpty(itemValue))
			{
				return itemValue;
			}

			// If still nothing, try fallback language
			try
			{
				var fallbackItem = item.Database.GetItem(item.ID, FallbackLanguage);
				if (fallbackItem != null)
				{
					var fallbackValue = fallbackItem[fieldId];
					if (!string.IsNullOrEmpty(fallbackValue))
					{
						return fallbackValue;
					}
				}
			}
			catch
			{
				// Fallback failed, return null
			}

			return null;
		}

		/// <summary>
		/// Get field value with context item - used when reading from non-settings items.
		/// </summary>
		public static string GetFieldValue(Item item, string fieldName, Item contextItem)
		{
			var language = contextItem?.Language;
			return GetFieldValue(item, fieldName, language);
		}
	}
}
