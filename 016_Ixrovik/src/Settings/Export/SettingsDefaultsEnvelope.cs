/*
 * Reads and rewrites a shipped-default settings resource in one of three shapes. A root "values"
 * property becomes one document with an empty id. A root "items" array becomes one document per
 * item. Any other root is kept opaque with no documents, and Write then returns the original
 * bytes. For the hashed areas, Parse strips contentHash from stored items and Write recomputes it
 * from each item through its area's typed model. Write and Reemit re-indent output while
 * preserving property order and copying GraphLayout subtrees verbatim, then append a newline and
 * normalize line endings.
 */
using System.Text;
using System.Text.Json;

namespace Ixrovik.Settings.Export;

/// <summary>
/// Character-preserving structural reader/writer for shipped-default settings files.
/// Only the authored wrapper envelope is parsed into documents; each item remains raw JSON so
/// scalar text, escaping, property names, graph layout, and property order survive round trips.
/// </summary>
internal sealed class SettingsDefaultsEnvelope
{
    /// <summary>
    /// Areas whose items carry a contentHash, matched case-insensitively; ComputeContentHash must
    /// have a case for each entry.
    /// </summary>
    private static readonly HashSet<string> HashedAreas = new(StringComparer.OrdinalIgnoreCase)
    {
        "agent-skills", "agent-tools", "agent-profiles", "agent-settings-folders"
    };

    public static bool IsHashed(string area) => HashedAreas.Contains(area);

    private SettingsDefaultsEnvelope(
        SettingsDefaultsResource resource,
        JsonDocument source,
        string shape,
        IReadOnlyList<Sql.SettingsDocument> documents)
    {
        Resource = resource;
        Source = source;
        Shape = shape;
        Documents = documents;
    }

    private SettingsDefaultsResource Resource { get; }
    private JsonDocument Source { get; }
    private string Shape { get; }

    public IReadOnlyList<Sql.SettingsDocument> Documents { get; }

    public static SettingsDefaultsEnvelope Parse(SettingsDefaultsResource resource, bool hashed)
    {
        // "values" is checked before "items", so a root holding both is treated as the values
        // shape and its items are ignored.
        var source = JsonDocument.Parse(resource.Utf8Bytes);
        if (source.RootElement.TryGetProperty("values", out var values))
        {
            return new SettingsDefaultsEnvelope(resource, source, "values", new[]
            {
                new Sql.SettingsDocument { Area = resource.Area, Id = Guid.Empty, Json = values.GetRawText() }
            });
        }

        if (source.RootElement.TryGetProperty("items", out var items))
        {
            var documents = new List<Sql.SettingsDocument>();
            foreach (var item in items.EnumerateArray())
            {
                // Hashed items are stored without contentHash and in compact form; other items
                // keep their exact raw text.
                var raw = hashed ? WithoutContentHash(item) : item.GetRawText();
                // An item without a parseable Id gets Guid.Empty, so several items may share that
                // id.
                var id = TryReadId(item, out var parsedId) ? parsedId : Guid.Empty;
                documents.Add(new Sql.SettingsDocument { Area = resource.Area, Id = id, Json = raw });
            }
            return new SettingsDefaultsEnvelope(resource, source, "items", documents);
        }

        // The "document" shape has no documents; Write returns the resource bytes without reading
        // its argument.
        return new SettingsDefaultsEnvelope(resource, source, "document", Array.Empty<Sql.SettingsDocument>());
    }

