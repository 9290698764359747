/*
 * Writes the record of one document update (the document, an optional block, the locale and each
 * written field's before and after values) as versioned JSON, and reads it back. TryRead returns
 * null instead of throwing for input that is blank, not JSON, of another version, or has an
 * unusable document, locale, field list or field entry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// What an <c>UpdateDocument</c> change needs to be replayed: which fields were written and what each one was worth before.
/// </summary>
internal sealed record UmbracoReplayPayload(
    Guid Document,
    Guid? Block,
    string Locale,
    IReadOnlyList<UmbracoFieldWrite> Fields)
{
    /// <summary>
    /// Written under "umb"; TryRead refuses any other number, so changing it makes earlier payloads
    /// unreadable.
    /// </summary>
    public const int Version = 1;

    public string Format()
    {
        var root = new JsonObject
        {
            ["umb"] = Version,
            ["document"] = Document.ToString("D"),
            ["block"] = Block?.ToString("D"),
            ["locale"] = Locale,
            ["fields"] = new JsonArray([.. Fields.Select(f => (JsonNode)new JsonObject
            {
                ["name"] = f.Name,
                ["id"] = f.FieldId.ToString("D"),
                ["before"] = f.Before,
                ["after"] = f.After,
            })]),
        };
        return root.ToJsonString();
    }

    /// <summary>
    /// Null for a payload that is not this provider's, of a version it does not read, or with no usable content.
    /// </summary>
    public static UmbracoReplayPayload? TryRead(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;
        try
        {
            // A node of the wrong JSON kind, such as "umb":"1", makes GetValue throw; the catch
            // below turns that into null.
            if (JsonNode.Parse(payload) is not JsonObject root || root["umb"]?.GetValue<int>() != Version) return null;
            if (!Guid.TryParse(root["document"]?.GetValue<string>(), out var document)) return null;
            // A missing or unparseable block id yields no block rather than a refusal.
            Guid? block = Guid.TryParse(root["block"]?.GetValue<string>(), out var b) ? b : null;
            var locale = root["locale"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(locale) || root["fields"] is not JsonArray fields) return null;

            var writes = new List<UmbracoFieldWrite>();
            // Entries that are not objects are skipped, but one entry with a blank name or bad id
            // rejects the whole payload.
            foreach (var field in fields.OfType<JsonObject>())
            {
                var name = field["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name) || !Guid.TryParse(field["id"]?.GetValue<string>(), out var id)) return null;
                writes.Add(new UmbracoFieldWrite(name, id, field["before"]?.GetValue<string>(), field["after"]?.GetValue<string>()));
            }
            // An empty field list, or one of only non-object entries, yields null.
            return writes.Count == 0 ? null : new UmbracoReplayPayload(document, block, locale, writes);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
