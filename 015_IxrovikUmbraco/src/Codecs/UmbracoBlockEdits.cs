using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// In place edits to one multivalue block property value (<c>blockList</c> or
/// <c>blockGrid</c>): a layout array and the data arrays, one record per block instance —
/// the same block twice is held twice, under its own content key.
///
/// <para>
/// Blocks nest inside areas of another block. So a position is the item together with
/// the area slots between it and the page, and moving a block moves its whole
/// footprint, however deep it nests: the children and whatever they nest in turn.
/// </para>
///
/// <para>
/// Every edit that removes or inserts a block moves its layout item and its content,
/// settings and expose entries together.
/// </para>
/// </summary>
internal static class UmbracoBlockEdits
{
    private const string ContentData = "contentData";
    private const string SettingsData = "settingsData";
    private const string ExposeList = "expose";

    /// <summary>
    /// The alias of the first property of <c>layout</c> that is an array, or null when
    /// there is none.
    /// </summary>
    public static string? LayoutAliasOf(JsonObject value) =>
        (value["layout"] as JsonObject)?.FirstOrDefault(p => p.Value is JsonArray).Key;

    /// <summary>An empty value under the given layout alias.</summary>
    public static JsonObject Empty(string layoutAlias) => new()
    {
        ["layout"] = new JsonObject { [layoutAlias] = new JsonArray() },
        [ContentData] = new JsonArray(),
        [SettingsData] = new JsonArray(),
        [ExposeList] = new JsonArray()
    };

    /// <summary>The layout array of the page or an area, or null when the owner has none.</summary>
    public static JsonArray? Items(JsonObject value, UmbracoBlockSlotAddress slot, bool createArea = false)
    {
        var alias = LayoutAliasOf(value);
        if (alias is null) return null;

        // These casts hold because LayoutAliasOf only returns the name of an array member of an
        // object-valued layout.
        var root = (JsonArray)((JsonObject)value["layout"]!)[alias]!;
        if (slot.IsRoot) return root;

        // The owner is found by its content key anywhere in the tree, so an area address does not
        // depend on the depth of its host.
        var host = Locate(value, slot.OwnerKey!.Value);
        if (host is null) return null;

        var owner = (JsonObject)host.Value.Array[host.Value.Index]!;
        if (owner["areas"] is not JsonArray areas)
        {
            if (!createArea) return null;
            // The new array is attached to the owner before any area is added. Whatever is created
            // below stays in the value even if this call later returns null.
            owner["areas"] = areas = new JsonArray();
        }

        foreach (var area in areas.OfType<JsonObject>())
        {
            if (KeyOf(area, "key") == slot.AreaKey)
                return (area["items"] as JsonArray) ?? (JsonArray)(area["items"] = new JsonArray())!;
        }

        if (!createArea) return null;

        // Creating an area uses the area key as its key. An address with an owner but no area key
        // fails here.
        var created = new JsonObject { ["key"] = slot.AreaKey!.Value.ToString("D"), ["items"] = new JsonArray() };
        areas.Add(created);
        return (JsonArray)created["items"]!;
    }

    /// <summary>
    /// The array holding the block of the given content key, and its index — anywhere in
    /// the tree, areas included. Null when it is no longer there.
    /// </summary>
    public static (JsonArray Array, int Index)? Locate(JsonObject value, Guid contentKey)
    {
        var alias = LayoutAliasOf(value);
        return alias is null ? null : Find((JsonArray)((JsonObject)value["layout"]!)[alias]!, contentKey);
    }

    /// <summary>
    /// Where a block currently sits — its slot and its index in that slot. Null when it is
    /// gone.
    /// </summary>
    public static (UmbracoBlockSlotAddress Slot, int Index)? Where(JsonObject value, Guid contentKey)
    {
        var alias = LayoutAliasOf(value);
        return alias is null ? null : Scan((JsonArray)((JsonObject)value["layout"]!)[alias]!, UmbracoBlockSlotAddress.Root, contentKey);
    }

