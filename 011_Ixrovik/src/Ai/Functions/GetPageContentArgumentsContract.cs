/*
 * Parses get-page-content arguments into one exact page coordinate: store, page GUID, language and
 * version, with an optional component id and layout layer. TryParse runs each check in turn
 * through three small helpers. It returns false with a message at the first failure and fills
 * Arguments only when every check passes.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    /// <summary>Exactly versioned page-read contract. Legacy lookup arguments are inactive.</summary>
    public static class GetPageContentArgumentsContract
    {
        public const string ToolName = "get-page-content";
        public const int CurrentCoordinateVersion = 1;

        public sealed class Arguments
        {
            public int CoordinateVersion { get; set; }
            public string Store { get; set; }
            public System.Guid PageId { get; set; }
            public string Language { get; set; }
            public int Version { get; set; }
            public string ComponentId { get; set; }
            /// <summary>
            /// Default used when layoutLayer is omitted; TryParse also sets the same value
            /// explicitly.
            /// </summary>
            public string LayoutLayer { get; set; } = "final";
        }

        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            // Generic message kept for malformed JSON, unknown properties and a bad
            // coordinateVersion; later checks overwrite it and success clears it.
            error =
                $"{ToolName} requires coordinateVersion 1 and an exact store, pageId, language and version; "
                + "legacy calls are inactive";
            Newtonsoft.Json.Linq.JObject root;
            try
            {
                root = Newtonsoft.Json.Linq.JObject.Parse(
                    json,
                    new Newtonsoft.Json.Linq.JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling =
                            Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error
                    });
            }
            catch
            {
                return false;
            }

            // coordinateVersion must be a JSON integer whose text equals "1", so the string "1" or
            // 1.0 is rejected. An empty object passes Only but fails on the missing version.
            if (!Only(
                    root,
                    "coordinateVersion",
                    "store",
                    "pageId",
                    "language",
                    "version",
                    "componentId",
                    "layoutLayer")
                || root["coordinateVersion"] == null
                || root["coordinateVersion"].Type
                        != Newtonsoft.Json.Linq.JTokenType.Integer
                || root["coordinateVersion"].ToString() !=
                        CurrentCoordinateVersion.ToString())
            {
                return false;
            }
            string store = ExactString(root, "store");
            // Store identities may be up to 450 characters; languages below are capped at 50.
            if (!ExactIdentity(store, 450))
            {
                error = "An exact content store identity is required";
                return false;
            }
            string language = ExactString(root, "language");
            // Besides the identity rules, "*" is refused so the coordinate names one language.
            if (!ExactIdentity(language, 50)
                || language == "*")
            {
                error = "An exact page language is required";
                return false;
            }
            string rawId = ExactString(root, "pageId");
            System.Guid id;
            if (string.IsNullOrWhiteSpace(rawId)
                || rawId != rawId.Trim()
                || !System.Guid.TryParse(rawId, out id)
                || id == System.Guid.Empty)
            {
                error = "A non-empty page GUID is required";
                return false;
            }
            // Any JSON integer from 0 to int.MaxValue passes, which keeps the (int) cast below
            // lossless; 0 is accepted here whatever the store.
            if (root["version"] == null
                || root["version"].Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(root["version"].ToString(), out long version)
                || version < 0
                || version > int.MaxValue)
            {
                error = "Version must be a nonnegative integer; zero is valid only for an unversioned store";
                return false;
            }
            // A componentId of a non-string JSON type reads as null and counts as not supplied; a
            // supplied string must meet the 450-character identity rules.
            string componentId = ExactString(root, "componentId");
            if (componentId != null
                && !ExactIdentity(componentId, 450))
            {
                error = "componentId must be an exact non-empty opaque identity when supplied";
                return false;
            }
            // Absent means "final"; a present non-string value becomes null and fails the check
            // below. Matching is exact, so "Final" is rejected.
            string layer = root["layoutLayer"] == null
                ? "final"
                : ExactString(root, "layoutLayer");
            if (layer != "final"
                && layer != "shared")
            {
                error = "layoutLayer must be 'final' or 'shared' when supplied";
                return false;
            }
            parsed = new Arguments
            {
                CoordinateVersion = CurrentCoordinateVersion,
                Store = store,
                PageId = id,
                Language = language,
                Version = (int)version,
                ComponentId = componentId,
                LayoutLayer = layer
            };
            error = null;
            return true;
        }

        private static bool Only(
            Newtonsoft.Json.Linq.JObject value,
            params string[] allowed) =>
            value.Properties().All(property => allowed.Contains(
                property.Name, StringComparer.Ordinal));

        /// <summary>
        /// Returns the value only for a JSON string token; missing keys, JSON null and other types
        /// all give null.
        /// </summary>
        private static string ExactString(
            Newtonsoft.Json.Linq.JObject value,
            string name) =>
            value[name] != null
                    && value[name].Type == Newtonsoft.Json.Linq.JTokenType.String
                ? (string)value[name]
                : null;

        /// <summary>
        /// Non-blank, within the length cap, without leading or trailing whitespace and without NUL
        /// characters; " en" fails.
        /// </summary>
        private static bool ExactIdentity(string value, int maximumLength) =>
            !string.IsNullOrWhiteSpace(value)
            && value.Length <= maximumLength
            && value == value.Trim()
            && value.IndexOf('\0') < 0;
    }
}
