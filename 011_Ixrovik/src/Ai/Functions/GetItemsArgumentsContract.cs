/*
 * Validates the raw JSON arguments of a get-items call into an Arguments object. TryParse rejects
 * repeated property names, unknown top-level or per-item keys, a coordinateVersion other than the
 * integer 1, an empty or oversized items array and non-boolean flags. It then rebuilds each item
 * as a load-item argument, renaming id to itemId, and lets LoadItemArgumentsContract.TryParse
 * validate it. The error stays the contract summary unless the count check or an item's own error
 * replaces it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// The contract for the agent's get-items call. Duplicate or unknown argument
/// names and a missing coordinateVersion of 1 are rejected before any read.
/// </summary>
public static class GetItemsArgumentsContract
{
    public const string ToolName = "get-items";

    /// <summary>
    /// Upper bound on the number of items a single call may ask for.
    /// </summary>
    public const int MaxItems = 100;

    /// <summary>
    /// Default error for every structural rejection in TryParse.
    /// </summary>
    private const string Contract = "get-items requires coordinateVersion 1 and explicit items [{store,id,language,version}]; legacy calls are inactive";

    public static string TooManyItemsError(int requested) =>
        $"get-items accepts at most {MaxItems} items per call; this call asked for {requested}. Nothing was read. Ask again in batches of at most {MaxItems} items.";

    public sealed class Arguments
    {
        public LoadItemArgumentsContract.Arguments[] Items { get; set; }

        /// <summary>
        /// True is the default here and also when TryParse finds no compact value.
        /// </summary>
        public bool Compact { get; set; } = true;
        public JToken Fields { get; set; }
        public bool IncludeSystemFields { get; set; }
        /// <summary>
        /// Nullable so that an omitted flag stays distinguishable from false.
        /// </summary>
        public bool? IncludeEmptyFields { get; set; }
    }

    public static bool TryParse(string json, out Arguments parsed, out string error)
    {
        parsed = null;
        // Set in advance so that each early false return reports the contract text.
        error = Contract;

        JObject value;
        try
        {
            // Repeated property names make the parse throw. The catch below turns that, or any
            // malformed JSON, into a false result.
            value = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        }
        catch
        {
            return false;
        }

        // Both the token type and the text are checked, so 1.0 (a float) and "1" (a string) are
        // rejected. Property names must match exactly.
        if (!Only(value, "coordinateVersion", "items", "fields", "includeSystemFields", "compact", "includeEmptyFields") ||
            value["coordinateVersion"]?.Type != JTokenType.Integer ||
            value["coordinateVersion"].ToString() != "1" ||
            value["items"] is not JArray itemValues ||
            itemValues.Count == 0)
        {
            return false;
        }

        // Checked before parsing the elements themselves, so an unbounded
        // envelope list is rejected on its count alone without doing any
        // per-element work.
        if (itemValues.Count > MaxItems)
        {
            error = TooManyItemsError(itemValues.Count);
            return false;
        }

        // An explicit JSON null is a token of type Null, not a C# null, so "compact": null is
        // rejected.
        foreach (var one in new[] { "compact", "includeSystemFields", "includeEmptyFields" })
        {
            if (value[one] is not null && value[one].Type != JTokenType.Boolean)
            {
                return false;
            }
        }

        var items = new List<LoadItemArgumentsContract.Arguments>();
        foreach (var itemToken in itemValues)
        {
            if (itemToken is not JObject item || !Only(item, "store", "id", "language", "version"))
            {
                return false;
            }

            // coordinateVersion 1 is injected because the load-item contract requires it, and id
            // is renamed to itemId.
            var itemArgument = new JObject
            {
                ["coordinateVersion"] = 1,
                ["store"] = item["store"]?.DeepClone(),
                ["itemId"] = item["id"]?.DeepClone(),
                ["language"] = item["language"]?.DeepClone(),
                ["version"] = item["version"]?.DeepClone()
            };

            // Each item is serialized and parsed again, so it passes the same checks as a single
            // load-item call.
            if (!LoadItemArgumentsContract.TryParse(
                    itemArgument.ToString(Formatting.None),
                    out var itemArguments,
                    out var itemError))
            {
                // The first failing item's error is returned, and items parsed earlier are
                // discarded.
                error = itemError;
                return false;
            }

            items.Add(itemArguments);
        }

        // fields is copied as a raw token and is not validated here.
        parsed = new Arguments
        {
            Items = items.ToArray(),
            Fields = value["fields"]?.DeepClone(),
            Compact = value["compact"]?.Value<bool>() ?? true,
            IncludeSystemFields = value["includeSystemFields"]?.Value<bool>() ?? false,
            IncludeEmptyFields = value["includeEmptyFields"]?.Value<bool>()
        };

        error = null;
        return true;
    }

    /// <summary>
    /// Names are compared ordinally, so "Items" or "ID" is an unknown key and is rejected.
    /// </summary>
    private static bool Only(JObject value, params string[] allowed) =>
        value.Properties().All(property => allowed.Contains(property.Name, StringComparer.Ordinal));
}
