/*
 * Parses the JSON arguments of the delete and rename tools strictly and turns them into a
 * ContentEditCoordinate. Values are never coerced: numbers must be JSON integers, text must be
 * JSON strings, and nothing is trimmed. On success, parsed is filled and error is null. On any
 * failure, parsed stays null and error names the first rule broken. Delete and rename share one
 * parser and differ only in whether newName is required.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;
using System;

namespace Ixrovik.Ai.Functions
{
	/// <summary>
	/// Exact activation contract for content-item-mutation and rename model tools.
	/// </summary>
	public static class SingleItemMutationArgumentsContract
	{
		public const string DeleteToolName = "delete-item";
		public const string RenameToolName = "rename-item";
		public const int CurrentCoordinateVersion = 1;

		public sealed class Arguments
		{
			public int CoordinateVersion { get; set; }
			public string Store { get; set; }
			public Guid ItemId { get; set; }
			public string Language { get; set; }
			public int Version { get; set; }
			public string NewName { get; set; }

			/// <summary>
			/// Combines store and item id into the address, then adds language and version.
			/// </summary>
			public ContentEditCoordinate ToCoordinate()
			{
				return new ContentEditCoordinate(
					new ContentItemAddress(Store, ItemId),
					Language,
					Version);
			}
		}

		public static bool TryParseDelete(string json, out Arguments parsed, out string error)
		{
			return TryParse(json, false, out parsed, out error);
		}

		public static bool TryParseRename(string json, out Arguments parsed, out string error)
		{
			return TryParse(json, true, out parsed, out error);
		}

		private static bool TryParse(string json, bool requireNewName, out Arguments parsed, out string error)
		{
			parsed = null;
			error = null;
			JObject root;
			try
			{
				// Duplicate keys throw instead of last-wins, so {"store":"a","store":"b"} is
				// rejected. Non-object JSON such as an array also throws and is caught.
				root = JObject.Parse(json, new JsonLoadSettings
				{
					DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
				});
			}
			catch
			{
				error = "One exact single-item mutation argument object is required";
				return false;
			}
			long providedVersion;
			// The type test rejects "1" given as a string and 1.0 given as a float. The value must
			// then equal 1 exactly.
			if (!(root["coordinateVersion"] is { Type: JTokenType.Integer })
				|| !long.TryParse(root["coordinateVersion"].ToString(), out providedVersion)
				|| providedVersion != CurrentCoordinateVersion)
			{
				error = "coordinateVersion 1 is required; legacy single-item mutation arguments are inactive";
				return false;
			}
			string store = ExactString(root, "store");
			// Leading or trailing whitespace is rejected rather than trimmed, as are strings over
			// 450 characters and any NUL character.
			if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0)
			{
				error = "An exact content store identity is required";
				return false;
			}
			string language = ExactString(root, "language");
			// The wildcard "*" is refused so that one exact language is named. The length cap is
			// 50.
			if (string.IsNullOrWhiteSpace(language) || language.Length > 50 || language == "*" || language != language.Trim() || language.IndexOf('\0') >= 0)
			{
				error = "An exact item language is required";
				return false;
			}
			string itemText = ExactString(root, "itemId");
			// Guid.Empty is rejected even though it parses as a valid GUID.
			if (string.IsNullOrWhiteSpace(itemText) || itemText != itemText.Trim() || !Guid.TryParse(itemText, out Guid itemId) || itemId == Guid.Empty)
			{
				error = "A non-empty item GUID is required";
				return false;
			}
			long version;
			// Limiting the range to 0..int.MaxValue keeps the later (int) cast from overflowing. A
			// value of 2147483648 is rejected, and integers too large for long fail long.TryParse.
			if (!(root["version"] is { Type: JTokenType.Integer }) || !long.TryParse(root["version"].ToString(), out version) || version < 0 || version > int.MaxValue)
			{
				error = "Version must be a nonnegative integer";
				return false;
			}
			string newName = null;
			if (requireNewName)
			{
				newName = ExactString(root, "newName");
				if (string.IsNullOrWhiteSpace(newName) || newName != newName.Trim() || newName.IndexOf('\0') >= 0)
				{
					error = "An exact non-empty newName is required";
					return false;
				}
			}
			parsed = new Arguments
			{
				CoordinateVersion = CurrentCoordinateVersion,
				Store = store,
				ItemId = itemId,
				Language = language,
				Version = (int)version,
				NewName = newName,
			};
			return true;
		}

		/// <summary>
		/// Returns null both for a missing key and for a non-string token, so 5 gives null, not
		/// "5".
		/// </summary>
		private static string ExactString(JObject value, string name)
		{
			return value[name] is { Type: JTokenType.String } ? (string)value[name] : null;
		}
	}
}
