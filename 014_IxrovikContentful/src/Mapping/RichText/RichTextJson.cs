/*
 * Provides JSON helpers for Rich Text documents. These include canonical serialization for
 * comparing documents, readers for node content, link targets, text and marks, and a builder for
 * link objects. Canonicalize sorts object keys recursively, so CanonicalString yields equal text
 * for documents that differ only in property order. Most readers return empty or null instead of
 * throwing when the expected shape is missing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>Canonical document JSON comparisons and construction helpers.</summary>
public static class RichTextJson
{
    /// <summary>
    /// Unindented output keeps canonical strings free of whitespace differences.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>Stable deep ordering; raw strings still compare set elements exactly.</summary>
    public static JsonNode? Canonicalize(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => new JsonObject(
            obj.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => new KeyValuePair<string, JsonNode?>(
                    entry.Key,
                    Canonicalize(entry.Value?.DeepClone())))),
        JsonArray array => new JsonArray([.. array.Select(child => Canonicalize(child?.DeepClone()))]),
        _ => node.DeepClone(),
    };

    /// <summary>
    /// Canonicalize sorts keys ordinally at every depth but keeps array order. It deep-clones
    /// children because a JsonNode already attached to a parent cannot be added to a new one. A
    /// null node yields the literal "null". For example, {"b":1,"a":[2,1]} becomes
    /// {"a":[2,1],"b":1}.
    /// </summary>
    public static string CanonicalString(JsonNode? node) =>
        Canonicalize(node)?.ToJsonString(Compact) ?? "null";

    /// <summary>
    /// Round-tripping through the raw text gives JsonElement and JsonNode inputs one shared
    /// canonical form.
    /// </summary>
    public static string CanonicalString(JsonElement element) =>
        CanonicalString(JsonNode.Parse(element.GetRawText()));

    /// <summary>
    /// Clone detaches the root from its JsonDocument, so the returned element can be used
    /// independently of that document.
    /// </summary>
    public static JsonElement Parse(string json) =>
        JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// A non-object, a missing content key or a non-array content all yield an empty list.
    /// </summary>
    public static IReadOnlyList<JsonElement> Content(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object
            && node.TryGetProperty("content", out var content)
            && content.ValueKind == JsonValueKind.Array
            ? [.. content.EnumerateArray()] : [];

    /// <summary>
    /// Reads data.target.sys.id; any missing level or a non-string id gives null. ResourceUrn
    /// follows the same path but reads urn.
    /// </summary>
    public static string? LinkTargetId(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object
        && node.TryGetProperty("data", out var data)
        && data.ValueKind == JsonValueKind.Object
        && data.TryGetProperty("target", out var target)
        && target.ValueKind == JsonValueKind.Object
        && target.TryGetProperty("sys", out var sys)
        && sys.ValueKind == JsonValueKind.Object
        && sys.TryGetProperty("id", out var id)
        && id.ValueKind == JsonValueKind.String
            ? id.GetString() : null;

    /// <summary>
    /// Contentful's managed Embedded Resource usage identity (<c>crn:cma... integration resource</c>).
    /// </summary>
    public static string? ResourceUrn(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object
        && node.TryGetProperty("data", out var data)
        && data.ValueKind == JsonValueKind.Object
        && data.TryGetProperty("target", out var target)
        && target.ValueKind == JsonValueKind.Object
        && target.TryGetProperty("sys", out var sys)
        && sys.ValueKind == JsonValueKind.Object
        && sys.TryGetProperty("urn", out var urn)
        && urn.ValueKind == JsonValueKind.String
            ? urn.GetString() : null;

    /// <summary>
    /// A text node returns its value. Any other object concatenates the plain text of its content
    /// children recursively, and a non-object gives empty. For example, a paragraph with text
    /// children "Hi " and "there" returns "Hi there".
    /// </summary>
    public static string PlainText(JsonElement node) =>
        node.ValueKind != JsonValueKind.Object
            ? string.Empty
            : node.TryGetProperty("nodeType", out var type)
              && type.ValueKind == JsonValueKind.String
              && type.GetString() == "text"
              && node.TryGetProperty("value", out var value)
              && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Concat(Content(node).Select(PlainText));

    /// <summary>
    /// Expects an object, since JsonElement.TryGetProperty throws on other kinds. Entries without a
    /// string type are dropped, and the order of the rest is kept.
    /// </summary>
    public static IReadOnlyList<string> Marks(JsonElement textNode) =>
        textNode.TryGetProperty("marks", out var marks)
        && marks.ValueKind == JsonValueKind.Array
            ? [.. marks.EnumerateArray()
                .Select(mark => mark.ValueKind == JsonValueKind.Object
                    && mark.TryGetProperty("type", out var type)
                    && type.ValueKind == JsonValueKind.String
                        ? type.GetString() : null)
                .Where(type => type is not null)
                .Select(type => type!)] : [];

    /// <summary>
    /// The key depends on order: bold then italic differs from italic then bold. A node with no
    /// marks gives an empty string.
    /// </summary>
    public static string MarkKey(JsonElement textNode) =>
        string.Join('\u0001', Marks(textNode));

    /// <summary>
    /// Placed under data.target, this sys object is the shape LinkTargetId reads the id back from.
    /// </summary>
    public static JsonObject SysLink(string linkType, string id) => new()
    {
        ["sys"] = new JsonObject
        {
            ["type"] = "Link",
            ["linkType"] = linkType,
            ["id"] = id,
        },
    };
}
