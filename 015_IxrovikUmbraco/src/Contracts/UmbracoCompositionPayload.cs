/*
 * Turns one document's composition steps for a locale into a JSON object tagged with a version
 * marker, and reads such JSON back. Format writes the marker with Version, the document key as a
 * hyphenated GUID, the locale and the steps. TryRead accepts only an object that carries the same
 * version, a document key, a non-blank locale and a non-empty step array. For any input it
 * refuses, it answers null instead of a payload.
 */
namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// A provider payload: the composition steps for one document in one locale.
/// </summary>
internal sealed record UmbracoCompositionPayload(
    Guid Document,
    string Locale,
    IReadOnlyList<UmbracoCompositionStep> Steps)
{
    /// <summary>The payload format version this provider writes and reads.</summary>
    public const int Version = 1;

    /// <summary>The payload's structural marker.</summary>
    public const string Marker = "umbc";

    /// <summary>The payload as a JSON string.</summary>
    public string Format() =>
        new System.Text.Json.Nodes.JsonObject
        {
            [Marker] = (System.Text.Json.Nodes.JsonNode?)Version,
            ["document"] = (System.Text.Json.Nodes.JsonNode?)Document.ToString("D"),
            ["locale"] = (System.Text.Json.Nodes.JsonNode?)Locale,
            ["steps"] = (System.Text.Json.Nodes.JsonNode?)new System.Text.Json.Nodes.JsonArray([.. Steps.Select(s => s.ToJson())]),
        }.ToJsonString();

    /// <summary>The payload of a string, when the string is an applicable one; otherwise null.</summary>
    public static UmbracoCompositionPayload? TryRead(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            // A marker with any other version, or one that is not an integer, refuses the payload,
            // so another format is never misread.
            if (System.Text.Json.Nodes.JsonNode.Parse(payload) is not System.Text.Json.Nodes.JsonObject root
                || root[Marker] is not System.Text.Json.Nodes.JsonValue version
                || !version.TryGetValue(out int number)
                || number != Version)
            {
                return null;
            }

            // The key is read through the block-edit codec, and any result that is not a Guid
            // refuses the payload.
            var document = Codecs.UmbracoBlockEdits.KeyOf(root, "document");
            if (document is not Guid id
                || root["locale"] is not System.Text.Json.Nodes.JsonValue localeValue
                || !localeValue.TryGetValue(out string? locale)
                || string.IsNullOrWhiteSpace(locale)
                || root["steps"] is not System.Text.Json.Nodes.JsonArray steps)
            {
                return null;
            }

            var parsed = new List<UmbracoCompositionStep>();
            foreach (var node in steps)
            {
                // A single step that cannot be read refuses the whole payload instead of being
                // dropped.
                var step = UmbracoCompositionStep.From(node);
                if (step is null)
                {
                    return null;
                }

                parsed.Add(step);
            }

            // An empty step array also yields null, so every payload read here holds at least one
            // step.
            return parsed.Count == 0 ? null : new UmbracoCompositionPayload(id, locale, parsed);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            // Malformed JSON and the two listed conversion failures become null, while any other
            // exception still propagates.
            return null;
        }
    }
}
