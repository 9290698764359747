/*
 * Builds the slot layout of a Contentful page for composition, and maps placement keys back to the
 * slot and link they came from. The page type's slot fields come first. The tree then goes
 * breadth-first into the entries placed in those slots, down to a fixed depth. Each slot becomes a
 * CompositionSlot carrying its placed components, its offered component types and per-placement
 * instance keys. Entry headers, entry data and thumbnail addresses are read through delegates,
 * which are either bound to an item provider and acting subject or passed in directly. Nested
 * slots get an owner suffix on their placeholder key, which ResolveSlot and Locate parse back into
 * an owner and field.
 */
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;
internal sealed partial class ContentfulPageSlots
{
    internal const string OfferGroup = "Contentful";
        /// <summary>
        /// Number of breadth-first passes Tree makes below the page's own slots. With 4, slots
        /// owned by entries up to four levels below the page are listed, and entries placed in the
        /// deepest of those are not expanded.
        /// </summary>
        private const int NestingDepth = 4;
    private readonly ContentRef _page;
    private readonly Guid _pageId;
    private readonly string _language;
    private readonly ContentfulItemProvider _itemProvider;
    private readonly ActingSubject _actor;
    private readonly CdaContentType _pageType;
    private readonly ContentfulSpaceSnapshot _snapshot;
    private readonly ContentfulOptions _options;
    private readonly Func<Guid, ContentItemHeader?> _header;
    private readonly Func<Guid, string, int, ContentItemData?> _data;
    private readonly Func<IReadOnlyCollection<string>, IReadOnlyDictionary<string, string>?>? _thumbnailAddresses;
    /// <summary>
    /// Filled on first use by the Locales property and reused for every later cell resolution.
    /// </summary>
    private ContentfulSlotLocales? _locales;

