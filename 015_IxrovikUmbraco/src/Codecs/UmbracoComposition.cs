using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>An item the Ixrovik document asks Umbraco to store in a slot.</summary>
public sealed record UmbracoSlotItem(
    Guid ContentKey,
    Guid? SettingsKey,
    Guid ContentTypeKey,
    int? ColumnSpan,
    int? RowSpan);

/// <summary>
/// A slot of a block value: the root's items, or one area's items inside one block. <paramref name="Items"/>
/// is in the document's order, which is the value's array order.
/// </summary>
public sealed record UmbracoSlot(
    string Key,
    string PropertyAlias,
    string? PropertyCulture,
    Guid? OwnerBlockKey,
    Guid? AreaKey,
    string? AreaAlias,
    IReadOnlyList<UmbracoSlotItem> Items,
    int? MinAllowed,
    int? MaxAllowed);

internal static class UmbracoSlotKeys
{
    /// <summary>
    /// The root slot's key is the property alias itself. It cannot collide with an area key only
    /// while aliases differ from the "alias_{GUID}" form.
    /// </summary>
    public static string Root(string propertyAlias) =>
        !string.IsNullOrEmpty(propertyAlias)
            ? propertyAlias
            : throw new ArgumentException("A property alias is required.", nameof(propertyAlias));

    /// <summary>
    /// The area-slot key: the area alias, an underscore, and the block key braced and
    /// uppercased ({0xxxxxxx-…-F}).
    /// </summary>
    public static string Area(string areaAlias, Guid ownerBlockKey) =>
        (!string.IsNullOrEmpty(areaAlias) ? areaAlias : throw new ArgumentException("An area alias is required.", nameof(areaAlias)))
        + "_" + ownerBlockKey.ToString("B").ToUpperInvariant();

    public static bool TryParseArea(string? slotKey, out string areaAlias, out Guid ownerBlockKey)
    {
        areaAlias = string.Empty;
        ownerBlockKey = Guid.Empty;
        // The shortest valid key is a one-character alias, an underscore and a braced GUID: 40
        // characters. Anything shorter is refused before indexing.
        if (slotKey is null || slotKey.Length < "x_{00000000-0000-0000-0000-000000000000}".Length)
        {
            return false;
        }
        // A braced GUID is 38 characters, so the underscore sits just before the last 38. For
        // "hero_{…}" (43 characters), splitAt is 4. Splitting from the end lets the alias itself
        // contain underscores.
        var splitAt = slotKey.Length - "{00000000-0000-0000-0000-000000000000}".Length - 1;
        if (slotKey[splitAt] != '_')
        {
            return false;
        }
        var key = slotKey[(splitAt + 1)..];
        // The key must also be uppercase, so only keys written by Area parse. A lowercase GUID
        // that TryParseExact accepts would otherwise yield a key that Area never produces.
        if (!Guid.TryParseExact(key, "B", out ownerBlockKey)
            || !string.Equals(key, key.ToUpperInvariant(), StringComparison.Ordinal))
        {
            return false;
        }
        areaAlias = slotKey[..splitAt];
        // A leading underscore leaves an empty alias, which Area never writes.
        return areaAlias.Length > 0;
    }
}

/// <summary>
/// Why a value does not compose to a document — a layout key with no content data, a duplicated block
/// key, an area the content type does not configure.
/// </summary>
public sealed record UmbracoCompositionRefusal(string Code, string Reason, Guid? BlockKey = null);

/// <summary>
/// Rebuilds a document from a composed block value. Grid and List share one shape: a root run, and one
/// run of its own per area of every placed block that holds any.
/// </summary>
public sealed class UmbracoComposition
{
    private UmbracoComposition(IReadOnlyList<UmbracoSlot> slots, IReadOnlyList<Guid> unplaced)
    {
        Slots = slots;
        Unplaced = unplaced;
    }

    /// <summary>The root first, then area slots in layout order, breadth first.</summary>
    public IReadOnlyList<UmbracoSlot> Slots { get; }

    /// <summary>Content data no layout item places, in data order. Its slots are not in the document.</summary>
    public IReadOnlyList<Guid> Unplaced { get; }

