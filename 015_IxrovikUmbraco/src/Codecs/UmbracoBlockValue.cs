namespace Ixrovik.Umbraco.Codecs;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One block value, read as JSON. A block value is the JSON document an Umbraco block list and an Umbraco block grid property holds.
///
/// What is read is the STORED document, ids and all:
///
///     { "layout":       { "Umbraco.BlockList": [ { "contentKey": "…", "settingsKey": "…" } ] },
///       "contentData":  [ { "key": "…", "contentTypeKey": "…", "values": [ { "alias": "…", "value": … } ] } ],
///       "settingsData": [ { "key": "…", "contentTypeKey": "…", "values": [ … ] } ] }
///
/// A property value's <c>value</c> is kept exactly as stored.
///
/// Everything this model does not name - a block's <c>label</c>, an unknown layout item key, an expose entry's extra keys -
/// is carried in an <c>Other</c> bag and written back, so no datum is lost.
/// </summary>
public sealed class UmbracoBlockValue
{
    /// <summary>
    /// A block value's own parts.
    /// </summary>
    /// <param name="layoutAlias">
    /// The alias this value's layout section is written under, such as <c>Umbraco.BlockList</c> or <c>Umbraco.BlockGrid</c>.
    /// </param>
    /// <param name="layout">The layout, in the order it is written.</param>
    /// <param name="contentData">The block content.</param>
    /// <param name="settingsData">The block settings.</param>
    /// <param name="expose">Which blocks are exposed, and in which cultures.</param>
    /// <param name="layoutOther">Layout properties outside the known set.</param>
    /// <param name="other">Value properties outside the known set.</param>
    private UmbracoBlockValue(
        string layoutAlias,
        IReadOnlyList<UmbracoBlockLayoutItem> layout,
        IReadOnlyList<UmbracoBlockData> contentData,
        IReadOnlyList<UmbracoBlockData> settingsData,
        IReadOnlyList<UmbracoBlockExpose> expose,
        JsonObject layoutOther,
        JsonObject other)
    {
        this.LayoutAlias = layoutAlias;
        this.Layout = layout;
        this.ContentData = contentData;
        this.SettingsData = settingsData;
        this.Expose = expose;
        this.LayoutOther = layoutOther;
        this.Other = other;
    }

    /// <summary>
    /// The alias this value's layout section is written under:
    /// the first key of the <c>layout</c> object whose value is a list.
    /// </summary>
    public string LayoutAlias { get; }

    /// <summary>
    /// The layout items, in the order they are written.
    /// </summary>
    /// <remarks>
    /// One shape holds a block list's items and a block grid's, a grid's item adding spans and the areas it holds.
    /// </remarks>
    public IReadOnlyList<UmbracoBlockLayoutItem> Layout { get; }

    /// <summary>
    /// The <c>contentData</c> entries, in the order they are written.
    /// </summary>
    public IReadOnlyList<UmbracoBlockData> ContentData { get; }

    /// <summary>
    /// The <c>settingsData</c> entries, in the order they are written.
    /// </summary>
    public IReadOnlyList<UmbracoBlockData> SettingsData { get; }

    /// <summary>
    /// The <c>expose</c> entries, in the order they are written.
    /// </summary>
    public IReadOnlyList<UmbracoBlockExpose> Expose { get; }

    /// <summary>
    /// The layout's properties other than the layout alias, exactly as they were written.
    /// Written back beside the layout alias.
    /// </summary>
    public JsonObject LayoutOther { get; }

    /// <summary>
    /// Value properties Umbraco wrote but this model does not name, exactly as it wrote them.
    /// </summary>
    public JsonObject Other { get; }

    /// <summary>
    /// The content entry with a key, or <c>null</c> when <c>contentData</c> names none.
    /// </summary>
    public UmbracoBlockData? ContentOf(Guid key) => this.ContentData.FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// The settings entry with a key, or <c>null</c> when <c>settingsData</c> names none.
    /// </summary>
    public UmbracoBlockData? SettingsOf(Guid key) => this.SettingsData.FirstOrDefault(d => d.Key == key);

