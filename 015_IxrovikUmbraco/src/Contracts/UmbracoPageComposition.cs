/*
 * Decodes one document reply into editable block compositions. For each property of the document's
 * type, it takes block grid and block list values, and rich text values that carry a blocks object
 * with a layout. It parses and builds each value, then flattens it into slots that record which
 * items show at the locale and which block types may be added. A value that cannot be parsed or
 * built adds a sentence to Refusals and is skipped rather than thrown. Rebuild writes changed
 * values into a copy of the snapshot, decodes again through Of, and hands each changed property to
 * its fresh counterpart.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The decoded block composition of one reply — its property values and slots — and the rebuild
/// after a write to any of them.
/// </summary>
internal sealed class UmbracoPageComposition
{
    /// <summary>
    /// Private, so instances come only from Of, which Rebuild also calls.
    /// </summary>
    private UmbracoPageComposition(UmbracoItem document, string locale,
        IReadOnlyList<UmbracoCompositionProperty> properties, IReadOnlyList<UmbracoCompositionSlot> slots,
        IReadOnlyList<string> refusals)
    {
        Document = document;
        Locale = locale;
        Properties = properties;
        Slots = slots;
        Refusals = refusals;
    }

    public UmbracoItem Document { get; }
    public string Locale { get; }
    public IReadOnlyList<UmbracoCompositionProperty> Properties { get; }
    public IReadOnlyList<UmbracoCompositionSlot> Slots { get; }

    /// <summary>Block properties whose composition could not be decoded, each stated as a sentence.</summary>
    public IReadOnlyList<string> Refusals { get; }

    /// <summary>
    /// Keys compare case-insensitively, and the first slot wins if two keys match.
    /// </summary>
    public UmbracoCompositionSlot? Slot(string key) => Slots.FirstOrDefault(
        s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the slot holding an item with this key, or null when no slot holds it.
    /// </summary>
    public UmbracoCompositionSlot? SlotOf(Guid key) => Slots.FirstOrDefault(
        s => s.Items.Any(i => i.Key == key));

    /// <summary>
    /// Culture must match as well, so a null culture matches only an invariant property whose
    /// culture is also null.
    /// </summary>
    public UmbracoCompositionProperty? Property(string alias, string? culture) => Properties.FirstOrDefault(
        p => string.Equals(p.Alias, alias, StringComparison.OrdinalIgnoreCase)
             && string.Equals(p.Culture, culture, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decodes a reply document: every block/grid property's composition and every rich-text
    /// property's block value, with each composition led by the type's declared block settings.
    /// </summary>
    public static UmbracoPageComposition Of(UmbracoItem document, string? locale, string? defaultLocale,
        UmbracoTypeCatalog types)
    {
        ArgumentNullException.ThrowIfNull(document);
        var properties = new List<UmbracoCompositionProperty>();
        var slots = new List<UmbracoCompositionSlot>();
        var refusals = new List<string>();
        // With no snapshot or an unknown type, the result is empty but still carries the document
        // and locale.
        if (document.Snapshot is not { } atHead || types.Find(document.TypeId) is not { } info)
            return new UmbracoPageComposition(document, locale, properties, slots, refusals);

        foreach (var propertyType in info.Properties)
        {
            var dataType = types.DataType(propertyType.DataTypeId);
            if (dataType is null)
                continue;
            var editor = dataType.EditorAlias;
            var isGrid = editor == "Umbraco.BlockGrid";
            var isList = editor == "Umbraco.BlockList";
            var isRichText = UmbracoFieldKinds.Of(dataType).Role == UmbracoFieldRole.RichText;
            if (!isGrid && !isList && !isRichText)
                continue;

            // Invariant properties are looked up with a null culture, whatever the locale.
            var culture = propertyType.VariesByCulture ? locale : null;
            var stored = UmbracoBlockPlaces.StoredValue(document, propertyType.Alias, culture);
            // A JSON null or undefined counts as no value, so raw stays null.
            var raw = stored is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) }
                ? stored.Value.GetRawText() : (string?)null;
            JsonObject composition;
            if (!isGrid && !isList)
            {
                // Read-only: a rich text field with no block composition has nothing to offer.
                if (raw is null || JsonNode.Parse(raw) is not JsonObject rich
                    || rich["blocks"] is not JsonObject bare
                    || UmbracoBlockEdits.LayoutAliasOf(bare) is null)
                {
                    continue;
                }
                // Only the inner blocks object becomes the composition, while raw keeps the whole
                // rich text value.
                composition = bare;
            }
            else
            {
                // A missing value, or one that is not a JSON object, starts from the editor's
                // empty composition so slots can still be offered.
                composition = raw is not null && JsonNode.Parse(raw) is JsonObject parsed
                    ? parsed
                    : UmbracoBlockEdits.Empty(editor);
            }

            // Only grid and list have a block configuration; rich text gets null here.
            var configuration = isGrid || isList ? UmbracoBlockConfiguration.From(dataType) : null;
            var property = new UmbracoCompositionProperty(
                propertyType, culture, editor, configuration, composition, raw, !isGrid && !isList, stored.HasValue);
            // The property is added before parsing, so it stays in Properties even when its value
            // is refused below.
            properties.Add(property);

            // The composition node is serialized back to a JsonElement because TryParse reads
            // elements.
            if (!UmbracoBlockValue.TryParse(
                    JsonSerializer.SerializeToElement(composition), out var value, out var refusal))
            {
                refusals.Add($"'{propertyType.Name}' holds a block value that cannot be read ({refusal}).");
                continue;
            }

            // Rich text builds against a configuration with no block types and null limits.
            var doctype = configuration ?? new UmbracoBlockConfiguration(
                Array.Empty<UmbracoBlockTypeConfiguration>(), null, null, null);
            if (!UmbracoComposition.TryBuild(propertyType.Alias, culture, value, doctype,
                    out var built, out var refusal2))
            {
                refusals.Add($"'{propertyType.Name}': {refusal2!.Reason}");
                continue;
            }

            // What every item displays under this page's preview; exposes tied to a segment are
            // left out of the culture pins.
            var shownOf = new Dictionary<Guid, bool>();
            // Each content item's display state depends on whether its type varies and on the
            // cultures it is exposed under at this locale.
            foreach (var data in value.ContentData)
            {
                var varying = UmbracoBlockPlaces.ExposeVaries(
                    document.TypeId, data.ContentTypeKey, types);
                var pinned = value.Expose
                    .Where(e => e.ContentKey == data.Key && e.Segment is null)
                    .Select(e => e.Culture).ToArray();
                shownOf[data.Key] = UmbracoBlockPlaces.Shown(varying, pinned, locale, defaultLocale);
            }

            // Items not shown at this locale, so the slots beneath them can be skipped.
            var hidden = new HashSet<Guid>(shownOf.Where(s => !s.Value).Select(s => s.Key));
            foreach (var slot in built.Slots)
            {
                // A slot under a hidden block is not shown either: hidden propagates down the chain.
                if (slot.OwnerBlockKey is { } owner && (hidden.Contains(owner) || HiddenAbove(built, owner, hidden)))
                    continue;
                // An area slot resolves its area through the owner item's content type, found
                // among all built items, and that type's block configuration.
                var area = slot.AreaKey is { } areaKey
                    ? doctype.BlockType(built.Slots.SelectMany(s => s.Items).First(i => i.ContentKey == slot.OwnerBlockKey).ContentTypeKey)
                        ?.Areas.FirstOrDefault(a => a.Key == areaKey)
                    : null;
                // A rich text field offers no block types to add.
                IReadOnlyList<UmbracoBlockTypeConfiguration> addable = isRichText
                    ? Array.Empty<UmbracoBlockTypeConfiguration>()
                    : area is null ? doctype.AtRoot() : doctype.InArea(area);
                // Root slots get no owner name; an owner whose type is unknown is named "Block".
                var ownerName = slot.OwnerBlockKey is { } ownerKey
                    ? types.Find(built.Slots.SelectMany(s => s.Items).First(i => i.ContentKey == ownerKey).ContentTypeKey)?.Name ?? "Block"
                    : null;
                slots.Add(new UmbracoCompositionSlot(
                    slot.Key,
                    ownerName is null ? propertyType.Name : $"{propertyType.Name} › {ownerName} › {slot.AreaAlias}",
                    property,
                    slot.OwnerBlockKey is { } ownerBlock ? new UmbracoBlockSlotAddress(ownerBlock, slot.AreaKey) : UmbracoBlockSlotAddress.Root,
                    slot.Items.Select(i => new UmbracoSlotEntry(
                        i.ContentKey, i.ContentTypeKey, i.SettingsKey, shownOf.GetValueOrDefault(i.ContentKey))).ToArray(),
                    addable, Capacity(area is null ? doctype.Max : area.MaxAllowed), !isRichText, area));
            }
        }

        return new UmbracoPageComposition(document, locale, properties, slots, refusals);
    }

    /// <summary>
    /// Re-decodes after a write to any property, carrying the changed block values into the new
    /// baseline.
    /// </summary>
    public UmbracoPageComposition Rebuild(string? defaultLocale, UmbracoTypeCatalog types)
    {
        // Only changed block and grid properties are written back, because rich text compositions
        // are read-only here.
        var changed = Properties.Where(p => p.Changed && !p.IsRichText).ToArray();
        // Requires a snapshot. Stored values matching a changed property are replaced, while
        // segmented values are kept.
        var values = Document.Snapshot!.Values
            .Where(v => !changed.Any(p => Matches(p, v)))
            .Concat(changed.Select(p => new UmbracoValue(p.Alias, p.Culture, null, p.EditorAlias,
                JsonSerializer.SerializeToElement(p.Value))))
            .ToArray();
        // The with-expressions copy the document and snapshot, leaving this instance's Document
        // unchanged.
        var fresh = Of(Document with { Snapshot = Document.Snapshot with { Values = values } },
            Locale, defaultLocale, types);
        // Each fresh property that matches a changed one by alias and culture receives the old
        // property through Restate, so edits carry over.
        foreach (var property in fresh.Properties)
        {
            var old = changed.FirstOrDefault(p => string.Equals(p.Alias, property.Alias, StringComparison.OrdinalIgnoreCase)
                                                  && string.Equals(p.Culture, property.Culture, StringComparison.OrdinalIgnoreCase));
            if (old is not null)
                property.Restate(old);
        }
        return fresh;
    }

    // A child inside an ancestor hidden at this culture is not shown — walk the composition's
    // recorded owners for that inherited display state.
    private static bool HiddenAbove(UmbracoComposition composition, Guid owner, HashSet<Guid> hidden)
    {
        // The walk climbs from the slot holding the owner up through owners until it reaches a
        // root slot. For example, if C sits in B and B sits in a hidden A, starting at B finds A
        // and returns true.
        var current = composition.SlotOf(owner);
        while (current?.OwnerBlockKey is { } up)
        {
            if (hidden.Contains(up))
                return true;
            current = composition.SlotOf(up);
        }
        return false;
    }

    /// <summary>
    /// Zero or a negative maximum means no limit: Capacity(0) is null and Capacity(5) is 5.
    /// </summary>
    private static int? Capacity(int? max) => max is > 0 ? max : null;

    /// <summary>
    /// Segmented values never match, so Rebuild leaves them in place.
    /// </summary>
    internal static bool Matches(UmbracoCompositionProperty property, UmbracoValue value) =>
        string.Equals(property.Alias, value.Alias, StringComparison.OrdinalIgnoreCase)
        && string.Equals(property.Culture, value.Culture, StringComparison.OrdinalIgnoreCase)
        && value.Segment is null;
}
