/*
 * Holds two static helpers for agent tools: output rules for get-items metadata, and a strict
 * parser for get-languages-and-versions arguments. The policy methods are pure predicates and
 * message builders that decide whether empty fields are written, spot system fields, replace
 * component-tree values with a fixed placeholder and word the guidance about what was withheld or
 * cut. The contract turns raw JSON into store-qualified item GUIDs plus optional locale filters.
 * It stops at the first violation with one error message and leaves parsed null.
 */
using System;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Pure output policy for get-items metadata. Reading may be generous; output
    /// must be bounded, compact by default, and honest about serialized component-tree fields.
    /// </summary>
    public static class GetItemsResponsePolicy
    {
        /// <summary>Default cap, in bytes, for editor payloads.</summary>
        public const int DefaultMaxEditorPayloadBytes = 49152;

        /// <summary>
        /// Written in place of a component-tree field's value (see IsComponentTreeStorageField), so
        /// the serialized document is not copied into the output and the reader is pointed to the
        /// component-level tools.
        /// </summary>
        public const string ComponentTreeOmittedValue =
            "[component tree omitted: this field stores the page's components as a serialized document. "
            + "Use get-page-content to read component ids, field names and values; then edit-fields with the component id.]";

        public static bool IsEmptyValue(string resolvedValue) => string.IsNullOrEmpty(resolvedValue);

        public static bool ShouldWriteField(string resolvedValue, bool includeEmptyFields) =>
            includeEmptyFields || !IsEmptyValue(resolvedValue);

        /// <summary>
        /// An explicit request wins; when it is null the compact flag decides, so compact true with
        /// no request yields true and empty fields are included.
        /// </summary>
        public static bool ResolveIncludeEmptyFields(bool? requested, bool compact) =>
            requested ?? compact;

        /// <summary>
        /// Ordinal, case-sensitive prefix test; a null name returns false.
        /// </summary>
        public static bool IsSystemField(string fieldName) =>
            fieldName != null && fieldName.StartsWith("__", StringComparison.Ordinal);

        /// <summary>"Content Parts" and "Embedded Items" fields store serialized component documents.</summary>
        public static bool IsComponentTreeStorageField(string fieldType) =>
            string.Equals(fieldType, "Content Parts", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fieldType, "Embedded Items", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The count is inserted as given, so zero still produces a sentence about 0 fields;
        /// callers decide whether to add it.
        /// </summary>
        public static string BuildComponentTreeGuidance(int omittedFieldCount) =>
            $"{omittedFieldCount} component-tree field(s) were withheld; they hold the page's components as a serialized document with field GUIDs and internal ids. "
            + "Use get-page-content to read component ids, field names and values, then edit-fields with the component id.";

        /// <summary>
        /// maxBytes is shown in whole kilobytes by integer division: the default 49152 prints 48
        /// KB, and 50000 would also print 48.
        /// </summary>
        public static string BuildTruncationGuidance(int omittedFieldCount, int maxBytes) =>
            $"Full metadata output reached the {maxBytes / 1024} KB cap; {omittedFieldCount} requested field(s) were omitted from this item. "
            + "Re-read with compact:true, or keep compact:false but request fewer items and specific field names.";
    }

    /// <summary>Exactly versioned, non-path discovery for locales and versions.</summary>
    public static class GetLanguagesAndVersionsArgumentsContract
    {
        public const string ToolName = "get-languages-and-versions";

        public sealed class ItemReference
        {
            public string Store { get; set; }
            public System.Guid Id { get; set; }
        }

        public sealed class Arguments
        {
            public System.Collections.Generic.List<ItemReference> Items { get; set; }
            /// <summary>
            /// Empty, not null, when the languages argument is omitted; an empty list means no
            /// locale filter.
            /// </summary>
            public System.Collections.Generic.List<string> Languages { get; set; }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: JSON shape, root property
        /// names, coordinateVersion, items, then languages.
        /// </summary>
        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            error = null;

            Newtonsoft.Json.Linq.JObject root;
            try
            {
                // Duplicate property names throw here instead of letting the last value win, so an
                // argument cannot be given twice with different values.
                root = Newtonsoft.Json.Linq.JObject.Parse(
                    json,
                    new Newtonsoft.Json.Linq.JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error
                    });
            }
            catch
            {
                // Malformed JSON, a non-object root, null input and duplicate names all end here
                // with the same message.
                error = "One versioned discovery object is required";
                return false;
            }

            Newtonsoft.Json.Linq.JProperty rootProperty;
            System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JProperty> rootEnumerator =
                root.Properties().GetEnumerator();
            // Any root property outside the three known names fails the call, so misspelled or
            // legacy arguments are reported rather than ignored.
            while (rootEnumerator.MoveNext())
            {
                rootProperty = rootEnumerator.Current;
                if (rootProperty.Name != "coordinateVersion"
                    && rootProperty.Name != "items"
                    && rootProperty.Name != "languages")
                {
                    error = "Unknown argument: " + rootProperty.Name;
                    return false;
                }
            }

            Newtonsoft.Json.Linq.JToken versionToken = root["coordinateVersion"];
            long version;
            // Only a JSON integer token equal to 1 passes: the string "1", the float 1.0, 2, and
            // an integer too large for long all fail.
            if (versionToken == null
                || versionToken.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(root["coordinateVersion"].ToString(), out version)
                || version != 1)
            {
                error = "coordinateVersion 1 is required; legacy arguments are inactive";
                return false;
            }

            Newtonsoft.Json.Linq.JArray itemArray = root["items"] as Newtonsoft.Json.Linq.JArray;
            // A missing key, a non-array value and [] are all rejected, so a successful parse
            // always yields at least one item.
            if (itemArray == null || itemArray.Count == 0)
            {
                error = "A nonempty items array is required";
                return false;
            }

            System.Collections.Generic.List<ItemReference> items = new System.Collections.Generic.List<ItemReference>();
            Newtonsoft.Json.Linq.JToken itemToken;
            System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JToken> itemEnumerator = itemArray.GetEnumerator();
            while (itemEnumerator.MoveNext())
            {
                itemToken = itemEnumerator.Current;
                Newtonsoft.Json.Linq.JObject item = itemToken as Newtonsoft.Json.Linq.JObject;
                if (item == null)
                {
                    error = "Each item requires store and itemId";
                    return false;
                }
                Newtonsoft.Json.Linq.JProperty itemProperty;
                System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JProperty> itemPropertyEnumerator =
                    item.Properties().GetEnumerator();
                while (itemPropertyEnumerator.MoveNext())
                {
                    itemProperty = itemPropertyEnumerator.Current;
                    if (itemProperty.Name != "store" && itemProperty.Name != "itemId")
                    {
                        error = "Unknown item argument: " + itemProperty.Name;
                        return false;
                    }
                }
                // A store or itemId of any non-string JSON type becomes null here and is then
                // rejected by the check below.
                string store = item["store"] != null
                        && item["store"].Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? (string)item["store"]
                    : null;
                string rawId = item["itemId"] != null
                        && item["itemId"].Type == Newtonsoft.Json.Linq.JTokenType.String
                    ? (string)item["itemId"]
                    : null;
                System.Guid id;
                // The store must be non-blank and already trimmed; the id must parse as a GUID in
                // any format Guid.TryParse accepts and not be all zeros. Repeated references are
                // each added, not merged.
                if (string.IsNullOrWhiteSpace(store) || store != store.Trim() || !System.Guid.TryParse(rawId, out id) || id == System.Guid.Empty)
                {
                    error = "Each item requires an exact store and nonempty GUID";
                    return false;
                }
                items.Add(new ItemReference { Store = store, Id = id });
            }

            System.Collections.Generic.List<string> languages = new System.Collections.Generic.List<string>();
            // An explicit JSON null is a token rather than a missing key, so it reaches the array
            // check below and fails.
            if (root["languages"] != null)
            {
                Newtonsoft.Json.Linq.JArray languageArray = root["languages"] as Newtonsoft.Json.Linq.JArray;
                if (languageArray == null)
                {
                    error = "languages must be an array";
                    return false;
                }
                Newtonsoft.Json.Linq.JToken languageToken;
                System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JToken> languageEnumerator = languageArray.GetEnumerator();
                while (languageEnumerator.MoveNext())
                {
                    languageToken = languageEnumerator.Current;
                    string language = languageToken.Type == Newtonsoft.Json.Linq.JTokenType.String
                        ? (string)languageToken : null;
                    // Each filter must be a non-blank, unpadded string; the wildcard "*" is
                    // refused so a filter always names one locale. Duplicates are kept.
                    if (string.IsNullOrWhiteSpace(language) || language != language.Trim() || language == "*")
                    {
                        error = "Language filters must be exact locale names";
                        return false;
                    }
                    languages.Add(language);
                }
            }

            parsed = new Arguments { Items = items, Languages = languages };
            return true;
        }
    }
}