    /// <summary>
    /// Keys compare ordinally, so area keys differ by alias case. The first match wins.
    /// </summary>
    public UmbracoSlot? Slot(string key) => Slots.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.Ordinal));

    /// <summary>The slot an element's item is filed in, or null when no slot holds it.</summary>
    public UmbracoSlot? SlotOf(Guid contentKey) => Slots.FirstOrDefault(s => s.Items.Any(i => i.ContentKey == contentKey));

    public static bool TryBuild(
        string propertyAlias,
        string? culture,
        UmbracoBlockValue value,
        UmbracoBlockConfiguration configuration,
        out UmbracoComposition? composition,
        out UmbracoCompositionRefusal? refusal)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(configuration);
        // Both outputs start null, so each refusal path leaves composition null and each success
        // leaves refusal null.
        composition = null;
        refusal = null;

        // A block key carries one content type; two data entries with one key would fork it.
        var contentTypes = new Dictionary<Guid, Guid>();
        foreach (var content in value.ContentData)
        {
            if (!contentTypes.TryAdd(content.Key, content.ContentTypeKey))
            {
                refusal = new UmbracoCompositionRefusal(
                    "DuplicateBlockKey", $"The block key {content.Key:D} is stored twice in this value.", content.Key);
                return false;
            }
        }

        var placed = new HashSet<Guid>();
        var pending = new List<(UmbracoBlockLayoutItem Layout, UmbracoSlotItem Member)>();
        // Place files the item into the given slot list and queues it for area processing. It
        // fails on content keys with no data and on keys already placed.
        bool Place(UmbracoBlockLayoutItem item, List<UmbracoSlotItem> into, out UmbracoCompositionRefusal? failure)
        {
            failure = null;
            if (!contentTypes.TryGetValue(item.ContentKey, out var contentType))
            {
                failure = new UmbracoCompositionRefusal(
                    "LayoutBlockMissing", $"The layout places {item.ContentKey:D}, which has no content data.", item.ContentKey);
                return false;
            }
            // placed is shared by the root and every area, so a block laid out in two slots is
            // refused, not filed twice.
            if (!placed.Add(item.ContentKey))
            {
                failure = new UmbracoCompositionRefusal(
                    "DuplicateBlockKey", $"The block {item.ContentKey:D} is placed twice.", item.ContentKey);
                return false;
            }
            var slotItem = new UmbracoSlotItem(item.ContentKey, item.SettingsKey, contentType, item.ColumnSpan, item.RowSpan);
            into.Add(slotItem);
            // Only blocks with at least one area are queued; blocks without areas get no slot of
            // their own.
            if (item.Areas is { Count: > 0 })
            {
                pending.Add((item, slotItem));
            }
            return true;
        }

        var slots = new List<UmbracoSlot>();
        var rootItems = new List<UmbracoSlotItem>();
        // The root slot is added before any placement, so it is always Slots[0], even when the
        // layout is empty.
        slots.Add(new UmbracoSlot(
            UmbracoSlotKeys.Root(propertyAlias),
            propertyAlias,
            culture,
            OwnerBlockKey: null,
            AreaKey: null,
            AreaAlias: null,
            rootItems,
            configuration.Min,
            configuration.Max));

        foreach (var item in value.Layout)
        {
            if (!Place(item, rootItems, out refusal))
            {
                return false;
            }
        }
        // An index loop, not foreach, because Place appends nested blocks to pending while this
        // runs. Each block's areas are handled after every block queued before it, which gives the
        // breadth-first slot order; a foreach over a growing list would throw.
        for (var next = 0; next < pending.Count; next++)
        {
            var (layout, member) = pending[next];
            // A content type with no configured block type gives null here, so any area it holds
            // is refused as unknown.
            var type = configuration.BlockType(member.ContentTypeKey);
            foreach (var area in layout.Areas)
            {
                var areaConfiguration = type?.Areas.FirstOrDefault(a => a.Key == area.Key);
                if (areaConfiguration is null)
                {
                    refusal = new UmbracoCompositionRefusal(
                        "AreaUnknown",
                        $"The block {layout.ContentKey:D} holds area {area.Key:D}, which its block type does not configure.",
                        layout.ContentKey);
                    return false;
                }
                var areaItems = new List<UmbracoSlotItem>();
                foreach (var item in area.Items)
                {
                    if (!Place(item, areaItems, out refusal))
                    {
                        return false;
                    }
                }
                slots.Add(new UmbracoSlot(
                    UmbracoSlotKeys.Area(areaConfiguration.Alias, layout.ContentKey),
                    propertyAlias,
                    culture,
                    layout.ContentKey,
                    area.Key,
                    areaConfiguration.Alias,
                    areaItems,
                    areaConfiguration.MinAllowed,
                    areaConfiguration.MaxAllowed));
            }
        }

        // A key in content data that no layout item placed is reported here rather than refused.
        // It keeps data order.
        composition = new UmbracoComposition(slots, value.ContentData.Select(d => d.Key).Where(k => !placed.Contains(k)).ToArray());
        return true;
    }
}
