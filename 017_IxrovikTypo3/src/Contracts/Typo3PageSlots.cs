using System.Globalization;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// The slots of one TYPO3 page as a composition holds them: the page's columns (its backend
/// layout's, or the columns TYPO3 answered with when it has none), the columns of each container
/// element on it, and the collection of each element that owns child records. Each slot lists
/// its elements in TYPO3's order.
/// </summary>
internal sealed class Typo3PageSlots
{
    /// <summary>What a slot is: a column content elements are placed in, or an element's collection of child records.</summary>
    internal enum SlotKind
    {
        Column,
        Collection,
    }

    /// <summary>One placed record: its address and its type (the element's CType; empty for a collection child).</summary>
    internal sealed record Entry(RecordAddress Address, string Type);

    /// <summary>
    /// One slot. A column names its <see cref="Column"/> (with its container for a container's
    /// column) and the types it allows; a collection names its owner element, its field and its
    /// child table.
    /// </summary>
    internal sealed record Slot(
        string Key,
        string Name,
        SlotKind Kind,
        IReadOnlyList<Entry> Entries,
        int? Capacity,
        RecordAddress? Owner = null,
        CompositionColumn? Column = null,
        string? Field = null,
        string? ChildTable = null,
        IReadOnlyList<string>? Allowed = null,
        IReadOnlyList<string>? Disallowed = null)
    {
        /// <summary>
        /// Whether the column takes an element of <paramref name="type"/>: no allowed list or one
        /// naming it, and no disallowed list naming it. A collection takes its child table's
        /// records whatever their type.
        /// </summary>
        public bool Takes(string type) =>
            Kind == SlotKind.Collection
            || ((Allowed is not { Count: > 0 } allowed || allowed.Contains(type, StringComparer.Ordinal))
                && (Disallowed is not { } disallowed || !disallowed.Contains(type, StringComparer.Ordinal)));
    }

    private Typo3PageSlots(IReadOnlyList<Slot> slots) => Slots = slots;

    /// <summary>Every slot of the page: its columns first, then each container's columns and each collection, in element order.</summary>
    public IReadOnlyList<Slot> Slots { get; }

    /// <summary>The slot a key names, ignoring case; null when the page has none of that key.</summary>
    public Slot? Find(string? key) =>
        key is null ? null : Slots.FirstOrDefault(slot => string.Equals(slot.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>The slot an element is placed in and its index there; null when no slot holds it.</summary>
    public (Slot Slot, int Index)? SlotOf(RecordAddress element)
    {
        foreach (var slot in Slots)
        {
            for (var index = 0; index < slot.Entries.Count; index++)
            {
                if (slot.Entries[index].Address.Equals(element))
                {
                    return (slot, index);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The slots of a page's coordinate under its backend layout. <paramref name="ownerOf"/>
    /// gives the coordinate of an element that owns a collection (null when it was not read, so
    /// its collection lists nothing); <paramref name="instanceKeyOf"/> names an element in the
    /// keys of the slots it owns.
    /// </summary>
    public static Typo3PageSlots Of(
        CoordinateAnswer coordinate, Typo3Schema schema, SchemaLayout? layout,
        Func<RecordAddress, CoordinateAnswer?> ownerOf, Func<RecordAddress, string> instanceKeyOf)
    {
        ArgumentNullException.ThrowIfNull(coordinate);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(ownerOf);
        ArgumentNullException.ThrowIfNull(instanceKeyOf);
        var answered = coordinate.Composition?.Slots ?? [];
        var slots = new List<Slot>();

        // The page's own columns: the layout's, then any column TYPO3 answered elements in that
        // the layout does not declare, so no placed element is left out.
        var columns = (layout?.Columns ?? []).ToList();
        if (columns.Count == 0)
        {
            columns.Add(new SchemaColumn(0, "Main", [], [], null));
        }
        foreach (var colPos in answered.Where(slot => slot.Container == 0).Select(slot => slot.ColPos).Distinct())
        {
            if (columns.All(column => column.ColPos != colPos))
            {
                columns.Add(new SchemaColumn(colPos, "Column " + colPos.ToString(CultureInfo.InvariantCulture), [], [], null));
            }
        }
        foreach (var column in columns)
        {
            slots.Add(ColumnSlot(ColumnKey(column.ColPos), column, EntriesOf(answered, 0, column.ColPos), null));
        }

        // Each element's own slots, walked in the order the elements are placed: a container's
        // columns, then the collections the element owns.
        var containers = schema.Answer.Containers ?? [];
        var collections = (schema.Answer.Collections ?? []).Where(collection => collection.Table == "tt_content").ToArray();
        var seen = new HashSet<RecordAddress>();
        foreach (var element in answered.SelectMany(slot => slot.Elements ?? []))
        {
            if (element.Table != "tt_content" || !RecordAddress.IsUid(element.Uid))
            {
                continue;
            }
            var address = RecordAddress.Of(element.Table, element.Uid);
            if (!seen.Add(address))
            {
                continue;
            }
            var owner = instanceKeyOf(address);
            if (containers.FirstOrDefault(container => container.Type == element.Type) is { } container)
            {
                foreach (var column in container.Columns ?? [])
                {
                    slots.Add(ColumnSlot(owner + ":" + ColumnKey(column.ColPos), column,
                        EntriesOf(answered, element.Uid, column.ColPos), address));
                }
            }
            foreach (var collection in collections.Where(collection => collection.Type is null || collection.Type == element.Type))
            {
                var children = ownerOf(address)?.Owned?.GetValueOrDefault(collection.Field) ?? [];
                slots.Add(new Slot(
                    owner + ":" + collection.Field,
                    schema.Table("tt_content")?.Fields?.GetValueOrDefault(collection.Field)?.Label is { Length: > 0 } label ? label : collection.Field,
                    SlotKind.Collection,
                    children.Where(child => child.Table == collection.Child && RecordAddress.IsUid(child.Uid))
                        .Select(child => new Entry(RecordAddress.Of(child.Table, child.Uid), "")).ToArray(),
                    collection.Maxitems,
                    Owner: address,
                    Field: collection.Field,
                    ChildTable: collection.Child));
            }
        }
        return new Typo3PageSlots(slots);
    }

    private static string ColumnKey(int colPos) => "col-" + colPos.ToString(CultureInfo.InvariantCulture);

    private static Slot ColumnSlot(string key, SchemaColumn column, IReadOnlyList<Entry> entries, RecordAddress? container) =>
        new(key, column.Name, SlotKind.Column, entries, column.Maxitems,
            Owner: container,
            Column: new CompositionColumn(column.ColPos, container?.Uid),
            Allowed: column.Allowed,
            Disallowed: column.Disallowed);

    /// <summary>The elements TYPO3 answered in one column of one container (0 for the page itself), in order.</summary>
    private static IReadOnlyList<Entry> EntriesOf(IReadOnlyList<CompositionSlotAnswer> answered, long container, int colPos) =>
        answered.Where(slot => slot.Container == container && slot.ColPos == colPos)
            .SelectMany(slot => slot.Elements ?? [])
            .Where(element => RecordAddress.IsTable(element.Table) && RecordAddress.IsUid(element.Uid))
            .Select(element => new Entry(RecordAddress.Of(element.Table, element.Uid), element.Type ?? ""))
            .ToArray();
}
