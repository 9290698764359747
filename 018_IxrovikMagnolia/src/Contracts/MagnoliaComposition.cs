using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Magnolia's <see cref="IContentComposition"/>, read from the page tree the provider already reads.
///
/// A page's areas are its slots, and each slot lists the components placed in it, in order, with
/// the component templates it offers. A page's list parts stand as slots of their own.
///
/// A Magnolia component carries its own fields, so it is placed with an add and never compounded:
/// no content is made beside it. A Magnolia list takes its entries one at a time, so nothing is
/// pasted into it.
/// </summary>
internal sealed partial class MagnoliaComposition : IContentComposition
{
    internal const string NoPersonReason = "Magnolia is edited only as your own linked Magnolia user; open this item in your own view.";
    internal const string WriteDeniedReason = "Your Magnolia user may read this page but not change its components; ask a Magnolia administrator for write access, or edit it in Magnolia.";
    internal const string CompoundReason = "A Magnolia component carries its own fields: it is placed with an add, and no content is made beside it. Nothing was changed.";
    internal const string NoTemplate = "ixrovik:no-template";
    internal const string PasteIntoListReason = "A Magnolia list takes its entries one at a time: add an entry to it instead of pasting into it. Nothing was changed.";
    private const string NothingChanged = "Nothing was changed.";

    private readonly MagnoliaStoreReads _reads;
    private readonly MountReader _reader;
    private readonly MagnoliaWrites _writes;
    private readonly ContentChangeFeed? _changes;

