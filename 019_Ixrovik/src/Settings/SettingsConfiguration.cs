/*
 * Base for the typed settings wrappers: it holds one settings item, the language to read it in and
 * an optional log, and sends every read through SettingsFieldReader so derived classes share its
 * null handling and English fallback. The reference and integer helpers build on that string read
 * and turn empty or unparsable values into null or a default.
 */
using System;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings
{
	/// <summary>
	/// Base class for all settings configurations.
	/// Provides access to the settings item and helper methods for reading fields.
	/// </summary>
	public abstract class SettingsConfiguration
	{
		protected readonly Item SettingsItem;
		protected readonly Language CurrentLanguage;
		protected readonly ITraceLog TraceLog;

		protected SettingsConfiguration(Item settingsItem, Language currentLanguage, ITraceLog traceLog)
		{
			SettingsItem = settingsItem;
			CurrentLanguage = currentLanguage;
			TraceLog = traceLog;
		}

		protected string GetFieldValue(string fieldName) => 
			SettingsFieldReader.GetFieldValue(SettingsItem, fieldName, CurrentLanguage);

		protected string GetFieldValue(ID fieldId) => 
			SettingsFieldReader.GetFieldValue(SettingsItem, fieldId, CurrentLanguage);

		protected Item GetItemReference(string fieldName)
		{
			var referenceId = GetFieldValue(fieldName);
			if (string.IsNullOrEmpty(referenceId))
				return null;

			try
			{
				// The stored text goes to GetItem as is, so it may be an ID or a path; a lookup
				// that throws is logged, when a log exists, and read as no reference.
				return SettingsItem.Database.GetItem(referenceId);
			}
			catch (Exception ex)
			{
				TraceLog?.Warn($"Settings item \"{SettingsItem.Name}\" field \"{fieldName}\" does not contain a valid item reference: {ex.Message}");
				return null;
			}
		}

		protected Item GetItemReference(ID fieldId)
		{
			var referenceId = GetFieldValue(fieldId);
			if (string.IsNullOrEmpty(referenceId))
				return null;

			try
			{
				return SettingsItem.Database.GetItem(referenceId);
			}
			catch (Exception ex)
			{
				TraceLog?.Warn($"Settings item \"{SettingsItem.Name}\" field ID \"{fieldId}\" does not contain a valid item reference: {ex.Message}");
				return null;
			}
		}

		protected int GetIntValue(string fieldName, int defaultValue = 0)
		{
			var raw = GetFieldValue(fieldName);
			// TryParse rejects decimals and values beyond int range, so "12.5" or "3000000000"
			// give defaultValue.
			return int.TryParse(raw, out var value) ? value : defaultValue;
		}

		protected bool GetBoolValue(string fieldName, bool defaultValue = false)
		{
			var raw = GetFieldValue(fieldName);
			return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
		}
	}
}