    /// <summary>
    /// Writes only "area", "version" and then "values" or "items"; other root properties of the
    /// source are not carried over. The wrapper's area comes from Resource, and the area argument
    /// selects only the hash model.
    /// </summary>
    public byte[] Write(IReadOnlyList<Sql.SettingsDocument> documents, string area, bool hashed)
    {
        if (Shape == "document")
        {
            return Resource.Utf8Bytes;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("area", Resource.Area);
            writer.WriteNumber("version", 1);
            if (Shape == "values")
            {
                writer.WritePropertyName("values");
                // Single throws unless exactly one document is supplied for the values shape.
                using var values = JsonDocument.Parse(documents.Single().Json);
                values.RootElement.WriteTo(writer);
            }
            else
            {
                writer.WritePropertyName("items");
                writer.WriteStartArray();
                foreach (var document in documents)
                {
                    using var item = JsonDocument.Parse(document.Json);
                    if (hashed)
                    {
                        // Hashed items get a recomputed contentHash; other items are re-indented
                        // with their property order preserved.
                        WriteHashedItem(writer, area, item.RootElement);
                    }
                    else
                    {
                        WriteDeterministicElement(writer, item.RootElement);
                    }
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        // The newline is appended after the writer's using block ends, so the writer has flushed
        // its output into the stream first.
        stream.WriteByte((byte)'\n');
        return SettingsDefaultsResource.NormalizeLineEndings(stream.ToArray());
    }

    /// <summary>
    /// Re-serializes a full known-area document with indentation (preserved property
    /// and array order) while keeping <c>GraphLayout</c> objects and arrays verbatim.
    /// </summary>
    public static byte[] Reemit(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            WriteDeterministicElement(writer, document.RootElement);
        }

        stream.WriteByte((byte)'\n');
        return SettingsDefaultsResource.NormalizeLineEndings(stream.ToArray());
    }

    /// <summary>
    /// Copies every property except any case variant of contentHash, then appends a fresh
    /// contentHash as the last property. The hash input is the item's full raw text, deserialized
    /// into the area's model type.
    /// </summary>
    private static void WriteHashedItem(Utf8JsonWriter writer, string area, JsonElement item)
    {
        writer.WriteStartObject();
        foreach (var property in item.EnumerateObject())
        {
            if (!string.Equals(property.Name, "contentHash", StringComparison.OrdinalIgnoreCase))
            {
                property.WriteTo(writer);
            }
        }

        writer.WriteString("contentHash", ComputeContentHash(area, item.GetRawText()));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Rebuilds objects and arrays in their original order so the writer re-indents them. A
    /// property named exactly "GraphLayout" that holds an object or array is copied as raw text at
    /// any depth. A scalar GraphLayout or a differently cased name takes the normal path.
    /// </summary>
    private static void WriteDeterministicElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    if (string.Equals(property.Name, "GraphLayout", StringComparison.Ordinal)
                        && (property.Value.ValueKind == JsonValueKind.Object || property.Value.ValueKind == JsonValueKind.Array))
                    {
                        // The raw text comes from an already parsed JsonDocument, so validation is
                        // skipped and the subtree keeps its original spacing.
                        writer.WriteRawValue(property.Value.GetRawText(), skipInputValidation: true);
                    }
                    else
                    {
                        WriteDeterministicElement(writer, property.Value);
                    }
                }

                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteDeterministicElement(writer, item);
                }

                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Canonicalizes an imported hashed item through its typed model before computing the
    /// content hash.
    /// </summary>
    private static string ComputeContentHash(string area, string json) => area.ToLowerInvariant() switch
    {
        "agent-skills" => IxrovikCanonicalJson.ComputeHash(JsonSerializer.Deserialize<AgentSkillConfig>(json), 1),
        "agent-tools" => IxrovikCanonicalJson.ComputeHash(JsonSerializer.Deserialize<AgentToolConfig>(json), 1),
        "agent-profiles" => IxrovikCanonicalJson.ComputeHash(JsonSerializer.Deserialize<AgentProfileConfig>(json), 1),
        "agent-settings-folders" => IxrovikCanonicalJson.ComputeHash(JsonSerializer.Deserialize<SettingsFolderConfig>(json), 1),
        _ => throw new InvalidOperationException($"Area '{area}' is not a hashed shipped-default collection.")
    };

    /// <summary>
    /// Uses a writer without indentation, so the result is compact JSON with every case variant of
    /// contentHash removed.
    /// </summary>
    private static string WithoutContentHash(JsonElement item)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in item.EnumerateObject())
            {
                if (!string.Equals(property.Name, "contentHash", StringComparison.OrdinalIgnoreCase))
                {
                    property.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The first property named Id in any case that holds a parseable GUID string wins; an earlier
    /// non-string or unparseable match is skipped.
    /// </summary>
    private static bool TryReadId(JsonElement item, out Guid id)
    {
        foreach (var property in item.EnumerateObject())
        {
            if (string.Equals(property.Name, "Id", StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.String
                && Guid.TryParse(property.Value.GetString(), out id))
            {
                return true;
            }
        }

        // Reached when no property qualifies; the out value must be assigned before returning.
        id = Guid.Empty;
        return false;
    }
}
