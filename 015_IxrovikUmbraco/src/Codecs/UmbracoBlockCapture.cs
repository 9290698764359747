using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>One captured block-list entry: its ORIGINAL position in Umbraco's full list and its whole wire object, never materialized.</summary>
internal sealed record UmbracoCapturedEntry(int Index, JsonObject Entry);

/// <summary>
/// One block captured off Umbraco's revision `blockEditorData`: the layout item (its cloned tree
/// — the layout's `$ref` onwards, the shape Umbraco wants back — and its `contentKey`) with the
/// CONTENT/SETTINGS/EXPOSE entries it names, each at its ORIGINAL position — relocation rewrites
/// the container arrays whole by that explicit index (absent entries keep their absence), and a
/// template's faithful write avoids the whole-list echo (the model's whole-list rule).
/// </summary>
internal sealed record UmbracoBlockCapture(
    JsonObject LayoutItem,
    IReadOnlyList<UmbracoCapturedEntry> Content,
    IReadOnlyList<UmbracoCapturedEntry> Settings,
    IReadOnlyList<UmbracoCapturedEntry> Expose)
{
    /// <summary>Its content key (whole navigation tree only, the root's own key).</summary>
    public Guid Key => UmbracoBlockEdits.ContentKeyOf(LayoutItem)
                       ?? throw new InvalidOperationException("A captured block names its content key.");

    /// <summary>Every content key the layout names: the root's own, then each nested placement's (the subtree relocation).</summary>
    public IReadOnlyList<Guid> Keys => UmbracoBlockEdits.ContentKeysOf(LayoutItem).ToArray();

    /// <summary>Its element-type key: the root content entry's (the one keying the places rule), or null when no content entry carries the root's key.</summary>
    public Guid? ContentTypeKey =>
        Content.Select(c => c.Entry).FirstOrDefault(e => UmbracoBlockEdits.KeyOf(e, "key") == Key) is { } root
            ? UmbracoBlockEdits.KeyOf(root, "contentTypeKey")
            : null;

    /// <summary>Freeform form: the wire shape relocation reads back — its layout tree and positioned entries, the content roots' element-type keys (removal's own places-rule proof) folded in so no caller re-derives the whole-list indexes the entries already carry.</summary>
    public JsonObject ToJson() => new()
    {
        ["layout"] = LayoutItem.DeepClone(),
        ["content"] = Entries(Content),
        ["settings"] = Entries(Settings),
        ["expose"] = Entries(Expose),
    };

    /// <summary>Reads the freeform capture back, or null when the shape it gives up drifted (fail closed: a caller with no capture says so).</summary>
    public static UmbracoBlockCapture? From(JsonNode? node) =>
        node is JsonObject obj
        && obj["layout"] is JsonObject layoutItem
        && UmbracoBlockEdits.ContentKeyOf(layoutItem) is not null
        && Read(obj["content"]) is { } content
        && Read(obj["settings"]) is { } settings
        && Read(obj["expose"]) is { } expose
            ? new UmbracoBlockCapture((JsonObject)layoutItem.DeepClone(), content, settings, expose)
            : null;

    /// <summary>
    /// Each entry is written out as {index, entry} with a deep clone. Later edits to the capture
    /// therefore never change the JSON that was handed out, and the reverse holds too.
    /// </summary>
    private static JsonArray Entries(IEnumerable<UmbracoCapturedEntry> entries) =>
        [.. entries.Select(e => (JsonNode)new JsonObject
        {
            ["index"] = e.Index,
            ["entry"] = e.Entry.DeepClone(),
        })];

    /// <summary>
    /// Returning null for a missing array is different from returning an empty list. Null fails the
    /// whole capture, while an empty array is valid and gives no entries.
    /// </summary>
    private static List<UmbracoCapturedEntry>? Read(JsonNode? node)
    {
        if (node is not JsonArray arr)
        {
            return null;
        }

        var list = new List<UmbracoCapturedEntry>();
        foreach (var item in arr)
        {
            // One malformed item rejects the entire array instead of being skipped. Dropping it
            // would shift nothing, but the container would be rewritten without that entry.
            if (item is JsonObject entry
                && entry["index"] is JsonValue indexValue
                && indexValue.TryGetValue<int>(out var index)
                && index >= 0
                && entry["entry"] is JsonObject inner)
            {
                list.Add(new UmbracoCapturedEntry(index, (JsonObject)inner.DeepClone()));
            }
            else
            {
                return null;
            }
        }

        return list;
    }
}