    internal MagnoliaComposition(
        MagnoliaStoreReads reads,
        MountReader reader,
        MagnoliaWrites writes,
        ContentChangeFeed? changes)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _changes = changes;
    }

    internal string StoreId => _reads.StoreId;

    public async Task<CompositionView?> LoadCompositionAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (!Addressable(reference)) return null;
        var page = await PageAsync(reference.ItemId, cancellationToken).ConfigureAwait(false);
        if (page is null) return null;
        var tree = await _reads.ItemTreeAsync(_reader, page.Address, [], cancellationToken).ConfigureAwait(false);
        return tree is null ? null : View(reference, tree);
    }

    public Task<CompositionContentPlan> PrepareCompoundContentAsync(CompositionContentPreparation request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Preparing compound content is refused with an exception, while creating it below returns
        // a rejection outcome. Either way, nothing is written.
        throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, CompoundReason);
    }

    public Task<MutationOutcome> CreateCompoundComponentAsync(CompositionCompoundCreate request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult<MutationOutcome>(
            new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, CompoundReason, null));
    }

    internal CompositionView View(ContentRef reference, MagnoliaItemTree tree)
    {
        var page = tree.Page;
        var exact = Exact(reference, page);
        var revision = MagnoliaItemRevision.Of(page.Record);
        // Having no linked person is reported before missing write access, and missing write
        // access before a missing revision. Only the first reason that applies is shown.
        var denial = _reader.Reads
            ? page.Record.Access is { Write: true } ? null : WriteDeniedReason
            : NoPersonReason;
        if (denial is null && revision?.Composition is null)
        {
            // A page without its composition revision cannot be written back without the fence a
            // write depends on.
            denial = "Magnolia answered this page without its composition revision, so a change could not be fenced; reload it.";
        }

        var slots = MagnoliaPageSlots.Of(tree, _reads.Schema);
        // Instance keys are compared without case, matching the comparisons on owner keys and list
        // entries.
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plans = new List<(MagnoliaPageSlots.Slot Slot, IReadOnlyList<PlacedComponent> Components)>();
        foreach (var slot in slots.Slots)
        {
            var components = new List<PlacedComponent>();
            foreach (var record in slot.Components)
            {
                var component = Placed(record, tree, exact.Locale);
                if (component is null) continue; // a component the tree holds no binding for is left out
                components.Add(component);
                placed.Add(component.InstanceKey);
            }

            plans.Add((slot, components));
        }

        var editable = denial is null;
        var result = plans
            // A slot owned by a component is kept only when that component was placed.
            .Where(entry => entry.Slot.OwnerInstanceKey is null || placed.Contains(entry.Slot.OwnerInstanceKey))
            .Select(entry => new CompositionSlot(
                entry.Slot.Key, MagnoliaTypeCatalog.NameOf(entry.Slot.AreaName), entry.Components,
                editable && entry.Slot.PlacesComponents,
                entry.Slot.Offers.Distinct(StringComparer.OrdinalIgnoreCase).Select(Offer),
                entry.Slot.Capacity,
                entry.Slot.PlacesComponents,
                entry.Slot.OwnerInstanceKey))
            .ToList();
        // Part slots come after the area slots because their owner check needs every placed
        // component in the set already. PartSlots also adds its own placements to that set while
        // AddRange enumerates it.
        result.AddRange(PartSlots(tree, exact.Locale, placed, editable));
        // The token is given only when editing is allowed. Editing is allowed only when no denial
        // was set, and that means the composition revision was present.
        return new CompositionView(exact, result, editable ? revision!.ToToken() : null, denial, null);
    }

    private PlacedComponent? Placed(NodeRecord record, MagnoliaItemTree tree, string locale)
    {
        // The binding is looked up by the page's workspace and the component's uuid. A record
        // whose address does not parse counts as unbound.
        if (!NodeAddress.TryParse(tree.Page.Workspace + ":" + record.Uuid, out var address)
            || !tree.Bindings.TryGetValue(address, out var id))
        {
            return null;
        }

        // A component without a template still gets a stable key and a readable name, so it is
        // shown rather than dropped.
        var template = string.IsNullOrEmpty(record.Template) ? NoTemplate : record.Template!;
        return new PlacedComponent(MagnoliaPageSlots.InstanceKeyOf(record.Uuid), ComponentKeyOf(template),
            TypeName(template),
            new ContentRef(_reads.StoreId, id, locale, VersionSelector.Unversioned).WithNativeId(address.ToString()));
    }

    private ComponentTypeOffer Offer(string template) =>
        new(ComponentKeyOf(template), TypeName(template));

    internal static string ComponentKeyOf(string template) =>
        MagnoliaItemIds.Type(template).ToString("D");

    internal string? TemplateOf(string componentKey) =>
        Guid.TryParse(componentKey, out var id) && _reads.Types.Find(id) is { Template: not null } type ? type.Key : null;

    internal string TypeName(string template) =>
        template == NoTemplate
            ? "Component without a template"
            : _reads.Types.Find(template)?.Name ?? MagnoliaTypeCatalog.NameOf(template);

    private async Task<MagnoliaNode?> PageAsync(Guid id, CancellationToken cancellationToken)
    {
        // A workspace root is never treated as a page, even before it is read.
        if (_reads.Roots.IsRoot(id)) return null;
        var node = await _reads.NodeAsync(_reader, id, cancellationToken).ConfigureAwait(false);
        // Only page nodes have a composition; any other kind of node gives no view.
        return node is { Kind: MagnoliaNodeKind.Page } ? node : null;
    }

    private ContentRef Exact(ContentRef reference, MagnoliaNode page) =>
        reference.WithVersion(VersionSelector.Unversioned).WithNativeId(page.Address.ToString());

    private bool Addressable(ContentRef reference) =>
        ContentRefGate.Serves(_reads.StoreId, reference)
        && _reads.Schema.Declares(reference.Locale)
        && !_reads.Roots.IsRoot(reference.ItemId);

    /// <summary>
    /// The part slots the tree holds, with the ids the tree's bindings give their nodes and parts.
    /// </summary>
    private IReadOnlyList<MagnoliaPartSlots.Slot> PartSlotsOf(MagnoliaItemTree tree, string locale) =>
        MagnoliaPartSlots.Of(
            tree,
            _reads.Schema,
            _reads.Types,
            locale,
            address => tree.Bindings.TryGetValue(address, out var id) ? id : null,
            address => tree.PartIds is not null && tree.PartIds.TryGetValue(address, out var id) ? id : null);

    /// <summary>
    /// The part slots the tree holds, with the ids the provider derives from each address.
    /// </summary>
    private IReadOnlyList<MagnoliaPartSlots.Slot> HeldPartSlotsOf(MagnoliaItemTree tree, string locale) =>
        MagnoliaPartSlots.Of(
            tree,
            _reads.Schema,
            _reads.Types,
            locale,
            address => MagnoliaItemIds.Proposed(address),
            address => MagnoliaItemIds.Part(address));

    /// <summary>
    /// The slots the page's parts offer. A slot whose owner was not placed is left out, and the
    /// parts placed in each slot are added to the placed instances.
    /// </summary>
    private IEnumerable<CompositionSlot> PartSlots(MagnoliaItemTree tree, string locale, HashSet<string> placed, bool editable)
    {
        foreach (var slot in PartSlotsOf(tree, locale))
        {
            // A part slot whose owning component was left out is left out too, so no slot is shown
            // without its owner.
            if (slot.OwnerInstanceKey is not null && !placed.Contains(slot.OwnerInstanceKey)) continue;
            var components = slot.Parts
                .Select(part => Placement(slot.Field, part.Id, part.InstanceKey, part.NativeId, part.Index, locale)).ToList();
            foreach (var placement in components) placed.Add(placement.InstanceKey);

            if (!slot.IsList)
            {
                // A slot that is not a list takes no further components.
                yield return new CompositionSlot(slot.Key, slot.Field.DisplayName, components, false,
                    Array.Empty<ComponentTypeOffer>(), null, false, slot.OwnerInstanceKey);
                continue;
            }

            var capacity = slot.Field.MaxItems;
            // A maximum of 0 means the list takes no entries, so it is never editable. A maximum
            // of 1 or more is a capacity, and any other value leaves the list unbounded.
            yield return new CompositionSlot(slot.Key, slot.Field.DisplayName, components,
                editable && capacity is not 0,
                OffersOf(slot, locale),
                capacity is >= 1 ? capacity : null,
                true,
                slot.OwnerInstanceKey);
        }
    }

    private PlacedComponent Placement(MagnoliaStructuredField field, Guid id, string instanceKey, string? nativeId, int index, string locale) =>
        new(instanceKey, ComponentKeyOf(field.PartTypeKey),
            field.IsMulti ? $"{field.DisplayName} {index + 1}" : field.DisplayName,
            new ContentRef(_reads.StoreId, id, locale, VersionSelector.Unversioned).WithNativeId(nativeId),
            typeName: field.DisplayName);

    /// <summary>The placements a list slot offers: a new entry, and a copy of the fallback list when
    /// the slot has one.</summary>
    private IReadOnlyList<ComponentTypeOffer> OffersOf(MagnoliaPartSlots.Slot slot, string locale)
    {
        var offers = new List<ComponentTypeOffer>
        {
            new(MagnoliaPartSlots.EntryKeyOf(slot.Field), slot.Field.DisplayName),
        };
        // The copy offer is made only when the slot has a fallback list to copy from.
        if (slot.Fallback is not null)
        {
            offers.Add(new(MagnoliaPartSlots.CopyKeyOf(slot.Field), CopyOfferName(slot, locale, _reads.Schema.DefaultLocale)));
        }

        return offers;
    }

    /// <summary>
    /// The name of the offer that creates the asked locale's list from the default locale's. When
    /// more than one list is missing, the name uses the top field's name.
    /// </summary>
    internal static string CopyOfferName(MagnoliaPartSlots.Slot slot, string locale, string defaultLocale)
    {
        var missing = MagnoliaEditableContent.LabelOf(locale);
        var copied = MagnoliaEditableContent.LabelOf(defaultLocale);
        // When two or more lists are missing, the copy creates the whole top field, so the label
        // names that field instead of "list".
        return slot.Missing.Count <= 1
            ? $"Create the {missing} list from the {copied} list"
            : $"Create the {missing} {slot.Field.Top.DisplayName} from the {copied} {slot.Field.Top.DisplayName}";
    }

    /// <summary>
    /// The tree a structural write reads: a page whose record is owned stands alone, and any other
    /// page's tree is read fresh.
    /// </summary>
    private async Task<MagnoliaItemTree?> HeldTreeAsync(MagnoliaNode page, CancellationToken cancellationToken) =>
        page.Record.Owned is not null
            ? new MagnoliaItemTree(page, [], new Dictionary<NodeAddress, Guid>(), null)
            : await _reads.ItemTreeAsync(_reader, page.Address, [], cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The list slot a key names in the page's held tree, or null when the key names no list area
    /// or the page no longer holds such a slot.
    /// </summary>
    private async Task<MagnoliaPartSlots.Slot?> ListSlotAsync(MagnoliaNode page, string slotKey, string locale, CancellationToken cancellationToken)
    {
        var area = AreaOf(slotKey);
        // A key whose area is not a known list field is refused before any tree is read.
        if (area is null || !_reads.Types.ListFieldNames.Contains(area.Name)) return null;
        var tree = await HeldTreeAsync(page, cancellationToken).ConfigureAwait(false);
        return tree is null
            ? null
            : HeldPartSlotsOf(tree, locale).FirstOrDefault(slot => slot.IsList
                && string.Equals(slot.Key, slotKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The list slot and entry an instance key stands for, or null when no list holds it.</summary>
    private static (MagnoliaPartSlots.Slot Slot, MagnoliaPartSlots.Placement Placement)? EntryOf(
        IReadOnlyList<MagnoliaPartSlots.Slot> slots, string instanceKey)
    {
        var uuid = MagnoliaPageSlots.InstanceKeyOf(instanceKey);
        foreach (var slot in slots.Where(slot => slot.IsList))
        {
            // Entries are matched on the uuid form of the instance key, without case.
            var part = slot.Parts.FirstOrDefault(part => string.Equals(part.InstanceKey, uuid, StringComparison.OrdinalIgnoreCase));
            if (part is not null) return (slot, part);
        }

        return null;
    }

    /// <summary>
    /// A fresh, structural read of one part placement: the owner's revision, the part slots the
    /// page holds now, and the entry to fence, or the refusal waiting on that entry.
    /// </summary>
    private async Task<(PartRead? Read, MutationOutcome? Refusal)> FreshPartAsync(
        MagnoliaNode page, MagnoliaItemRevision expected, string slotKey, string fenceUuid,
        IReadOnlyCollection<string> alsoRead, string locale, CancellationToken cancellationToken)
    {
        // The fenced node and any extra nodes are read together in the same tree, so every check
        // below sees one consistent reading.
        var tree = await _reads.ItemTreeAsync(
            _reader, page.Address, [fenceUuid, .. alsoRead], cancellationToken).ConfigureAwait(false);
        if (tree is null)
        {
            return (null, MagnoliaWriteAnswers.Refuse(
                MutationOutcome.RejectionKind.Structural,
                "This page no longer exists in Magnolia, or your Magnolia user may not read it. Nothing was changed."));
        }

        var token = MagnoliaItemRevision.Of(tree.Page.Record);
        if (token?.Composition is null)
        {
            // Without a composition revision there is nothing to fence against, so the conflict
            // carries no token to retry with.
            return (null, new MutationOutcome.Conflict(null));
        }

        // This conflict carries the fresh token, so the editor can reload and quote it.
        var conflict = new MutationOutcome.Conflict(token.ToToken());
        var slots = PartSlotsOf(tree, locale);
        var fenced = slots.FirstOrDefault(candidate => candidate.IsList
            && string.Equals(candidate.Key, slotKey, StringComparison.OrdinalIgnoreCase));
        // The list's node uuid, or its holder's when no list node exists yet, must still be the
        // uuid the editor fenced. If that uuid has changed, the slot now stands for a different
        // list and the write is reported as a conflict.
        if (fenced is null || !string.Equals(fenced.List?.Uuid ?? fenced.Holder, fenceUuid, StringComparison.OrdinalIgnoreCase))
        {
            return (null, conflict);
        }

        // A list held directly on the page is owned by the page node, and any other list by the
        // component with that uuid. The owner's own revision is what gets compared.
        var owner = string.Equals(fenceUuid, page.Address.Uuid, StringComparison.OrdinalIgnoreCase)
            ? tree.Page : tree.Component(fenceUuid);
        var node = owner is not null ? MagnoliaItemRevision.Of(owner.Record) : null;
        if (node is null)
        {
            return (null, conflict);
        }

        // The write goes ahead when the item token still matches, or when the owner's ordinal has
        // not moved past the quoted one. A change elsewhere on the page then does not refuse an
        // edit to this list. For example, with a quoted ordinal of 7, a fresh owner at 7 passes
        // and one at 8 is a conflict.
        return Quoted(token, expected, node.Item)
            ? (new PartRead(tree, fenced, owner!, node.Item, token), null)
            : (null, conflict);
    }

    /// <summary>
    /// Whether a fresh reading may stand in for the revision the editor quoted: the same item token,
    /// or an owner whose ordinal is no newer than the quoted one.
    /// </summary>
    private static bool Quoted(MagnoliaItemRevision now, MagnoliaItemRevision expected, ItemToken node) =>
        string.Equals(now.Item.Item, expected.Item.Item, StringComparison.Ordinal)
        || !(node.Ordinal > expected.Item.Ordinal);

    /// <summary>
    /// Where a placed part lands among an owner's children, so the remaining parts keep their
    /// order: before the part that currently stands at the placed part's position, or last when
    /// there is none.
    /// </summary>
    private static int ChildIndexOf(
        IReadOnlyList<NodeRecord> children, IReadOnlyList<MagnoliaPartSlots.Placement> entries, int position)
    {
        // For example, with entries [A, B, C] and position 1, the part lands at B's child index,
        // so B and C follow it. With position 3, or when the entry at that position has no node
        // yet, it lands after all children.
        if (position < entries.Count)
        {
            var occupant = entries[position].Node;
            if (occupant is not null)
            {
                for (var i = 0; i < children.Count; i++)
                {
                    if (string.Equals(children[i].Uuid, occupant.Uuid, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
        }

        return children.Count;
    }

    /// <summary>
    /// A chain of empty value nodes, one for each name after the first, whose last step holds the
    /// given entry when there is one; the copy source, when given, is set on the outermost node.
    /// </summary>
    private static ValueNodeWrite ChainOf(IReadOnlyList<string> names, string? entry, string? copy)
    {
        var properties = new Dictionary<string, PropertyWrite>();
        ValueNodeWrite node = new(properties, entry is null ? null : new Dictionary<string, ValueNodeWrite> { [entry] = new(new Dictionary<string, PropertyWrite>(), null, null) }, null);
        // The loop stops before index 0, so names[0] gets no node of its own; the returned node is
        // what sits under names[0]. For example, names [a, b, c] with entry e gives a node holding
        // b, which holds c, which holds e.
        for (var i = names.Count - 1; i > 0; i--)
        {
            node = new ValueNodeWrite(new Dictionary<string, PropertyWrite>(), new Dictionary<string, ValueNodeWrite> { [names[i]] = node }, null);
        }

        // The copy source goes only on the outermost node, so the whole chain is copied from one
        // place.
        return copy is null ? node : node with { Copy = copy };
    }
}
