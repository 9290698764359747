/*
 * Strict parser for add-version tool arguments. TryParse accepts only a JSON object with
 * coordinateVersion 1 and exactly typed store, language, itemId and version fields. It reports the
 * first rule that fails through the error out value. On success, Arguments.ToCoordinate turns the
 * result into a ContentEditCoordinate.
 */
using System;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;

namespace Ixrovik.Ai.Functions
{
    public static class AddVersionArgumentsContract
    {
        public const string ToolName = "add-version";
        public const int CurrentCoordinateVersion = 1;

        /// <summary>
        /// Returns false with parsed null and a single error message. Checks run in the order
        /// coordinateVersion, store, language, itemId, version, so only the first problem is
        /// reported.
        /// </summary>
        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            error = null;

            JObject value;
            try
            {
                // Duplicate keys fail the parse. Any parse exception, from malformed text, a
                // non-object such as an array, or null input, gives the same error.
                value = JObject.Parse(json, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
            }
            catch
            {
                error = "Add version requires one exact source-coordinate object";
                return false;
            }

            var coordinateVersionToken = value["coordinateVersion"];
            // Must be a JSON integer token equal to 1, not "1" or 1.0. long.TryParse also rejects
            // integers too large for long.
            if (coordinateVersionToken == null || coordinateVersionToken.Type != JTokenType.Integer || !long.TryParse(value["coordinateVersion"].ToString(), out var contractVersion) || contractVersion != CurrentCoordinateVersion)
            {
                error = "coordinateVersion 1 is required; legacy add-version arguments are inactive";
                return false;
            }

            var store = ExactString(value, "store");
            // Must be a JSON string of 1 to 450 characters, with no surrounding whitespace and no
            // NUL. " main" fails because it differs from its trimmed form.
            if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() || store.IndexOf('\0') >= 0)
            {
                error = "An exact content store identity is required";
                return false;
            }

            var language = ExactString(value, "language");
            // Same rules with a 50-character limit, and "*" is refused, so a single language must
            // be named.
            if (string.IsNullOrWhiteSpace(language) || language.Length > 50 || language == "*" || language != language.Trim() || language.IndexOf('\0') >= 0)
            {
                error = "An exact item language is required";
                return false;
            }

            var itemIdText = ExactString(value, "itemId");
            // The GUID text must have no surrounding whitespace and must not be the all-zero GUID.
            if (string.IsNullOrWhiteSpace(itemIdText) || itemIdText != itemIdText.Trim() || !Guid.TryParse(itemIdText, out var itemId) || itemId == Guid.Empty)
            {
                error = "A non-empty item GUID is required";
                return false;
            }

            var versionToken = value["version"];
            // The range check runs before the int cast: 0 to int.MaxValue passes, while -1 or
            // 2147483648 fails.
            if (versionToken == null || versionToken.Type != JTokenType.Integer || !long.TryParse(value["version"].ToString(), out var version) || version < 0 || version > int.MaxValue)
            {
                error = "Version must be a nonnegative integer (0 means latest in the declared store and language)";
                return false;
            }

            parsed = new Arguments
            {
                CoordinateVersion = CurrentCoordinateVersion,
                Store = store,
                ItemId = itemId,
                Language = language,
                Version = (int)version
            };
            return true;
        }

        /// <summary>
        /// Returns null for absent or non-string tokens, so a number in a string field fails the
        /// blank checks above.
        /// </summary>
        private static string ExactString(JObject value, string name)
        {
            return value[name]?.Type == JTokenType.String ? (string)value[name] : null;
        }

        public sealed class Arguments
        {
            public int CoordinateVersion { get; set; }

            public string Store { get; set; }

            public Guid ItemId { get; set; }

            public string Language { get; set; }

            public int Version { get; set; }

            /// <summary>
            /// Packs the store and item id into a ContentItemAddress, and combines it with the
            /// language and version into the edit coordinate.
            /// </summary>
            public ContentEditCoordinate ToCoordinate()
            {
                return new ContentEditCoordinate(
                    new ContentItemAddress(Store, ItemId),
                    Language,
                    Version);
            }
        }
    }
}
