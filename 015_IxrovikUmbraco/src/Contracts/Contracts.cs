/*
 * Turns one replayed media step into a short JSON text and back: Format writes the version, step
 * name, the ids in "D" form and the locale, and TryRead rebuilds the record only from text
 * carrying the same version, returning null rather than throwing on anything it cannot use.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>One step on one media item, in one locale, as it is replayed.</summary>
internal sealed record UmbracoMediaReplay(UmbracoMediaStep Step, Guid Medium, string Locale, Guid? Parent = null)
{
    // ───────────────────────────── wire form ─────────────────────────────
    //
    // { "umbm": 1, "step": "Write", "medium": "00000000-…", "parent": null|"guid", "locale": "da" }

    public const int Version = 1;

    /// <summary>This step as the text it replays from.</summary>
    public string Format() => new JsonObject
    {
        ["umbm"] = Version,
        ["step"] = Step.ToString(),
        ["medium"] = Medium.ToString("D"),
        ["parent"] = Parent?.ToString("D"),
        ["locale"] = Locale,
    }.ToJsonString();

    public static UmbracoMediaReplay? TryRead(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) { return null; }
        try
        {
            // A missing "umbm" or any other version rejects the payload, and a value of the wrong
            // JSON kind throws an exception that the filter below turns into null.
            if (JsonNode.Parse(payload) is not JsonObject o || o["umbm"]?.GetValue<int>() != Version) { return null; }
            if (!Enum.TryParse<UmbracoMediaStep>(o["step"]?.GetValue<string>(), false, out var step)) { return null; }
            // An empty medium id is refused just like an unreadable one.
            if (!Guid.TryParse(o["medium"]?.GetValue<string>(), out var medium) || medium == Guid.Empty) { return null; }
            if (o["locale"]?.GetValue<string>() is not { } locale || string.IsNullOrWhiteSpace(locale)) { return null; }
            // A missing, null or unparsable parent string reads as no parent instead of failing
            // the whole read.
            Guid? parent = Guid.TryParse(o["parent"]?.GetValue<string>(), out var p) ? p : null;
            return new(step, medium, locale, parent);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