    /// <summary>
    /// Removes a block's whole footprint — its layout item and every entry below it,
    /// areas included — for a later <see cref="Put"/> at a new position. Null when
    /// the block is no longer in the value.
    /// </summary>
    public static UmbracoBlockCapture? Take(JsonObject value, Guid contentKey)
    {
        var located = Locate(value, contentKey);
        if (located is null) return null;

        var (array, index) = located.Value;
        var layoutItem = (JsonObject)array[index]!;
        array.RemoveAt(index);

        // Every key in the subtree, so the entries of nested blocks leave with their host.
        var contentKeys = ContentKeysOf(layoutItem).ToHashSet();
        var settingsKeys = SettingsKeysOf(layoutItem).ToHashSet();

        return new UmbracoBlockCapture(
            layoutItem,
            TakeEntries(value, ContentData, e => KeyOf(e, "key") is Guid k && contentKeys.Contains(k)),
            TakeEntries(value, SettingsData, e => KeyOf(e, "key") is Guid k && settingsKeys.Contains(k)),
            TakeEntries(value, ExposeList, e => KeyOf(e, "contentKey") is Guid k && contentKeys.Contains(k)));
    }

    /// <summary>
    /// Inserts a captured footprint into a slot at its index, entries included. The index
    /// is clamped to the slot's bounds, and a missing area is created.
    /// </summary>
    public static bool Put(JsonObject value, UmbracoBlockSlotAddress slot, int index, UmbracoBlockCapture capture)
    {
        var items = Items(value, slot, createArea: true);
        if (items is null) return false;

        // The layout item is cloned for the same reason: the capture keeps its own unparented
        // copy, so one capture can be put more than once.
        items.Insert(Math.Clamp(index, 0, items.Count), capture.LayoutItem.DeepClone());
        PutEntries(value, ContentData, capture.Content);
        PutEntries(value, SettingsData, capture.Settings);
        PutEntries(value, ExposeList, capture.Expose);
        return true;
    }

    /// <summary>
    /// Moves one block's layout item, with its nested areas, from one slot to another at
    /// the given index. Its data entries stay where they are. False when the block is gone,
    /// the target lies inside the block itself, or the target slot cannot be reached.
    /// </summary>
    public static bool Move(JsonObject value, Guid contentKey, UmbracoBlockSlotAddress slot, int index)
    {
        var located = Locate(value, contentKey);
        if (located is null) return false;

        var (array, i) = located.Value;
        var layoutItem = (JsonObject)array[i]!;

        // An area inside itself is unreachable and unsavable — refuse it, so the form
        // keeps the block where it was rather than losing it.
        if (slot.OwnerKey is { } owner && ContentKeysOf(layoutItem).Contains(owner)) return false;

        // A block with nowhere to go is put back where it was.
        array.RemoveAt(i);

        var items = Items(value, slot, createArea: true);
        if (items is null)
        {
            // Put back at the same index in the same array, which is exactly the state before the
            // removal.
            array.Insert(i, layoutItem);
            return false;
        }

        // No clone is needed here. RemoveAt has detached the node, so it can be added to another
        // array.
        items.Insert(Math.Clamp(index, 0, items.Count), layoutItem);
        return true;
    }

    /// <summary>
    /// The footprint with its entries re-indexed to the end of the target value's lists,
    /// for carrying it across documents.
    /// </summary>
    public static UmbracoBlockCapture AtEnd(JsonObject value, UmbracoBlockCapture capture) => capture with
    {
        Content = AppendEntries(value, ContentData, capture.Content),
        Settings = AppendEntries(value, SettingsData, capture.Settings),
        Expose = AppendEntries(value, ExposeList, capture.Expose)
    };