    /// <summary>
    /// The exposed cultures of a content key in <c>expose</c>, in the order they are written.
    /// The invariant culture is <c>null</c>.
    /// </summary>
    public IReadOnlyList<string?> ExposedCultures(Guid contentKey) =>
        this.Expose.Where(e => e.ContentKey == contentKey).Select(e => e.Culture).ToArray();

    /// <summary>
    /// Every layout item in the layout, in order, at ANY depth: reached through a block grid item's areas too, whose own items again.
    /// </summary>
    public IEnumerable<UmbracoBlockLayoutItem> AllLayoutItems()
    {
        // The walk is lazy. Each enumeration walks the layout again.
        foreach (UmbracoBlockLayoutItem item in this.Layout)
        {
            foreach (UmbracoBlockLayoutItem found in Walk(item))
            {
                yield return found;
            }
        }
    }

    /// <summary>
    /// Read a block value - the JSON document an Umbraco block list or block grid property holds - as it is STORED.
    /// </summary>
    /// <param name="value">The block value's property value.</param>
    /// <param name="blockValue">The block value, or <c>null</c> when refused.</param>
    /// <param name="refusal">Why it was refused, or <c>null</c>. Never empty.</param>
    /// <returns><c>true</c> when the codec can represent this block value; <c>false</c> when it is refused.</returns>
    public static bool TryParse(JsonElement value, out UmbracoBlockValue? blockValue, out string? refusal)
    {
        blockValue = null;
        try
        {
            // Anything other than an object, including null or undefined, is refused without
            // throwing.
            if (value.ValueKind != JsonValueKind.Object)
            {
                return Fail("A block value is a JSON object.", out refusal);
            }

            // The element is re-read as a mutable JsonObject so that unknown members can be copied
            // into the Other bags. Every copy below is a DeepClone because a JsonNode can have
            // only one parent. Adding the same node to a second object throws
            // InvalidOperationException.
            var raw = (JsonObject)JsonNode.Parse(value.GetRawText())!;

            if (raw["layout"] is not JsonObject layout)
            {
                return Fail("A block value has no layout.", out refusal);
            }

            // The first list in the layout names the layout alias; every other layout key is kept as it was written.
            var layoutOther = new JsonObject();
            string? layoutAlias = null;
            JsonArray? items = null;
            foreach (var (name, node) in layout)
            {
                // Order decides the alias. With { "x": 1, "A": [], "B": [] }, A is the alias and x
                // and B go to layoutOther.
                if (layoutAlias is null && node is JsonArray array)
                {
                    layoutAlias = name;
                    items = array;
                    continue;
                }

                // The clone is needed because node still belongs to layout. Only the first array
                // becomes the alias, so a second array, such as a grid layout beside a list
                // layout, lands here and is written back unchanged.
                layoutOther[name] = node?.DeepClone();
            }

            // A layout with no array member, including an empty layout object, is refused.
            if (layoutAlias is null || items is null)
            {
                return Fail("A block value's layout names no editor.", out refusal);
            }

            var layoutItems = new List<UmbracoBlockLayoutItem>();
            foreach (JsonNode? node in items)
            {
                if (!TryLayoutItem(node, out UmbracoBlockLayoutItem? item, out refusal))
                {
                    return false;
                }

                // TryLayoutItem sets item whenever it returns true.
                layoutItems.Add(item!);
            }

            // A missing contentData or settingsData is read as an empty list. ToJson then writes
            // it as an empty array, so an absent key comes back as [].
            if (!TryData(raw["contentData"], "contentData", out List<UmbracoBlockData> contentData, out refusal))
            {
                return false;
            }

            if (!TryData(raw["settingsData"], "settingsData", out List<UmbracoBlockData> settingsData, out refusal))
            {
                return false;
            }

            // The same applies to a missing expose, which comes back as "expose": [].
            if (!TryExpose(raw["expose"], out List<UmbracoBlockExpose> expose, out refusal))
            {
                return false;
            }

            // The four known value keys are left out of Other even when absent, because ToJson
            // always writes all four.
            JsonObject other = Others(raw, "layout", "contentData", "settingsData", "expose");

            blockValue = new UmbracoBlockValue(layoutAlias, layoutItems, contentData, settingsData, expose, layoutOther, other);
            refusal = null;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // Only read errors are turned into a refusal; any other exception propagates.
            // InvalidOperationException covers a node read as the wrong kind.
            return Fail("A block value could not be read: " + exception.Message, out refusal);
        }
    }

