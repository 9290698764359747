/*
 * Wraps the main settings item and turns its raw field strings into typed values with fallbacks,
 * reading each field through the base class in the configured language. Child folders such as
 * Search, Content Schemas and Comment Tags are found by name under the settings item, and their
 * children feed the list getters. Missing or unparsable values become defaults, and missing
 * folders become empty collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Settings
{
	public class IxrovikMainSettingsConfiguration : SettingsConfiguration
	{
		public IxrovikMainSettingsConfiguration(Item ixrovikSettingsItem, Language currentLanguage, ITraceLog traceLog)
			: base(ixrovikSettingsItem, currentLanguage, traceLog)
		{
		}

		public Item GetDefaultChatModelItem() => GetItemReference("Default Chat Model");

		public Item GetDefaultImageModelItem() => GetItemReference("Default Image Generation Model");

		public string GetCurrency() {
			var raw = GetFieldValue("Currency");
			return !string.IsNullOrEmpty(raw) ? raw : "USD";
		}

		public int GetMaxImportExportSizeKB() {
			var raw = GetFieldValue("Max Import Export Size KB");
			// An empty field and a non-numeric one both end at 100 KB, the second through
			// GetIntValue's own default.
			if (string.IsNullOrEmpty(raw))
				return 100;
			return GetIntValue("Max Import Export Size KB", 100);
		}

		public bool IsolateSessions() => GetBoolValue("Isolate Sessions", false);

		public bool ShowMinimap() => GetBoolValue("Show Minimap", true);

		public bool IsAgentTaskboardLoggingEnabled() => GetBoolValue("Enable Agent and Taskboard Logging", true);

		public int GetAgentTaskboardLogRetentionDays() {
			var days = GetIntValue("Agent and Taskboard Log Retention Days", 30);
			// Zero is kept and only negative numbers reset to 30, so "-5" gives 30 and "0" gives
			// 0.
			return days < 0 ? 30 : days;
		}

		public Dictionary<string, string> GetProxyRoutes() {
			var raw = GetFieldValue("Proxy Routes");
			if (string.IsNullOrEmpty(raw))
				return new Dictionary<string, string>();

			var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Parses a query-string-like list: "API=%2Fv1&=x&flag&api=%2Fv2" yields one entry,
			// "API" mapped to "/v2", because pairs with no key or no '=' are skipped and keys
			// match case-insensitively with the last value winning. Each pair is split at its
			// first '=' only, so a value may itself contain '='.
			var pairs = raw.Split('&');
			foreach (var pair in pairs) {
				if (string.IsNullOrWhiteSpace(pair)) {
					continue;
				}

				var idx = pair.IndexOf('=');
				if (idx > 0) {
					var key = pair.Substring(0, idx);
					var value = pair.Substring(idx + 1);
					try {
						key = HttpUtility.UrlDecode(key);
						value = HttpUtility.UrlDecode(value);
					} catch {
						// Keep raw value when URL decoding fails.
					}

					if (!string.IsNullOrEmpty(key))
						dict[key] = value;
				}
			}

			return dict;
		}

		public Item GetChildItem(string childName) => SettingsItem?.Children[childName];

		public Item GetSearchSettingsItem() => GetChildItem("Search");

		public Item GetAiToolsFolder() => GetChildItem("Ai Tools");

		public string GetDefaultComponentsFolderName() {
			var raw = GetFieldValue("Default Components Folder Name");
			return !string.IsNullOrWhiteSpace(raw) ? raw : "Components";
		}

		public List<Item> GetContentSchemas() {
			var contentSchemasFolder = GetChildItem("Content Schemas");
			if (contentSchemasFolder == null)
				return new List<Item>();
			return contentSchemasFolder.Children.ToList();
		}

		public List<string> GetIgnoredPlaceholders() {
			var schemas = GetContentSchemas();
			var all = new List<string>();
			foreach (var schema in schemas) {
				var raw = SettingsFieldReader.GetFieldValue(schema, "Ignored Placeholders", CurrentLanguage);
				if (string.IsNullOrEmpty(raw))
					continue;
				// Each schema's value goes through the same language fallback as this class's own
				// fields. Tokens split on line breaks and commas, and the case-insensitive dedupe
				// keeps first-seen order: "main, Header\nMAIN" gives main and Header.
				var tokens = raw
					.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(x => x.Trim())
					.Where(x => !string.IsNullOrEmpty(x))
					.ToList();
				all.AddRange(tokens);
			}

			var distinct = all
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			return distinct;
		}

		public IEnumerable<Item> GetCommentsTags() {
			var commentTagsFolder = GetChildItem("Comment Tags");
			if (commentTagsFolder == null)
				return new List<Item>();
			return commentTagsFolder.Children;
		}

		public Item GetWorkspacesFolder() => GetChildItem("Workspaces");
	}
}
