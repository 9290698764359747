using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful;

/// <summary>
/// One entry's or asset's raw <c>fields</c> map (field id, then locale, then value), held as
/// compact UTF-8 JSON so a whole space of values stays small; each read parses what it needs.
/// </summary>
public sealed class ContentfulRawFields
{
    private readonly byte[] _utf8;

    private ContentfulRawFields(byte[] utf8) => _utf8 = utf8;

    public static ContentfulRawFields From(Dictionary<string, Dictionary<string, JsonElement>>? fields) =>
        new(JsonSerializer.SerializeToUtf8Bytes(fields ?? new Dictionary<string, Dictionary<string, JsonElement>>()));

    /// <summary>The values as a management answer gives them.</summary>
    public static ContentfulRawFields From(JsonObject? fields) =>
        new(JsonSerializer.SerializeToUtf8Bytes(fields ?? new JsonObject()));

    /// <summary>The values in the shape a delivery read gives them: field id, then locale, then value.</summary>
    public Dictionary<string, Dictionary<string, JsonElement>> ToDeliveryShape() =>
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(_utf8)
            ?? new Dictionary<string, Dictionary<string, JsonElement>>();

    /// <summary>The values tree, parsed; the caller disposes it.</summary>
    public JsonDocument Open() => JsonDocument.Parse(_utf8);

    /// <summary>One field's value in one locale, detached from the parsed tree.</summary>
    public bool TryGetValue(string fieldId, string locale, out JsonElement value)
    {
        using var document = Open();
        if (document.RootElement.TryGetProperty(fieldId, out var byLocale)
            && byLocale.ValueKind == JsonValueKind.Object
            && byLocale.TryGetProperty(locale, out var found))
        {
            value = found.Clone();
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>The locales one field holds a value for, in stored order.</summary>
    public IReadOnlyList<string> LocalesOf(string fieldId)
    {
        using var document = Open();
        if (!document.RootElement.TryGetProperty(fieldId, out var byLocale) || byLocale.ValueKind != JsonValueKind.Object)
            return [];
        return byLocale.EnumerateObject().Select(locale => locale.Name).ToList();
    }

    /// <summary>A fresh, editable copy of the values tree.</summary>
    public JsonObject ToJsonObject() => JsonNode.Parse(_utf8) as JsonObject ?? new JsonObject();
}