    /// <summary>
    /// Write the value back as JSON.
    ///
    /// Every known key keeps its name and every extra key is kept; the layout, content-data and settings-data orders are kept, and the expose order with them.
    /// </summary>
    /// <returns>The document, in Umbraco's own JSON.</returns>
    public JsonObject ToJson()
    {
        // The alias is written first and the other layout keys after it, so a layout whose alias
        // was not its first key comes back with its keys in a different order.
        var layout = new JsonObject { [this.LayoutAlias] = new JsonArray(this.Layout.Select(i => ItemJson(i)).ToArray()) };
        foreach (var (name, node) in this.LayoutOther)
        {
            layout[name] = node?.DeepClone();
        }

        var value = new JsonObject
        {
            ["layout"] = layout,
            ["contentData"] = new JsonArray(this.ContentData.Select(d => DataJson(d)).ToArray()),
            ["settingsData"] = new JsonArray(this.SettingsData.Select(d => DataJson(d)).ToArray()),
            ["expose"] = new JsonArray(this.Expose.Select(e => ExposeJson(e)).ToArray()),
        };

        // Other is written after the four known keys, so an unknown key that came first in the
        // stored document now follows them.
        foreach (var (name, node) in this.Other)
        {
            value[name] = node?.DeepClone();
        }

        return value;
    }

    /// <summary>
    /// One layout item's JSON: its own extra keys first, then the keys read here, each written only when it has a value.
    /// </summary>
    private static JsonObject ItemJson(UmbracoBlockLayoutItem item)
    {
        // Other never holds a key read here, so the known keys are appended after the extras, not
        // set in place.
        var json = (JsonObject)item.Other.DeepClone();
        json["contentKey"] = item.ContentKey.ToString("D");
        if (item.SettingsKey is Guid settings)
        {
            json["settingsKey"] = settings.ToString("D");
        }

        if (item.ColumnSpan is int columnSpan)
        {
            json["columnSpan"] = columnSpan;
        }

        if (item.RowSpan is int rowSpan)
        {
            json["rowSpan"] = rowSpan;
        }

        if (item.AreaGridColumns is int areaGridColumns)
        {
            json["areaGridColumns"] = areaGridColumns;
        }

        if (item.Areas is { } areas)
        {
            json["areas"] = new JsonArray(areas.Select(a =>
            {
                var area = (JsonObject)a.Other.DeepClone();
                area["key"] = a.Key.ToString("D");
                area["items"] = new JsonArray(a.Items.Select(i => ItemJson(i)).ToArray());
                return area;
            }).ToArray());
        }

        return json;
    }

    /// <summary>
    /// One block data entry's JSON: its own extra keys first, then the keys read here (a property value's alias, and <c>culture</c> and <c>segment</c> always).
    /// </summary>
    private static JsonObject DataJson(UmbracoBlockData data)
    {
        var json = (JsonObject)data.Other.DeepClone();
        json["key"] = data.Key.ToString("D");
        json["contentTypeKey"] = data.ContentTypeKey.ToString("D");
        json["values"] = new JsonArray(data.Values.Select(v =>
        {
            var value = (JsonObject)v.Other.DeepClone();
            value["alias"] = v.Alias;
            // culture and segment are always written, as null when they were absent. A value read
            // without them gains "culture": null and "segment": null on write.
            value["culture"] = v.Culture;
            value["segment"] = v.Segment;
            if (v.EditorAlias is not null)
            {
                value["editorAlias"] = v.EditorAlias;
            }

            // Value is null both when "value" was absent and when it was JSON null, so either case
            // is written as "value": null.
            value["value"] = v.Value?.DeepClone();
            return value;
        }).ToArray());
        return json;
    }