    /// <summary>
    /// <see cref="AtEnd"/>, with every key remade — for a copy, where the original is
    /// still here and the two would otherwise share one set of entries.
    /// <para>
    /// Content and settings keys are mapped in one pass, nested ones included, so the
    /// layout and its entries keep pointing at each other. Cultures are mapped through
    /// <paramref name="culture"/>.
    /// </para>
    /// </summary>
    public static UmbracoBlockCapture Copy(UmbracoBlockCapture capture, JsonObject target, Func<string?, string?> culture, Func<Guid> newKey)
    {
        var keys = new Dictionary<Guid, Guid>();

        // Memoised, so one source key always maps to one new key. The layout item, its content and
        // settings entries, and its expose entries then all agree on the remade key.
        Guid Re(Guid key) => keys.TryGetValue(key, out var r) ? r : keys[key] = newKey();

        void Rekey(JsonObject item)
        {
            foreach (var member in (string[])["contentKey", "settingsKey"])
                if (KeyOf(item, member) is { } key) item[member] = Re(key).ToString("D");

            // The udi form is the content's address; a copy has none yet, and one
            // naming the source would point the next save at the wrong content.
            foreach (var member in (string[])["contentUdi", "settingsUdi"])
                if (item[member] is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    item[member] = null;

            if (item["areas"] is JsonArray areas)
                foreach (var area in areas.OfType<JsonObject>())
                    if (area["items"] is JsonArray items)
                        foreach (var nested in items.OfType<JsonObject>())
                            Rekey(nested);
        }

        JsonObject Entry(JsonObject entry, string member, bool values)
        {
            var copy = (JsonObject)entry.DeepClone();
            if (KeyOf(copy, member) is { } key) copy[member] = Re(key).ToString("D");

            // Each value's culture is mapped to the target's.
            if (values && copy["values"] is JsonArray vs)
                foreach (var v in vs.OfType<JsonObject>())
                    if (v["culture"] is JsonValue c && c.TryGetValue<string>(out var lang))
                        v["culture"] = culture(lang);

            return copy;
        }

        JsonObject ExposeEntry(JsonObject entry)
        {
            var copy = (JsonObject)entry.DeepClone();
            if (KeyOf(copy, "contentKey") is { } key) copy["contentKey"] = Re(key).ToString("D");

            // The expose culture always goes through the mapping, including when it is absent or
            // not a string; in those cases the mapping receives null.
            copy["culture"] = culture(copy["culture"] is JsonValue c && c.TryGetValue<string>(out var lang) ? lang : null);
            return copy;
        }

        var layoutItem = (JsonObject)capture.LayoutItem.DeepClone();
        Rekey(layoutItem);

        return AtEnd(target, capture with
        {
            LayoutItem = layoutItem,
            Content = [.. capture.Content.Select(e => new UmbracoCapturedEntry(0, Entry(e.Entry, "key", true)))],
            Settings = [.. capture.Settings.Select(e => new UmbracoCapturedEntry(0, Entry(e.Entry, "key", true)))],
            Expose = [.. capture.Expose.Select(e => new UmbracoCapturedEntry(0, ExposeEntry(e.Entry)))]
        });
    }

    /// <summary>A block's content key — the one of its layout item.</summary>
    public static Guid? ContentKeyOf(JsonObject item) => KeyOf(item, "contentKey");

    /// <summary>
    /// Every content key in a layout item's subtree, itself included — the membership an
    /// entry matches by. A descendant's entry is as much the footprint's as its own.
    /// </summary>
    public static IEnumerable<Guid> ContentKeysOf(JsonObject item) => KeysOf(item, "contentKey");

    public static IEnumerable<Guid> SettingsKeysOf(JsonObject item) => KeysOf(item, "settingsKey");

    /// <summary>The Guid in a named member, or null when it is absent.</summary>
    public static Guid? KeyOf(JsonObject json, string member) =>
        json[member] is JsonValue v && v.TryGetValue<string>(out var s) && Guid.TryParse(s, out var g) ? g : null;

    private static IEnumerable<Guid> KeysOf(JsonObject item, string member)
    {
        if (KeyOf(item, member) is { } key) yield return key;

        if (item["areas"] is not JsonArray areas) yield break;
        foreach (var area in areas.OfType<JsonObject>())
            if (area["items"] is JsonArray items)
                foreach (var nested in items.OfType<JsonObject>())
                    foreach (var nestedKey in KeysOf(nested, member)) yield return nestedKey;
    }

    /// <summary>
    /// Removes the matching entries and returns them with their indices, in ascending
    /// order — enough to put them back exactly where they were.
    /// </summary>
    private static IReadOnlyList<UmbracoCapturedEntry> TakeEntries(JsonObject value, string list, Func<JsonObject, bool> match)
    {
        // A missing or non-array list yields nothing taken and changes nothing.
        if (value[list] is not JsonArray array) return [];

        var taken = new List<UmbracoCapturedEntry>();
        for (var i = 0; i < array.Count; i++)
            if (array[i] is JsonObject o && match(o))
                taken.Add(new UmbracoCapturedEntry(i, o));

        // Remove from the highest index down, so each removal leaves the lower recorded indices
        // valid. With matches at 1 and 3, removing 1 first would shift the second match to 2, and
        // RemoveAt(3) would drop the wrong entry.
        for (var i = taken.Count - 1; i >= 0; i--)
            array.RemoveAt(taken[i].Index);

        return taken;
    }

    private static void PutEntries(JsonObject value, string list, IReadOnlyList<UmbracoCapturedEntry> entries)
    {
        // An empty capture list leaves the value untouched and creates no missing array.
        if (entries.Count == 0) return;

        var array = value[list] as JsonArray;
        if (array is null) value[list] = array = new JsonArray();

        // Insert in ascending order so each recorded index names the entry's final position.
        // Entries taken from 1 and 3 go back as: insert at 1, then insert at 3, which now comes
        // after the restored first one. The clamp appends any index past the current end.
        foreach (var e in entries.OrderBy(e => e.Index))
            array.Insert(Math.Clamp(e.Index, 0, array.Count), e.Entry.DeepClone());
    }

    /// <summary>
    /// The same entries added to the end and re-indexed from there, for carrying a
    /// footprint across documents — the indices ordered their own list, not the
    /// target's.
    /// </summary>
    private static IReadOnlyList<UmbracoCapturedEntry> AppendEntries(JsonObject value, string list, IReadOnlyList<UmbracoCapturedEntry> entries)
    {
        if (entries.Count == 0) return [];
        var start = (value[list] as JsonArray)?.Count ?? 0;
        // Indices count on from the target's current length. With three entries already there, two
        // carried entries get 3 and 4. A missing list starts at 0.
        return [.. entries.Select((e, i) => new UmbracoCapturedEntry(start + i, e.Entry))];
    }

    private static (JsonArray Array, int Index)? Find(JsonArray items, Guid contentKey)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is not JsonObject o) continue;

            // The search is depth first and returns the first match. If a key appears twice, the
            // earlier one in document order wins.
            if (ContentKeyOf(o) == contentKey) return (items, i);
            if (o["areas"] is not JsonArray areas) continue;

            foreach (var nested in areas.OfType<JsonObject>())
                if (nested["items"] is JsonArray a && Find(a, contentKey) is { } hit) return hit;
        }

        return null;
    }

    private static (UmbracoBlockSlotAddress Slot, int Index)? Scan(JsonArray items, UmbracoBlockSlotAddress slot, Guid contentKey)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is not JsonObject o) continue;

            if (ContentKeyOf(o) == contentKey) return (slot, i);
            // A host without a readable content key cannot be addressed as a slot owner, so its
            // areas are not searched here. Find still descends into them, so Where and Locate can
            // disagree for blocks under such a host.
            if (o["areas"] is not JsonArray areas || ContentKeyOf(o) is not { } owner) continue;

            foreach (var nested in areas.OfType<JsonObject>())
                if (nested["items"] is JsonArray a && KeyOf(nested, "key") is { } area &&
                    Scan(a, new UmbracoBlockSlotAddress(owner, area), contentKey) is { } hit) return hit;
        }

        return null;
    }
}
