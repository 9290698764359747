/*
 * Parses get-children arguments strictly. Malformed JSON, duplicate keys and any property outside
 * a fixed set of six names are rejected. The five coordinate properties are then validated by
 * LoadItemArgumentsContract, while "attributes" is kept as an unvalidated cloned token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions;

/// <summary>Closed get-children model-argument object and nested coordinate.</summary>
public static class GetChildrenArgumentsContract
{
    public const string ToolName = "get-children";

    public static bool TryParse(
        string json,
        out Arguments? parsed,
        out string? error)
    {
        parsed = null;
        // The message is set up front so every early false return carries it. Parse exceptions are
        // swallowed and reported with this same text.
        error = "get-children requires coordinateVersion 1, exact store, itemId, language and version; legacy calls are inactive";
        JObject root;
        try { root = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }); } catch { return false; }
        if (!root.Properties().All(property => new[] { "coordinateVersion", "store", "itemId", "language", "version", "attributes" }.Contains(property.Name, StringComparer.Ordinal)))
        { return false; }
        // The object is rebuilt from the coordinate properties only, so the item-argument parser
        // never sees "attributes".
        var parentRoot = new JObject
        {
            ["coordinateVersion"] = root["coordinateVersion"]?.DeepClone(),
            ["store"] = root["store"]?.DeepClone(),
            ["itemId"] = root["itemId"]?.DeepClone(),
            ["language"] = root["language"]?.DeepClone(),
            ["version"] = root["version"]?.DeepClone()
        };
        // Any coordinate error from the parent parser replaces the generic message.
        if (!LoadItemArgumentsContract.TryParse(parentRoot.ToString(Formatting.None), out var parent, out var parentError))
        { error = parentError; return false; }
        // Attributes are optional and stay null when absent.
        parsed = new Arguments { Parent = parent!, Attributes = root["attributes"]?.DeepClone() };
        error = null;
        return true;
    }

    public sealed class Arguments
    {
        public LoadItemArgumentsContract.Arguments Parent { get; set; } = null!;
        public JToken? Attributes { get; set; }
    }
}