        /// <summary>
        /// Binds all three delegates to the provider with the given actor, so every header, data
        /// and thumbnail read runs as that subject.
        /// </summary>
        internal ContentfulPageSlots(ContentRef page, ContentfulItemProvider itemProvider, CdaContentType pageType, ActingSubject actor)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(itemProvider);
        ArgumentNullException.ThrowIfNull(pageType);
        ArgumentNullException.ThrowIfNull(actor);
        _page = page;
        _pageId = page.ItemId;
        _language = page.Locale;
        _itemProvider = itemProvider;
        _actor = actor;
        _pageType = pageType;
        _snapshot = itemProvider.Snapshot;
        _options = itemProvider.Options;
        _header = id => itemProvider.HeaderOf(actor, id);
        _data = (id, locale, version) => itemProvider.ItemDataOf(actor, id, locale, version);
        _thumbnailAddresses = ids => itemProvider.TypeThumbnailAddresses(actor, ids);
    }

    /// <summary>
    /// Takes the lookups as delegates directly. When thumbnailAddresses is null, OffersOf skips the
    /// thumbnail request.
    /// </summary>
    internal ContentfulPageSlots(ContentRef page, CdaContentType pageType, ContentfulSpaceSnapshot snapshot, ContentfulOptions options, Func<Guid, ContentItemHeader?> header, Func<Guid, string, int, ContentItemData?> data, Func<IReadOnlyCollection<string>, IReadOnlyDictionary<string, string>?>? thumbnailAddresses = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        _page = page;
        _pageId = page.ItemId;
        _language = page.Locale;
        _pageType = pageType ?? throw new ArgumentNullException(nameof(pageType));
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _header = header ?? throw new ArgumentNullException(nameof(header));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _thumbnailAddresses = thumbnailAddresses;
    }

    /// <summary>
    /// When pageCells is given, page-level slot contents come from those cells, and entries without
    /// a header become "Unavailable" placeholders. Without pageCells, such entries are dropped by
    /// OfType. The keys array is parallel to tree, one row per slot and one key per id.
    /// </summary>
    internal IReadOnlyList<CompositionSlot> Compose(
        IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell>? pageCells,
        IReadOnlyDictionary<Guid, string>? unavailable,
        bool canEdit)
    {
        var tree = Tree(pageCells);
        // Offers are only computed for editors; otherwise every slot gets null offers.
        var offers = canEdit ? OffersOf(tree.Select(slot => (slot.Owner, slot.Field, slot.Key))) : null;
        // An empty map makes PlacedOrUnavailable fall back to its generic "does not hold it" text.
        var paired = unavailable ?? new Dictionary<Guid, string>();
        var keys = PlacementKeys(tree);
        return [.. tree.Select((slot, slotIndex) =>
        {
            return new CompositionSlot(
                key: slot.Key,
                displayName: slot.Key,
                components: [.. slot.Ids.Select((id, index) => pageCells != null ? PlacedOrUnavailable(id, keys[slotIndex][index], paired) : Placed(id, keys[slotIndex][index])).OfType<PlacedComponent>()],
                canEdit: canEdit,
                offers: offers?[slot.Key],
                capacity: SlotModel.HoldsOne(slot.Field) ? 1 : null,
                ownerInstanceKey: slot.Owner.Id == _pageId ? null : ContentfulPlacementKey.First(slot.Owner.Id),
                field: new CompositionSlotField(EntryRef(slot.Owner.Id), ContentfulIds.TemplateField(slot.Owner.Type.Sys.Id, slot.Field.Id)),
                isShared: !slot.Field.Localized,
                origin: slot.Origin,
                originLocale: slot.Origin == FieldValueOrigin.OtherLocale ? slot.OriginLocale : null);
        })];
    }

    /// <summary>
    /// The list is ordered page slots first, then each deeper level in turn. PlacementKeys and
    /// Locate both depend on this order.
    /// </summary>
    private List<ViewSlot> Tree(IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell>? pageCells)
    {
        var slots = new List<ViewSlot>();
        var page = new Owner(_pageId, _pageType);
        foreach (var field in SlotModel.GetSlotFields(_pageType, _options))
        {
            if (pageCells != null)
            {
                // Cells are matched to fields by ordinal id. A field with no cell still gets a
                // slot, with no ids and the Missing state.
                var cell = pageCells.FirstOrDefault(candidate => string.Equals(candidate.Field.Id, field.Id, StringComparison.Ordinal));
                slots.Add(new ViewSlot(page, field, SlotModel.PlaceholderKeyFor(field, _options), cell?.Ids ?? [], cell?.Origin ?? FieldValueOrigin.None, cell?.OriginLocale, cell?.State ?? ContentfulCellState.Missing));
            }
            else
            {
                slots.Add(ViewSlotOf(page, field, SlotModel.PlaceholderKeyFor(field, _options)));
            }
        }

        // Seeding with the page id keeps a page that is placed inside itself from being expanded.
        // Each entry is expanded only once, even when it sits in several slots.
        var entered = new HashSet<Guid> { _pageId };
        var read = 0;
        // read and length bound a window, so each pass only scans the slots added by the previous
        // pass.
        for (var depth = 0; depth < NestingDepth; depth++)
        {
            var length = slots.Count;
            for (var index = read; index < length; index++)
            {
                foreach (var blockId in slots[index].Ids)
                {
                    if (!entered.Add(blockId))
                    {
                        continue;
                    }

                    // Entries with no header, no known content type, or a page type get no slots
                    // of their own.
                    var header = _header(blockId);
                    if (header == null)
                    {
                        continue;
                    }

                    var type = _snapshot.GetContentTypeForTemplate(header.TemplateId);
                    if (type == null || ContentfulSpaceSnapshot.IsPageType(type, _options))
                    {
                        continue;
                    }

                    var owner = new Owner(blockId, type);
                    foreach (var field in SlotModel.GetSlotFields(type, _options))
                    {
                        slots.Add(ViewSlotOf(owner, field, NestedKey(field, blockId)));
                    }
                }
            }

            // Stops before the depth limit once a pass adds no slots.
            if (slots.Count == length)
            {
                break;
            }

            read = length;
        }

        return slots;
    }

    /// <summary>
    /// The first appearance of an entry anywhere in the tree gets a First key; every later
    /// appearance gets a Later key with the slot key and its count within that slot. Example:
    /// A=[x,y,x], B=[x] gives A: First(x), First(y), Later(x,A,1) and B: Later(x,B,0).
    /// </summary>
    private static string[][] PlacementKeys(IReadOnlyList<ViewSlot> slots)
    {
        var seen = new HashSet<Guid>();
        return [.. slots.Select(slot =>
        {
            var inSlot = new Dictionary<Guid, int>();
            return slot.Ids.Select(id =>
            {
                var occurrence = inSlot.GetValueOrDefault(id);
                inSlot[id] = occurrence + 1;
                return seen.Add(id) ? ContentfulPlacementKey.First(id) : ContentfulPlacementKey.Later(id, slot.Key, occurrence);
            }).ToArray();
        })];
    }

        /// <summary>
        /// The map is keyed case-insensitively, so slot keys differing only in case share one
        /// entry, and the last one written wins. All distinct offered type ids are sent to the
        /// thumbnail delegate in one call.
        /// </summary>
        private Dictionary<string, IReadOnlyList<ComponentTypeOffer>> OffersOf(IEnumerable<(Owner Owner, CdaContentTypeField Field, string Key)> slots)
    {
        var offers = new Dictionary<string, IReadOnlyList<ComponentTypeOffer>>(StringComparer.OrdinalIgnoreCase);
        var thumbnails = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (owner, slot, key) in slots)
        {
            var allowed = OfferedTypes(owner, slot);
            foreach (var type in allowed)
            {
                thumbnails.Add(type.Sys.Id);
            }

            offers[key] = allowed.Select(type =>
            {
                var template = ContentfulIds.Template(type.Sys.Id).ToString("D");
                // When a type has a blank name, the offer is labelled with its template id
                // instead.
                return new ComponentTypeOffer(template, string.IsNullOrWhiteSpace(type.Name) ? template : type.Name, OfferGroup);
            }).ToList();
        }

        if (thumbnails.Count > 0)
        {
            _thumbnailAddresses?.Invoke(thumbnails.ToList());
        }

        return offers;
    }

    /// <summary>
    /// A single-link field that already holds an entry offers nothing. Otherwise the offer covers
    /// every non-page type: those in the field's allowed list when it has entries, or else every
    /// type except the page's own type instance. Types are de-duplicated by sys id, keeping the
    /// first.
    /// </summary>
    private IReadOnlyList<CdaContentType> OfferedTypes(Owner owner, CdaContentTypeField slot)
    {
        if (SlotModel.HoldsOne(slot) && ReadSlotIds(owner, slot).Count > 0)
        {
            return [];
        }

            var allowed = SlotModel.LinkContentTypes(slot, StringComparer.OrdinalIgnoreCase);
            return [.. _snapshot.ContentTypes
                .Where(type => !ContentfulSpaceSnapshot.IsPageType(type, _options))
                .Where(type => allowed is { Count: > 0 } ? allowed.Contains(type.Sys.Id) : !ReferenceEquals(type, _pageType))
                .GroupBy(type => type.Sys.Id, StringComparer.Ordinal)
                .Select(group => group.First())];
        }

    /// <summary>
    /// Placeholder keys that do not resolve to an owner and slot field yield no offers.
    /// </summary>
    private IReadOnlyList<CdaContentType> OfferedTypes(string? placeholderKey)
    {
        var (owner, slot, _) = ResolveSlot(placeholderKey);
        return owner.HasValue && slot != null ? OfferedTypes(owner.Value, slot) : [];
    }

    /// <summary>
    /// The unavailable map's text, when present, replaces the whole default reason after
    /// "Unavailable entry ".
    /// </summary>
    private PlacedComponent? PlacedOrUnavailable(Guid blockId, string instanceKey, IReadOnlyDictionary<Guid, string> unavailable)
    {
        var placed = Placed(blockId, instanceKey);
        if (placed != null)
        {
            return placed;
        }
        var limitation = unavailable.GetValueOrDefault(blockId);
        var id = ContentfulIds.Format(blockId);
        return new PlacedComponent(instanceKey, id, "Unavailable entry " + (limitation ?? id + ": this store does not hold it"), null, null, null);
    }

    /// <summary>
    /// Returns null when the entry has no header. The display name falls back from the header name,
    /// to the type name (from the content type or the template node), to the formatted id.
    /// componentKey falls back to the formatted id when the template id is empty.
    /// </summary>
    internal PlacedComponent? Placed(Guid blockId, string? instanceKey = null)
    {
        var header = _header(blockId);
        if (header == null)
        {
            return null;
        }

        var typeName = _snapshot.GetContentTypeForTemplate(header.TemplateId)?.Name ?? _snapshot.GetNode(header.TemplateId)?.Name;
        var fallbackKey = ContentfulIds.Format(blockId);
        return new PlacedComponent(
            instanceKey: instanceKey ?? fallbackKey,
            componentKey: header.TemplateId == Guid.Empty ? fallbackKey : header.TemplateId.ToString("D"),
            displayName: !string.IsNullOrWhiteSpace(header.Name) ? header.Name : !string.IsNullOrWhiteSpace(typeName) ? typeName : fallbackKey,
            dataSource: EntryRef(blockId),
            typeName: string.IsNullOrWhiteSpace(typeName) ? null : typeName);
    }

    /// <summary>
    /// Unlike Placed, this never returns null: an unknown entry uses its formatted id as instance
    /// key, component key and display name.
    /// </summary>
    private PlacedComponent PlacedAlways(Guid blockId)
    {
        var id = ContentfulIds.Format(blockId);
        return Placed(blockId) ?? new PlacedComponent(id, id, id, null, null, null);
    }

    /// <summary>
    /// Nested entries are addressed in the page's store and language, unversioned.
    /// </summary>
    private ContentRef EntryRef(Guid itemId)
        => new(_page.StoreId, itemId, _language, VersionSelector.Unversioned);

    /// <summary>
    /// ResolveSlot finds the owner by searching for "_{" and parsing what follows the underscore.
    /// The two only pair up when the formatted id starts with a brace.
    /// </summary>
    private string NestedKey(CdaContentTypeField field, Guid ownerId)
        => SlotModel.PlaceholderKeyFor(field, _options) + "_" + ContentfulIds.Format(ownerId);

    /// <summary>
    /// Returns all nulls for an empty key, or for an owner suffix whose entry has no header or
    /// content type. When the owner resolves but no field matches, it returns the owner and the
    /// stripped placeholder with a null field. suffixMark &gt; 0 requires at least one character
    /// before the suffix.
    /// </summary>
    private (Owner? Owner, CdaContentTypeField? Field, string? PlaceholderKey) ResolveSlot(string? placeholderKey)
    {
        if (string.IsNullOrEmpty(placeholderKey))
        {
            return (null, null, null);
        }

        var owner = new Owner(_pageId, _pageType);
        var placeholder = placeholderKey;
        var suffixMark = placeholderKey.IndexOf("_{", StringComparison.Ordinal);
        if (suffixMark > 0 && ContentfulIds.TryParse(placeholderKey[(suffixMark + 1)..]) is { } ownerId)
        {
            var header = _header(ownerId);
            if (header == null)
            {
                return (null, null, null);
            }

            var ownerType = _snapshot.GetContentTypeForTemplate(header.TemplateId);
            if (ownerType == null)
            {
                return (null, null, null);
            }

            owner = new Owner(ownerId, ownerType);
            placeholder = placeholderKey[..suffixMark];
        }

        var slot = SlotModel.SlotForPlaceholder(owner.Type, placeholder, _options);
        return slot == null ? (owner, null, placeholder) : (owner, slot, placeholderKey);
    }

    /// <summary>
    /// The error lists only the page's own top-level placeholder keys, not nested ones.
    /// </summary>
    private (Owner Owner, CdaContentTypeField Field, string PlaceholderKey) RequireSlot(string? placeholderKey)
    {
        var (owner, slot, key) = ResolveSlot(placeholderKey);
        return owner.HasValue && slot != null
            ? (owner.Value, slot, key!)
            : throw new InvalidOperationException($"'{placeholderKey}' is not a slot (reference-array field) of this page. Available: {string.Join(", ", SlotModel.GetSlotFields(_pageType, _options).Select(field => SlotModel.PlaceholderKeyFor(field, _options)))}.");
    }

    private List<Guid> ReadSlotIds(Owner owner, CdaContentTypeField slot)
        => ResolveSlotCell(owner, slot)?.SysIds.Select(ContentfulIds.Entry).ToList() ?? [];

    /// <summary>
    /// Returns null when the owner has no header or no raw fields in the snapshot. Otherwise the
    /// cell is resolved against the page language and the space's locale facts.
    /// </summary>
    private ContentfulResolvedCell? ResolveSlotCell(Owner owner, CdaContentTypeField slot)
    {
        if (_header(owner.Id) == null)
        {
            return null;
        }

        var fields = _snapshot.RawFieldsOf(owner.Id);
        return fields == null ? null : ContentfulSlotCells.Resolve(fields, slot, Locales);
    }

    private ViewSlot ViewSlotOf(Owner owner, CdaContentTypeField field, string key)
    {
        var cell = ResolveSlotCell(owner, field);
        return cell != null
            ? new ViewSlot(owner, field, key, [.. cell.SysIds.Select(ContentfulIds.Entry)], cell.Origin, cell.OriginLocale, cell.State)
            : new ViewSlot(owner, field, key, [], FieldValueOrigin.None, null, ContentfulCellState.Missing);
    }

    private ContentfulSlotLocales Locales => _locales ??= new(_language, ContentfulLocaleFacts.Of(_snapshot));

    /// <summary>
    /// A First key matches the first slot in tree order that contains the entry, at occurrence 0. A
    /// Later key is decided by the first slot whose key matches case-insensitively. Example:
    /// Later(x,A,1) against A=[x,y,x] finds 2 occurrences and returns index 1, while Later(x,A,2)
    /// returns null.
    /// </summary>
    private (Owner Owner, CdaContentTypeField Field, string Key, int Occurrence)? Locate(
        ContentfulPlacementKey key, IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell>? pageCells = null)
    {
        foreach (var slot in Tree(pageCells))
        {
            if (!key.IsFirst && !string.Equals(slot.Key, key.SlotKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var occurrences = slot.Ids.Count(id => id == key.Entry);
            if (key.IsFirst && occurrences > 0)
            {
                return (slot.Owner, slot.Field, slot.Key, 0);
            }

            if (!key.IsFirst)
            {
                return occurrences <= key.Occurrence ? null : (slot.Owner, slot.Field, slot.Key, key.Occurrence);
            }
        }

        return null;
    }

        /// <summary>
        /// A Later key names its slot, so the link carries the field id and occurrence. A First key
        /// is located in the tree; when it is not found, the owner defaults to the page, and the
        /// link has no field and occurrence 0.
        /// </summary>
        private OwnedLink LinkOf(ContentfulPlacementKey key)
    {
        if (!key.IsFirst)
        {
            var (owner, slot) = RequireWritableSlot(key.SlotKey);
            return new OwnedLink(owner, new ContentfulItemProvider.ContentfulPageLink(key.Entry, slot.Id, key.Occurrence));
        }

        var located = Locate(key);
        return new OwnedLink(located?.Owner ?? new Owner(_pageId, _pageType), new ContentfulItemProvider.ContentfulPageLink(key.Entry, null, 0));
    }

    /// <summary>
    /// Turns parsed keys into links in the order ParsePlacementKeys yields them.
    /// </summary>
    private List<OwnedLink> LinksOf(IReadOnlyList<string> instanceKeys)
        => [.. ParsePlacementKeys(instanceKeys).Select(LinkOf)];

    internal const string DuplicateNamePrefix = "Copy of ";

        internal const string NestedWithoutOwnerStateReason = "This change was made inside a component's own slot and recorded before the state it left that component in was kept with it, so undoing or redoing it cannot tell whether somebody changed that slot since. Nothing was changed; make the change again by hand instead.";
}
