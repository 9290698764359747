/*
 * Parses the arguments of the get-insertoptions tool into a store, a parent item given as GUID or
 * path, an optional language and a version. The shared AgentToolArguments helpers handle object
 * parsing, unknown-property detection and store extraction, and TryParse then adds its own
 * language and version rules.
 */
using System;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Parses the arguments of the insert options tool.
    /// </summary>
    public static class GetInsertOptionsArgumentsContract
    {
        public const string ToolName = "get-insertoptions";

        /// <summary>
        /// Any property outside these four names is reported by UnknownArgument.
        /// </summary>
        private static readonly string[] Allowed = new[] { "store", "itemId", "language", "version" };

        public sealed class Arguments
        {
            public string Store { get; set; }
            public string ItemId { get; set; }
            public string Language { get; set; }
            public int Version { get; set; }
        }

        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            // Unparseable text or a non-object value gives null and the usage error.
            var obj = AgentToolArguments.ParseObject(json);
            if (obj == null)
            {
                error = ToolName + " takes one argument object with store and itemId";
                return false;
            }
            error = AgentToolArguments.UnknownArgument(obj, Allowed, null);
            if (error != null) return false;

            var store = AgentToolArguments.ExactStoreOf(obj, "store");
            if (store == null)
            {
                error = AgentToolArguments.StoreRequired("store");
                return false;
            }
            // The item id is only trimmed and checked for being non-empty; it is not checked as a
            // GUID here, since a path is also accepted.
            var itemId = PageMutationArgumentsContract.ExactString(obj, "itemId")?.Trim();
            if (string.IsNullOrEmpty(itemId))
            {
                error = "itemId is required: the GUID or item path of the parent";
                return false;
            }

            string language = null;
            var languageToken = obj["language"];
            // A missing or null language means the store's default. A non-string value or "*" is
            // rejected, and whitespace-only trims to empty and also falls back to the default; "
            // en " becomes "en".
            if (languageToken != null && languageToken.Type != JTokenType.Null)
            {
                language = languageToken.Type == JTokenType.String
                    ? ((string)languageToken).Trim()
                    : null;
                if (language == null || language == "*")
                {
                    error = "language must be one exact locale, or left out for the store's default";
                    return false;
                }
                if (language.Length == 0) language = null;
            }

            int version = 0;
            var versionToken = obj["version"];
            if (versionToken != null && versionToken.Type != JTokenType.Null)
            {
                // Only a JSON integer up to int.MaxValue is accepted, and negative values fold to
                // 0; -3 gives 0 and 7 stays 7.
                if (versionToken.Type != JTokenType.Integer || !long.TryParse(versionToken.ToString(), out long parsedVersion) || parsedVersion > int.MaxValue)
                {
                    error = "version must be an integer (0 for the latest)";
                    return false;
                }
                version = parsedVersion > 0 ? (int)parsedVersion : 0;
            }

            // error is already null here, because UnknownArgument returned null to reach this
            // point.
            parsed = new Arguments { Store = store, ItemId = itemId, Language = language, Version = version };
            return true;
        }
    }
}