    /// <summary>
    /// One expose entry's JSON always carries all three known keys, after its own extras.
    /// </summary>
    private static JsonObject ExposeJson(UmbracoBlockExpose expose)
    {
        var json = (JsonObject)expose.Other.DeepClone();
        json["contentKey"] = expose.ContentKey.ToString("D");
        json["culture"] = expose.Culture;
        json["segment"] = expose.Segment;
        return json;
    }

    private static bool TryLayoutItem(JsonNode? node, out UmbracoBlockLayoutItem? item, out string? refusal)
    {
        item = null;
        // A non-object entry and a missing or unparsable contentKey give the same refusal.
        if (node is not JsonObject raw || !TryKey(raw["contentKey"], out Guid contentKey))
        {
            return Fail("A layout item names no content key.", out refusal);
        }

        Guid? settingsKey = null;
        // This matches any non-null node, so "settingsKey": null counts as absent and is kept in
        // Other.
        if (raw["settingsKey"] is { } key)
        {
            if (!TryKey(key, out Guid settings))
            {
                return Fail("A layout item's settings key is not a key.", out refusal);
            }

            settingsKey = settings;
        }

        List<UmbracoBlockArea>? areas = null;
        if (raw["areas"] is JsonArray items)
        {
            areas = [];
            foreach (JsonNode? found in items)
            {
                // An area needs both a key and an items list. An empty items list is accepted and
                // gives an area with no children.
                if (found is not JsonObject area || !TryKey(area["key"], out Guid areaKey) || area["items"] is not JsonArray areaItems)
                {
                    return Fail("A layout area names no key or items.", out refusal);
                }

                var children = new List<UmbracoBlockLayoutItem>();
                foreach (JsonNode? child in areaItems)
                {
                    // Areas nest without a depth limit, and each level recurses here. The first
                    // refusal at any depth ends the whole parse.
                    if (!TryLayoutItem(child, out UmbracoBlockLayoutItem? parsed, out refusal))
                    {
                        return false;
                    }

                    children.Add(parsed!);
                }

                areas.Add(new UmbracoBlockArea(areaKey, children, Others(area, "key", "items")));
            }
        }
        else if (raw.ContainsKey("areas") && raw["areas"] is not null)
        {
            // An areas value that is NOT null and not a list is not Umbraco's shape; a null one is none.
            return Fail("A layout item's areas are not a list.", out refusal);
        }

        int? columnSpan = Int(raw["columnSpan"]);
        int? rowSpan = Int(raw["rowSpan"]);
        int? areaGridColumns = Int(raw["areaGridColumns"]);

        // A known key is left out of Other only when it was actually read. With "columnSpan": "2",
        // Int gives null, so columnSpan stays in Other and is written back as the string "2". With
        // "areas": null, areas is null, so the null is kept in Other and round-trips.
        item = new UmbracoBlockLayoutItem(contentKey, settingsKey, columnSpan, rowSpan, areaGridColumns, areas,
            Others(raw, "contentKey", settingsKey is null ? null : "settingsKey", columnSpan is null ? null : "columnSpan",
                rowSpan is null ? null : "rowSpan", areaGridColumns is null ? null : "areaGridColumns",
                areas is null ? null : "areas"));
        refusal = null;
        return true;
    }

