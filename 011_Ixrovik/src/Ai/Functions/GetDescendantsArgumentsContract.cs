/*
 * Validates the JSON arguments of the get-descendants tool into an Arguments object. TryParse
 * rejects duplicate and unknown properties. It hands the five coordinate properties to
 * LoadItemArgumentsContract.TryParse and rewrites that contract's messages to name this tool. It
 * then checks the optional limits through TryOptionalNonnegativeInteger, while attributes and
 * groupBy pass through as raw tokens without checks.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    public static class GetDescendantsArgumentsContract
    {
        public const string ToolName = "get-descendants";
        public const int CurrentCoordinateVersion = 1;
        /// <summary>
        /// Any property outside this set fails the parse; names are compared case-sensitively.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AllowedProperties =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
            {
                "coordinateVersion", "store", "itemId", "language", "version",
                "maxDepth", "maxItems", "attributes", "groupBy", "maxGroups"
            };

        public sealed class Arguments
        {
            public int CoordinateVersion { get; set; }
            public string Store { get; set; }
            public string ItemId { get; set; }
            public string Language { get; set; }
            public int Version { get; set; }
            public int? MaxDepth { get; set; }
            public int? MaxItems { get; set; }
            public JToken Attributes { get; set; }
            public JToken GroupBy { get; set; }
            public int? MaxGroups { get; set; }
        }

        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            error = null;
            JObject value;
            // Malformed JSON, a root that is not an object, and a repeated property name all end
            // in the same error message.
            try { value = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); }
            catch { error = "Get descendants requires one exact-coordinate object"; return false; }
            foreach (var property in value.Properties())
                if (!AllowedProperties.Contains(property.Name)) { error = $"Unknown get-descendants argument: {property.Name}"; return false; }
            // Only the coordinate properties are re-serialized, so the load-item contract
            // validates them under its own rules without seeing the limits.
            var locatorJson = new JObject { ["coordinateVersion"] = value["coordinateVersion"], ["store"] = value["store"], ["itemId"] = value["itemId"], ["language"] = value["language"], ["version"] = value["version"] }.ToString(Formatting.None);
            if (!LoadItemArgumentsContract.TryParse(locatorJson, out var coordinate, out error))
            {
                // Example: an error mentioning "Load item" or "load-item" is reported with "Get
                // descendants" or get-descendants instead.
                error = error?.Replace("Load item", "Get descendants").Replace("load-item", ToolName);
                return false;
            }
            // maxDepth may be zero, while maxItems and maxGroups must be at least one; the first
            // failing check's message is returned.
            if (!TryOptionalNonnegativeInteger(value, "maxDepth", true, out var maxDepth, out error)
                || !TryOptionalNonnegativeInteger(value, "maxItems", false, out var maxItems, out error)
                || !TryOptionalNonnegativeInteger(value, "maxGroups", false, out var maxGroups, out error)) return false;
            // CoordinateVersion is set from the constant rather than copied from the input, which
            // the load-item contract has already checked.
            parsed = new Arguments { CoordinateVersion = CurrentCoordinateVersion, Store = coordinate.Store, ItemId = coordinate.ItemId,
                Language = coordinate.Language, Version = coordinate.Version, MaxDepth = maxDepth, MaxItems = maxItems,
                Attributes = value["attributes"], GroupBy = value["groupBy"], MaxGroups = maxGroups };
            return true;
        }

        private static bool TryOptionalNonnegativeInteger(JObject value, string name, bool allowZero, out int? result, out string error)
        {
            result = null; error = null;
            var token = value[name];
            if (token == null) return true;
            // Example: 5 passes, and 0 passes only when allowZero is true. 2.0 is a Float token
            // and "5" a String token, so both fail. 3000000000 is an integer but exceeds
            // int.MaxValue, so it fails too.
            if (token.Type != JTokenType.Integer || !long.TryParse(token.ToString(), out var number) || number > int.MaxValue || number < (allowZero ? 0 : 1))
            { error = allowZero ? $"{name} must be zero or greater" : $"{name} must be greater than zero"; return false; }
            result = (int)number;
            return true;
        }
    }
}