    private static bool TryData(JsonNode? node, string name, out List<UmbracoBlockData> data, out string? refusal)
    {
        // data is never null, even on refusal, so callers can read it without a null check.
        data = [];
        if (node is null)
        {
            // An absent entry list is no entries.
            refusal = null;
            return true;
        }

        if (node is not JsonArray entries)
        {
            return Fail(name + " is not a list.", out refusal);
        }

        foreach (JsonNode? found in entries)
        {
            // Both keys must be strings that parse as a Guid. Duplicate keys are not refused, and
            // ContentOf and SettingsOf return the first match.
            if (found is not JsonObject raw || !TryKey(raw["key"], out Guid key) || !TryKey(raw["contentTypeKey"], out Guid contentTypeKey))
            {
                return Fail("A " + name + " entry names no key or element type.", out refusal);
            }

            var values = new List<UmbracoBlockPropertyValue>();
            if (raw["values"] is JsonArray rawValues)
            {
                foreach (JsonNode? rawValue in rawValues)
                {
                    // The alias must be a JSON string. A number or null alias refuses the whole
                    // value.
                    if (rawValue is not JsonObject property || property["alias"]?.GetValueKind() is not JsonValueKind.String)
                    {
                        return Fail("A " + name + " value names no alias.", out refusal);
                    }

                    values.Add(new UmbracoBlockPropertyValue(
                        property["alias"]!.GetValue<string>(),
                        Text(property["culture"]),
                        Text(property["segment"]),
                        Text(property["editorAlias"]),
                        property["value"]?.DeepClone(),
                        Others(property, "alias", "culture", "segment", "editorAlias", "value")));
                }
            }
            else if (raw["values"] is not null)
            {
                return Fail("A " + name + " entry's values are not a list.", out refusal);
            }

            // "values" is named as known only when it was a list. An explicit "values": null stays
            // in Other and comes back as null, while a list is rebuilt from Values.
            data.Add(new UmbracoBlockData(key, contentTypeKey, values, Others(raw, "key", "contentTypeKey", raw["values"] is JsonArray ? "values" : null)));
        }

        refusal = null;
        return true;
    }

    private static bool TryExpose(JsonNode? node, out List<UmbracoBlockExpose> expose, out string? refusal)
    {
        expose = [];
        if (node is null)
        {
            // An absent expose list exposes nothing.
            refusal = null;
            return true;
        }

        if (node is not JsonArray entries)
        {
            return Fail("expose is not a list.", out refusal);
        }

        foreach (JsonNode? found in entries)
        {
            if (found is not JsonObject raw || !TryKey(raw["contentKey"], out Guid contentKey))
            {
                return Fail("An expose entry names no content key.", out refusal);
            }

            // A missing or non-string culture or segment is read as null, which is the invariant
            // culture. A non-string value is lost on write because the key is excluded from Other.
            expose.Add(new UmbracoBlockExpose(contentKey, Text(raw["culture"]), Text(raw["segment"]), Others(raw, "contentKey", "culture", "segment")));
        }

        refusal = null;
        return true;
    }

    /// <summary>
    /// The members of an object not <paramref name="known" />, in the order they come - preserved exactly.
    /// </summary>
    private static JsonObject Others(JsonObject source, params string?[] known)
    {
        var others = new JsonObject();
        foreach (var (name, node) in source)
        {
            // known may hold nulls for keys that were not read. A member name is never null, so a
            // null entry never matches.
            if (Array.IndexOf(known!, name) < 0)
            {
                others[name] = node?.DeepClone();
            }
        }

        return others;
    }

    private static bool TryKey(JsonNode? node, out Guid key)
    {
        key = Guid.Empty;
        // Any format Guid.TryParse accepts is taken here, but ToJson writes the "D" form. A key
        // stored with braces, for example, comes back as plain hyphenated text.
        return node is JsonValue value && value.TryGetValue<string>(out var text) && Guid.TryParse(text, out key);
    }

    private static string? Text(JsonNode? node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    private static int? Int(JsonNode? node)
    {
        // The value must fit an int. 2.5, 3000000000 or "2" all give null, and the member is then
        // kept in Other by the caller.
        return node is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;
    }

    private static bool Fail(string reason, out string? refusal)
    {
        refusal = reason;
        return false;
    }

    /// <summary>
    /// This is a pre-order walk: an item is yielded before the items inside its areas, and areas
    /// are taken in their written order.
    /// </summary>
    internal static IEnumerable<UmbracoBlockLayoutItem> Walk(UmbracoBlockLayoutItem item)
    {
        yield return item;
        // A list item, or a grid item without areas, has null Areas and yields only itself.
        foreach (UmbracoBlockArea area in item.Areas ?? [])
        {
            foreach (UmbracoBlockLayoutItem child in area.Items)
            {
                foreach (UmbracoBlockLayoutItem found in Walk(child))
                {
                    yield return found;
                }
            }
        }
    }
}
