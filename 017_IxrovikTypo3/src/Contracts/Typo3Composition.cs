/*
 * Implements the page composition contract against a TYPO3 store. It reads a page's columns and
 * the content elements in each, and sends additions, pastes, moves, removals and undos to TYPO3 as
 * single fenced write steps. Each add, paste, move, removal and restore first passes BeginAsync,
 * which checks the store, language, linked user and quoted page revision and returns a fresh
 * PageRead. The operation then finds slots and entries in that read, sends one step through
 * SendAsync, and turns TYPO3's answer into a receipt. After a confirmed write, Forget drops the
 * touched records from the held reads and Report announces the change. Each undoable receipt
 * carries a formatted Typo3CompositionPayload that RestoreCompositionAsync later reads back to
 * take, return or move elements again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Protocol.Requests;
using Ixrovik.Typo3.Writes;
using ContentMediaFacts = Ixrovik.Content.Contracts.ContentMediaFacts;
using CompositionRestore = Ixrovik.Content.Contracts.CompositionRestore;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// The page composition contract (<c>IContentComposition</c>) for TYPO3: lists a page's columns
/// and the content elements in each, adds, pastes, moves and removes elements, and undoes those
/// changes. Every change is fenced by the page revision the caller quoted.
///
/// An element whose table is not in the schema, or whose identity conflicts, is not listed;
/// a collection's children are listed in their owner's collection but are never moved.
/// </summary>
internal sealed class Typo3Composition : IContentComposition
{
    /// <summary>
    /// Store-level reads shared by every method here: the store id, schema, content types,
    /// languages, identities and the session of held items.
    /// </summary>
    private readonly Typo3StoreReads _reads;
    /// <summary>
    /// The linked backend user's reader. Its Reads flag gates both the view and every write, and
    /// its User goes with each step sent to TYPO3.
    /// </summary>
    private readonly MountReader _reader;
    /// <summary>
    /// Sends write steps to TYPO3 and reports whether TYPO3 answered, and with what.
    /// </summary>
    private readonly Typo3Writes _writes;
    /// <summary>
    /// May be null. Report passes it to ContentChangeFeed.Report as it is, and also asks it for its
    /// backend id.
    /// </summary>
    private readonly ContentChangeFeed? _changes;

    /// <summary>
    /// The reads, reader and writes are required and checked at once. The change feed is optional.
    /// </summary>
    internal Typo3Composition(Typo3StoreReads reads, MountReader reader, Typo3Writes writes, ContentChangeFeed? changes)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writes = writes ?? throw new ArgumentNullException(nameof(writes));
        _changes = changes;
    }

    /// <summary>
    /// The store id this composition answers for, taken from the reads.
    /// </summary>
    internal string StoreId => _reads.StoreId;

    /// <summary>
    /// Answers null instead of throwing for a reference of another store, for the pages root, for a
    /// locale the site lacks, or for an item that is missing or is not a page.
    /// </summary>
    public async Task<CompositionView?> LoadCompositionAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The pages root item is never offered as a composition, even though it belongs to this
        // store.
        if (!ContentRefGate.Serves(_reads.StoreId, reference) || reference.ItemId == _reads.PagesRoot)
        {
            return null;
        }
        // Maps the reference's locale to a TYPO3 language number. A locale the site does not know
        // gives null, and so no view.
        var language = _reads.LanguageOf(reference.Locale);
        if (language is not { } site)
        {
            return null;
        }
        var item = await _reads.ItemAsync(_reader, reference.ItemId, site, cancellationToken).ConfigureAwait(false);
        // The property pattern also rejects a null item, so a missing page and a non-page item end
        // the same way.
        if (item is not { Kind: Typo3ItemKind.Page })
        {
            return null;
        }
        // ReadAsync gives null when the page has no row in this language, which here also means no
        // view.
        var read = await ReadAsync(item, site, cancellationToken).ConfigureAwait(false);
        // Exact pins the reference to the unversioned selector and the page's native address, so
        // the view names exactly the record that was read.
        return read is null ? null : View(Exact(reference, item), read);
    }

    /// <summary>
    /// Compound content is never prepared here: every request meets the same typed refusal.
    /// </summary>
    public Task<CompositionContentPlan> PrepareCompoundContentAsync(CompositionContentPreparation request, CancellationToken cancellationToken = default)
    {
        // The null check runs before the refusal, so a null request still surfaces as
        // ArgumentNullException and not as a refusal.
        ArgumentNullException.ThrowIfNull(request);
        throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, CompoundReason);
    }

    /// <summary>
    /// A TYPO3 content element carries its own fields, so no compound is made beside it;
    /// every request is rejected as unsupported.
    /// </summary>
    public Task<MutationOutcome> CreateCompoundComponentAsync(CompositionCompoundCreate request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unlike PrepareCompoundContentAsync, this answers with a Rejected outcome of kind
        // Applicability instead of throwing.
        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Applicability, CompoundReason));
    }

    /// <summary>Why compound content is refused: a TYPO3 content element carries its own fields.</summary>
    internal const string CompoundReason = "A TYPO3 content element carries its own fields: it is placed with an add, and no content is made beside it. Nothing was changed.";

    /// <summary>Refused when the linked user may not read: nothing is told about the page.</summary>
    internal const string NoPersonReason = "TYPO3 is read only as your own linked backend user; open this item in your own view.";

    /// <summary>Refused when the user may read but not change the page's content (or is not in TYPO3).</summary>
    internal const string WriteDeniedReason = "Your TYPO3 backend user may read this page but not change its content; ask a TYPO3 administrator for the page's content right, or arrange it in TYPO3.";

    /// <summary>Said when TYPO3 answered the page without its revision: its columns are shown read-only.</summary>
    internal const string TokenMissingReason = "TYPO3 answered this page without its revision, so a change could not be fenced; reload it.";

    private const string NothingChanged = "Nothing was changed.";

    /// <summary>Why the removal of an element TYPO3 cannot restore is not undoable.</summary>
    internal const string NotRestorableReason = "A content element made or moved in this TYPO3 workspace is removed by TYPO3 itself, and Ixrovik cannot put it back; add it again instead.";

    /// <summary>
    /// Add, remove, move and paste are each sent as one step, so they are declared atomic. Restore
    /// is only best effort, because putting elements back may be followed by separate moves that
    /// can stop midway, as ReturnAsync shows.
    /// </summary>
    internal static IReadOnlyList<StoreOperationCapability> Declared { get; } =
    [
        new(ContentOperation.CompositionAdd, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionRemove, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionMove, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionRestore, OperationGuarantee.BestEffort),
        new(ContentOperation.CompositionPaste, OperationGuarantee.Atomic),
    ];

    /// <summary>
    /// One composition as TYPO3 answered it: the page's coordinate, the coordinates of the
    /// elements that own collections, and the page's slots.
    /// </summary>
    internal sealed record PageRead(Typo3Item Page, CoordinateAnswer Coordinate, int Language,
        IReadOnlyDictionary<RecordAddress, CoordinateAnswer> Owners, Typo3PageSlots Slots)
    {
        /// <summary>
        /// The page's revision as TYPO3 answered it. It can be null or empty, and then View makes
        /// the whole composition read-only.
        /// </summary>
        public string? Token => Coordinate.Token;

        /// <summary>
        /// The parsed parts of the page token, or null when the token cannot be read. TakeAsync
        /// compares its Elements part with the quoted revision's.
        /// </summary>
        public TokenParts? Parts => RevisionTokens.Read(Coordinate.Token);
    }

    /// <summary>The read every view of the page shares: its composition and every collection owner's coordinate.</summary>
    internal async Task<PageRead?> ReadAsync(Typo3Item page, int language, CancellationToken cancellationToken)
    {
        // The page's row in the requested language. Without such a row there is no composition to
        // arrange, so the read is null.
        var coordinate = page.Coordinate(language);
        if (coordinate is null)
        {
            return null;
        }
        // The layout decides which columns the page has. It can be null when neither the page nor
        // an ancestor names one the schema knows.
        var layout = await LayoutAsync(page, coordinate, language, cancellationToken).ConfigureAwait(false);
        // Only collection definitions on tt_content are considered. A schema without any
        // collections makes the list empty, so no element owns a collection.
        var collections = _reads.Schema.Answer.Collections is { } known
            ? known.Where(collection => collection.Table == "tt_content").ToArray()
            : [];
        // Collects the distinct tt_content elements on the page that have a valid uid and whose
        // type matches a collection definition; a definition without a type matches every type.
        // Example: element 12 listed in two slots yields one address.
        var owning = coordinate.Composition?.Slots is { } slots
            ? slots.SelectMany(slot => slot.Elements ?? [])
                .Where(element => element.Table == "tt_content" && RecordAddress.IsUid(element.Uid)
                    && collections.Any(collection => collection.Type is null || collection.Type == element.Type))
                .Select(element => RecordAddress.Of(element.Table, element.Uid)).Distinct().ToArray()
            : [];
        // Maps each owning element to its coordinate. An owner that cannot be read is simply left
        // out, and the lookup given to the slots then answers null for it.
        var owners = new Dictionary<RecordAddress, CoordinateAnswer>();
        if (owning.Length > 0)
        {
            // All owners are prefetched in one call, so each lookup below only consults the held
            // items.
            await _reads.PrefetchAsync(_reader,
                owning.Select(address => (_reads.IdOf(address), language)).ToArray(), cancellationToken).ConfigureAwait(false);
            foreach (var address in owning)
            {
                // Falls back to the owner's language-0 row when it has none in the requested
                // language.
                if (_reads.Held(_reader, _reads.IdOf(address)) is { } item && (item.Coordinate(language) ?? item.Coordinate(0)) is { } their)
                {
                    owners[address] = their;
                }
            }
        }
        // Arranges columns and collection slots from the page row, the schema and the layout.
        // Owners are looked up through the dictionary, and instance keys are made by
        // InstanceKeyOf.
        var slotted = Typo3PageSlots.Of(coordinate, _reads.Schema, layout, address => owners.GetValueOrDefault(address), InstanceKeyOf);
        return new PageRead(page, coordinate, language, owners, slotted);
    }

    private async Task<SchemaLayout?> LayoutAsync(Typo3Item page, CoordinateAnswer coordinate, int language, CancellationToken cancellationToken)
    {
        // The page's own backend_layout wins, but only if the schema knows a layout by that name.
        // An unknown or missing name falls through to the ancestors.
        if (_reads.Schema.Layout(Text(coordinate, "backend_layout")) is { } own)
        {
            return own;
        }
        // A null chain is treated as empty, which ends in a null layout.
        var chain = await _reads.ChainOfAsync(_reader, page, language, cancellationToken).ConfigureAwait(false) ?? [];
        // Walks the chain from its last entry to its first, skips the page itself, and stops at
        // the first ancestor with a non-empty backend_layout_next_level.
        for (var index = chain.Count - 1; index >= 0; index--)
        {
            if (chain[index].Address.Uid != page.Address.Uid
                && (chain[index].Coordinate(0) ?? chain[index].Any) is { } their
                && Text(their, "backend_layout_next_level") is { Length: > 0 } next)
            {
                // The lookup is returned even when the schema knows no such layout, so an unknown
                // name ends the walk with null and does not consult further ancestors.
                return _reads.Schema.Layout(next);
            }
        }
        return null;
    }

    /// <summary>
    /// Only JSON string values count. A number, a null or a missing field all give null.
    /// </summary>
    private static string? Text(CoordinateAnswer coordinate, string field) =>
        coordinate.Fields is { } fields && fields.TryGetValue(field, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>What one composition read is, as Ixrovik holds it: every slot and its arrangement.</summary>
    internal CompositionView View(ContentRef exact, PageRead read)
    {
        // One reason decides for the whole view. Any reason makes every slot read-only and
        // withholds the revision token, so no change can be fenced from this view.
        var reason = ReadOnlyReasonOf(read);
        var usable = reason is null;
        var slots = read.Slots.Slots.Select(slot =>
        {
            // Placed answers null for entries of unknown tables or conflicting identities, and
            // OfType drops them, so such entries never appear in the view.
            var entries = slot.Entries.Select(entry => Placed(entry, exact.Locale)).OfType<PlacedComponent>().ToArray();
            // A column slot is writable whenever the view is. A collection slot also needs its
            // owner element to have been read with the Edit right; an owner that could not be read
            // keeps the slot read-only.
            var writable = usable && (slot.Kind != Typo3PageSlots.SlotKind.Collection
                || slot.Owner is { } element
                && read.Owners.TryGetValue(element, out var their) && their.Access is { Edit: true });
            // A collection slot carries its owner's instance key, which ties the slot to the
            // element listed in the enclosing column.
            return new CompositionSlot(slot.Key, slot.Name, entries, writable, OffersOf(slot),
                slot.Capacity, true, slot.Owner is { } owner ? InstanceKeyOf(owner) : null);
        }).ToArray();
        // The revision is handed out only with a writable view, so callers hold no token for a
        // composition they may not change.
        return new CompositionView(exact, slots, usable ? RevisionToken.From(read.Token) : null, reason);
    }

    /// <summary>
    /// Checks run in this order: a user who may not read gets NoPersonReason; a user with the
    /// create-content right but no page token gets TokenMissingReason; any other user without that
    /// right gets WriteDeniedReason; otherwise the reason is null.
    /// </summary>
    private string? ReadOnlyReasonOf(PageRead read)
    {
        if (!_reader.Reads)
        {
            return NoPersonReason;
        }
        if (read.Coordinate.Access is { CreateContent: true })
        {
            return string.IsNullOrEmpty(read.Token) ? TokenMissingReason : null;
        }
        return WriteDeniedReason;
    }

    /// <summary>
    /// A collection slot offers its one child type. A column offers every tt_content type with a
    /// non-empty type value that the column takes.
    /// </summary>
    private IEnumerable<ComponentTypeOffer> OffersOf(Typo3PageSlots.Slot slot)
    {
        if (slot.Kind == Typo3PageSlots.SlotKind.Collection)
        {
            // A collection's children are one type: its child table offers it directly.
            var child = _reads.Types.TypeOf(slot.ChildTable!, null);
            // The offer's key is the same key that TypeOfKey later resolves when an add names it.
            return [new ComponentTypeOffer(ComponentKeyOf(child), child.Name)];
        }
        return _reads.Types.All
            .Where(type => type.Table == "tt_content" && type.Type.Length > 0 && slot.Takes(type.Type))
            .Select(type => new ComponentTypeOffer(ComponentKeyOf(type), type.Name));
    }

    /// <summary>
    /// An element of a table the schema lacks, or one whose identity conflicts with another, is not
    /// placed. View then leaves it out of its slot.
    /// </summary>
    private PlacedComponent? Placed(Typo3PageSlots.Entry entry, string locale)
    {
        if (_reads.Schema.Table(entry.Address.Table) is null || _reads.Identities.IsConflicting(entry.Address))
        {
            return null;
        }
        var type = _reads.Types.TypeOf(entry.Address.Table, entry.Type);
        return new PlacedComponent(InstanceKeyOf(entry.Address), ComponentKeyOf(type), type.Name, Ref(entry.Address, locale), typeName: type.Name);
    }

    /// <summary>
    /// The instance key is the record's store id in hyphenated GUID form ("D" format). PlacementOf
    /// and ReturnAsync match these keys case-insensitively.
    /// </summary>
    internal string InstanceKeyOf(RecordAddress address) => _reads.IdOf(address).ToString("D");

    /// <summary>
    /// The component key is the type's native GUID in the same form, so TypeOfKey can parse it
    /// back.
    /// </summary>
    internal static string ComponentKeyOf(Typo3TypeInfo type) => type.NativeId.ToString("D");

    /// <summary>
    /// A key that is not a GUID gives null, and AddComponentAsync then refuses it as a type the
    /// column does not offer.
    /// </summary>
    internal Typo3TypeInfo? TypeOfKey(string componentKey) =>
        Guid.TryParse(componentKey, out var value) ? _reads.Types.Find(value) : null;

    /// <summary>
    /// Scans every slot and entry in order and returns the first entry whose instance key matches,
    /// ignoring case, together with its slot and its index in that slot. Null means the element is
    /// not on this page.
    /// </summary>
    internal (Typo3PageSlots.Entry Entry, Typo3PageSlots.Slot Slot, int Index)? PlacementOf(PageRead read, string instanceKey)
    {
        foreach (var slot in read.Slots.Slots)
        {
            for (var index = 0; index < slot.Entries.Count; index++)
            {
                if (string.Equals(InstanceKeyOf(slot.Entries[index].Address), instanceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return (slot.Entries[index], slot, index);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A reference to one record: unversioned, in the given locale, with the record address as its
    /// native id.
    /// </summary>
    private ContentRef Ref(RecordAddress address, string locale) =>
        new ContentRef(_reads.StoreId, _reads.IdOf(address), locale, VersionSelector.Unversioned)
            .WithNativeId(address.ToString());

    /// <summary>
    /// The caller's reference, pinned to the unversioned selector and to the page address that was
    /// actually read.
    /// </summary>
    private static ContentRef Exact(ContentRef reference, Typo3Item page) =>
        reference.WithVersion(VersionSelector.Unversioned).WithNativeId(page.Address.ToString());

    // ---------------------------------------------------------------------
    //  Editing the roster
    // ---------------------------------------------------------------------

    public async Task<MutationOutcome> AddComponentAsync(CompositionAdd request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // BeginAsync always fills exactly one of the pair, so a null refusal guarantees a read.
        var (read, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // An unknown slot key is refused before anything is sent.
        if (read!.Slots.Find(request.SlotKey) is not { } slot)
        {
            return NoSlot(request.SlotKey);
        }
        // The type must fit the slot. A collection slot takes only its child table, and a column
        // takes only the tt_content types it allows; Offers encodes both cases.
        var type = TypeOfKey(request.ComponentKey);
        if (type is null || !Offers(slot, type))
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                $"'{request.ComponentKey}' is no content type this TYPO3 column offers. Nothing was changed.");
        }
        // A position equal to the entry count appends at the end; a larger one is refused.
        // Example: with three entries, positions 0 to 3 are valid and 4 is refused.
        if (request.Position > slot.Entries.Count)
        {
            return BeyondSlot();
        }
        // TYPO3 places a record after a predecessor uid. Position 0 sends null, meaning first;
        // position 2 sends the uid of the entry at index 1.
        var after = request.Position == 0 ? (long?)null : slot.Entries[request.Position - 1].Address.Uid;
        var page = read.Page.Address;
        // A collection slot adds a child to its owner's field. A column adds an element of the
        // chosen type to its column. Both steps carry the quoted page revision.
        var body = slot.Kind == Typo3PageSlots.SlotKind.Collection
            ? CompositionStepRequest.AddChild(page.Uid, read.Language,
                new CollectionField(slot.Owner!.Uid, slot.Field!), after, request.ExpectedRevision!.Value)
            : CompositionStepRequest.Add(page.Uid, read.Language, slot.Column!, after, type.Type,
                null, request.ExpectedRevision!.Value);
        // SendAsync fences the step with the same quoted revision that BeginAsync checked.
        var sent = await SendAsync(read, request.ExpectedRevision!, "composition", body, cancellationToken).ConfigureAwait(false);
        var exact = Exact(request.Page, read.Page);
        // Any result other than an answer from TYPO3 is turned into an outcome by
        // Typo3WriteAnswers.Of, with no receipt built here.
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(sent, exact, ContentOperation.CompositionAdd, "page");
        }
        // The new record lives in the collection's child table, or in tt_content for a column.
        var table = slot.Kind == Typo3PageSlots.SlotKind.Collection ? slot.ChildTable! : "tt_content";
        // Without a valid uid the new record cannot be named, so the change is reported as
        // confirmed but not undoable.
        if (answered.Answer.Uid is not { } uid || !RecordAddress.IsUid(uid))
        {
            return Unaccounted(exact, ContentOperation.CompositionAdd, answered);
        }
        // The new record's address. Taken looks up its revision in the answer and reports it as
        // made.
        var placed = RecordAddress.Of(table, uid);
        // Undo takes the new record away again: a collection child from its collection,
        // an element from the page.
        var payload = slot.Kind == Typo3PageSlots.SlotKind.Collection
            ? Typo3CompositionPayload.TakingChildren(page.Uid, read.Language,
                new Typo3CompositionPayload.Owner(slot.Owner!.Uid, slot.Field!), [uid])
            : Typo3CompositionPayload.Taking(page.Uid, read.Language, [uid]);
        // Taken also needs the page's new revision and the made record's revision from the answer;
        // if either is missing, it falls back to Unaccounted.
        return Taken(exact, read, ContentOperation.CompositionAdd, answered, [(placed, type)], payload, "The content element was added in TYPO3.");
    }

    public async Task<MutationOutcome> PasteComponentsAsync(CompositionPaste request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // TYPO3 pastes one content element per step, so the list names one.
        if (request.Sources.Count != 1)
        {
            // This is checked before BeginAsync, so a wrong count is refused without reading the
            // page.
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                "TYPO3 pastes one content element at a time; paste them one by one. Nothing was changed.");
        }
        var (read, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // Pasting into a collection slot is refused in the same way as an unknown slot.
        if (read!.Slots.Find(request.SlotKey) is not { } slot || slot.Kind == Typo3PageSlots.SlotKind.Collection)
        {
            return NoSlot(request.SlotKey);
        }
        // The single entry of the list checked above.
        var source = request.Sources[0];
        // When the source is on the same page, the read just made is reused. Otherwise the source
        // page is read through SourcePageAsync, which checks store and language but not write
        // rights.
        var sourceRead = source.Page.ItemId == read.Page.Id
            ? read
            : await SourcePageAsync(source.Page, cancellationToken).ConfigureAwait(false);
        // The source must stand in a column. A collection child, or an element missing from the
        // source page, is refused as not placed.
        if (sourceRead is null
            || PlacementOf(sourceRead, source.InstanceKey) is not { Slot.Kind: not Typo3PageSlots.SlotKind.Collection } placed)
        {
            return NotPlaced(source.InstanceKey);
        }
        // The pasted copy keeps the source element's type. That type is used for the check below
        // and for the receipt.
        var type = _reads.Types.TypeOf(placed.Entry.Address.Table, placed.Entry.Type);
        // The target column must take the source's type value, whatever column the source stood
        // in.
        if (!slot.Takes(placed.Entry.Type))
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                $"This TYPO3 column does not take a content element of the type '{type.Name}'. Nothing was changed.");
        }
        if (request.Position > slot.Entries.Count)
        {
            return BeyondSlot();
        }
        // Same predecessor rule as for an add: null for the first place, otherwise the uid of the
        // entry just before the position.
        var after = request.Position == 0 ? (long?)null : slot.Entries[request.Position - 1].Address.Uid;
        var page = read.Page.Address;
        // A copy, never a move: the original stays in its column.
        var sent = await SendAsync(read, request.ExpectedRevision!, "composition",
            CompositionStepRequest.Paste(page.Uid, read.Language, placed.Entry.Address.Uid, slot.Column,
                after, request.ExpectedRevision!.Value, null), cancellationToken).ConfigureAwait(false);
        // The caller's page reference, pinned to the page that was read.
        var exact = Exact(request.Page, read.Page);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(sent, exact, ContentOperation.CompositionPaste, "page");
        }
        // A paste whose answer names no valid new uid cannot be undone, just like an add.
        if (answered.Answer.Uid is not { } uid || !RecordAddress.IsUid(uid))
        {
            return Unaccounted(exact, ContentOperation.CompositionPaste, answered);
        }
        // Undoing a paste takes the copy away again. It uses the same "take" payload as an element
        // added to a column.
        return Taken(exact, read, ContentOperation.CompositionPaste, answered,
            [(RecordAddress.Of("tt_content", uid), type)], Typo3CompositionPayload.Taking(page.Uid, read.Language, [uid]),
            "The content element was pasted in TYPO3.");
    }

    public async Task<MutationOutcome> MoveComponentAsync(CompositionMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The page is checked and read first, so MoveAsync always works on a read that has passed
        // the revision fence.
        var (read, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // MoveAsync is shared with undo, which calls it with ContentOperation.Restore.
        return await MoveAsync(request.Page, read!, request.ExpectedRevision!, request.InstanceKey,
            request.SlotKey, request.Position, ContentOperation.CompositionMove, cancellationToken).ConfigureAwait(false);
    }

    [SuppressMessage("Design", "CA1502", Justification = "Naming what TYPO3 did and did not pass is this contract's own difference between its operations.")]
    private async Task<MutationOutcome> MoveAsync(ContentRef requested, PageRead read, RevisionToken expected,
        string instanceKey, string slotKey, int position, ContentOperation operation, CancellationToken cancellationToken)
    {
        // The checks run in this order: the element must be on the page, must not be a collection
        // child, the target must be a column, it must not lie inside the element itself, and it
        // must take the element's type. Nothing is sent before all of them pass.
        var exact = Exact(requested, read.Page);
        if (PlacementOf(read, instanceKey) is not { } placed)
        {
            return NotPlaced(instanceKey);
        }
        if (placed.Slot.Kind == Typo3PageSlots.SlotKind.Collection)
        {
            // TYPO3's connector does not reorder a collection's children.
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                "TYPO3's connector does not reorder a collection's children; change their order in TYPO3. Nothing was changed.");
        }
        // A collection slot is not a valid target and is refused as an unknown slot.
        if (read.Slots.Find(slotKey) is not { Kind: not Typo3PageSlots.SlotKind.Collection } slot)
        {
            return NoSlot(slotKey);
        }
        // Within walks the owners of the target slot upwards. Moving a container into its own
        // collection, or deeper, is refused here.
        if (Within(read, slot, placed.Entry.Address))
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                "A container cannot be moved into a column of its own. Nothing was changed.");
        }
        if (!slot.Takes(placed.Entry.Type))
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                "This TYPO3 column does not take a content element of this type. Nothing was changed.");
        }
        // The element itself is left out, so positions count as if it had already left the slot.
        // Example: moving A within [A, B, C] to position 2 gives others [B, C], and A goes after
        // C.
        var others = slot.Entries.Where(entry => !entry.Address.Equals(placed.Entry.Address)).ToArray();
        // The same rule as for an add, but counted among the other entries: position others.Length
        // appends.
        if (position > others.Length)
        {
            return BeyondSlot();
        }
        // The predecessor comes from the list without the element, so the element is never placed
        // after itself.
        var after = position == 0 ? (long?)null : others[position - 1].Address.Uid;
        var page = read.Page.Address;
        // The move carries the element's own current revision, read afresh.
        var target = await _reads.FreshAsync(_reader, _reads.IdOf(placed.Entry.Address), read.Language, cancellationToken).ConfigureAwait(false);
        // Takes the element's fresh row in the language, or else its language-0 row. A missing or
        // empty token means the element cannot be fenced, so it is reported as not placed.
        if ((target?.Coordinate(read.Language) ?? target?.Coordinate(0))?.Token is not { Length: > 0 } targetToken)
        {
            return NotPlaced(instanceKey);
        }
        // The step carries both the quoted page revision and the element's own fresh revision.
        var sent = await SendAsync(read, expected, "composition",
            CompositionStepRequest.Move(page.Uid, read.Language, placed.Entry.Address.Uid, slot.Column,
                after, expected.Value, targetToken), cancellationToken).ConfigureAwait(false);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return Typo3WriteAnswers.Of(sent, exact, operation, "page");
        }
        // The answer must name the page's new revision in this language. Without it the receipt
        // cannot offer an undo.
        if (PageToken(answered.Answer, read) is not { } token)
        {
            return Unaccounted(exact, operation, answered);
        }
        // Drops the page and the moved element from the held reads, so the next read shows the new
        // place.
        Forget(read, [placed.Entry.Address], answered.Answer);
        Report(read, exact);
        // Undo moves the element back to the place it held.
        var payload = Typo3CompositionPayload.MovingBack(page.Uid, read.Language,
            new Typo3CompositionPayload.Place(placed.Entry.Address.Uid, placed.Slot.Key, placed.Index, null));
        // The new page revision both fences the undo and becomes the receipt's new revision.
        var revision = RevisionToken.From(token);
        // The receipt touches the page and the moved element. Its undo is offered at the page's
        // new revision.
        return new MutationOutcome.Succeeded(new MutationReceipt(operation,
            [exact, Ref(placed.Entry.Address, requested.Locale)],
            new UndoAvailability.Available(revision.Value), revision, payload.Format(), true,
            Recovered(answered)));
    }

    public async Task<MutationOutcome> RemoveComponentsAsync(CompositionRemove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the page is fenced here; element fences come with the request and are used in
        // TakeAsync.
        var (read, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // Element fences are keyed by instance key, ignoring case, to match PlacementOf. A later
        // entry for the same key overwrites an earlier one.
        var fences = new Dictionary<string, RevisionToken>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, token) in request.ContentRevisions)
        {
            fences[key] = token;
        }
        // TakeAsync also serves the undo of adds and pastes, where the fences are the revisions
        // the receipt recorded.
        return await TakeAsync(request.Page, read!, request.ExpectedRevision!, request.InstanceKeys,
            fences, ContentOperation.CompositionRemove, cancellationToken).ConfigureAwait(false);
    }

    [SuppressMessage("Design", "CA1502", Justification = "Naming what TYPO3 did and did not pass is this contract's own difference between its operations.")]
    private async Task<MutationOutcome> TakeAsync(ContentRef requested, PageRead read, RevisionToken expected,
        IReadOnlyList<string> instanceKeys, IReadOnlyDictionary<string, RevisionToken> fences, ContentOperation operation,
        CancellationToken cancellationToken)
    {
        // The caller's page reference, pinned to the page that was read.
        var exact = Exact(requested, read.Page);
        // Every placement is collected before anything is sent.
        var placements = new List<(Typo3PageSlots.Entry Entry, Typo3PageSlots.Slot Slot, int Index, string InstanceKey)>();
        foreach (var instanceKey in instanceKeys)
        {
            // A single unknown key refuses the whole removal before anything is sent.
            if (PlacementOf(read, instanceKey) is not { } placed)
            {
                return NotPlaced(instanceKey);
            }
            placements.Add((placed.Entry, placed.Slot, placed.Index, instanceKey));
        }
        var page = read.Page.Address;
        // Collection children and column elements take different commands, so a removal may
        // contain only one kind.
        if (placements.Any(entry => entry.Slot.Kind == Typo3PageSlots.SlotKind.Collection))
        {
            // Collection children leave through their own command, children of one
            // collection together.
            if (placements.Select(entry => entry.Slot.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1
                || placements.Any(entry => entry.Slot.Kind != Typo3PageSlots.SlotKind.Collection))
            {
                // Refuses a mix of collections, or a mix of children and column elements.
                return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                    "TYPO3 removes the children of one collection at a time, apart from content elements. Nothing was changed.");
            }
            // All placements share this one collection slot, so its owner and field name the
            // command.
            var collection = placements[0].Slot;
            // Children leave by their uids through the owner's collection field, fenced by the
            // page revision alone.
            var removed = await SendAsync(read, expected, "composition",
                CompositionStepRequest.RemoveChildren(page.Uid, read.Language,
                    new CollectionField(collection.Owner!.Uid, collection.Field!),
                    placements.Select(entry => entry.Entry.Address.Uid).ToArray(), expected.Value), cancellationToken).ConfigureAwait(false);
            if (removed is not MutationSendResult<MutationAnswer>.Answered removedAnswer)
            {
                return Typo3WriteAnswers.Of(removed, exact, operation, "page");
            }
            if (PageToken(removedAnswer.Answer, read) is not { } removedToken)
            {
                return Unaccounted(exact, operation, removedAnswer);
            }
            // The owner is forgotten too, because its collection changed along with the removed
            // children.
            Forget(read, [collection.Owner!, .. placements.Select(entry => entry.Entry.Address)], removedAnswer.Answer);
            Report(read, exact);
            // The page's new revision becomes the receipt's revision, even though this removal
            // offers no undo.
            var removedRevision = RevisionToken.From(removedToken);
            // TYPO3 keeps no copy of a removed collection child, so its removal cannot be
            // undone here.
            return new MutationOutcome.Succeeded(new MutationReceipt(operation,
                [exact, .. placements.Select(entry => Ref(entry.Entry.Address, requested.Locale))],
                new UndoAvailability.Unavailable("TYPO3's connector keeps no copy of a removed collection child, so its removal cannot be undone here; it stays in the workspace until it is published or discarded in TYPO3."),
                removedRevision, null, true, Recovered(removedAnswer)));
        }
        // One element that cannot be restored makes the whole removal non-undoable. The cleared
        // list gathers one revision per element, in placement order.
        var restorable = true;
        var cleared = new List<string>();
        // The elements the caller sent no fence for.
        var readables = placements.Where(entry => !fences.ContainsKey(entry.InstanceKey)).ToArray();
        if (readables.Length > 0)
        {
            // Unfenced elements are read afresh, but only while the page's element revisions
            // still match the ones the caller quoted.
            if (read.Parts is not { } status
                || RevisionTokens.Read(expected.Value) is not { } named
                || !string.Equals(status.Elements, named.Elements, StringComparison.Ordinal))
            {
                // The quoted revision's Elements part must match the one just read; otherwise, or
                // when either token is unreadable, this is a conflict. The page's current token is
                // returned when it is not empty.
                return new MutationOutcome.Conflict(read.Token is { Length: > 0 } current ? RevisionToken.From(current) : null,
                    ContentRevisionConflictKind.ContentChanged);
            }
            // Forgetting the held copies of unfenced elements makes the prefetch below read them
            // from TYPO3 again.
            foreach (var placed in readables)
            {
                _reads.SessionFor(_reader).Forget(_reads.IdOf(placed.Entry.Address));
            }
        }
        // One read for every element taken.
        await _reads.PrefetchAsync(_reader, placements.Select(entry => (_reads.IdOf(entry.Entry.Address), read.Language)).ToArray(), cancellationToken).ConfigureAwait(false);
        // Checks each element in order. A bad fence ends the whole removal before anything is
        // sent.
        foreach (var placed in placements)
        {
            var current = _reads.Held(_reader, _reads.IdOf(placed.Entry.Address));
            // The element's row in the language, or else in language 0, decides whether TYPO3 can
            // restore it. An element not found here leaves the flag as it is.
            if ((current?.Coordinate(read.Language) ?? current?.Coordinate(0)) is { } of && !Typo3ContentMutations.Restorable(of))
            {
                restorable = false;
            }
            // A fence the caller supplied is used as it is, after the two checks below.
            if (fences.TryGetValue(placed.InstanceKey, out var their))
            {
                // A fence that is unreadable or names another record is malformed, not stale.
                if (RevisionTokens.Read(their.Value) is not { } fenced)
                {
                    // An unreadable fence is malformed, so the answer is NotIssuedForItem with no
                    // current revision.
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
                }
                // The fence must name this very table and uid. A token for another record is
                // refused in the same way.
                if (fenced.Table != placed.Entry.Address.Table || fenced.Uid != placed.Entry.Address.Uid)
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem);
                }
                // The caller's own fence goes out unchanged.
                cleared.Add(their.Value);
            }
            else
            {
                // An unfenced element is fenced by the revision just read.
                var readable = _reads.Held(_reader, _reads.IdOf(placed.Entry.Address));
                // An element that has no non-empty revision after the fresh read is reported as
                // not placed.
                if ((readable?.Coordinate(read.Language) ?? readable?.Coordinate(0))?.Token is not { Length: > 0 } readToken)
                {
                    return NotPlaced(placed.InstanceKey);
                }
                // Fences this element with the revision just read.
                cleared.Add(readToken);
            }
        }
        {
            // All elements go out in one step. Their uids and the cleared revisions are in the
            // same placement order.
            var sent = await SendAsync(read, expected, "composition",
                CompositionStepRequest.Remove(page.Uid, read.Language,
                    placements.Select(entry => entry.Entry.Address.Uid).ToArray(), expected.Value, cleared), cancellationToken).ConfigureAwait(false);
            if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            {
                return Typo3WriteAnswers.Of(sent, exact, operation, "page");
            }
            // No page revision in the answer means no undo can be offered, although TYPO3 has
            // confirmed the removal.
            if (PageToken(answered.Answer, read) is not { } token)
            {
                return Unaccounted(exact, operation, answered);
            }
            // Drops the page, the removed elements and every record the answer names from the held
            // reads.
            Forget(read, placements.Select(entry => entry.Entry.Address).ToArray(), answered.Answer);
            Report(read, exact);
            var revision = RevisionToken.From(token);
            ContentRef[] affected = [exact, .. placements.Select(entry => Ref(entry.Entry.Address, requested.Locale))];
            // The removal stands, but since at least one element cannot be put back, no undo is
            // offered.
            if (!restorable)
            {
                return new MutationOutcome.Succeeded(new MutationReceipt(operation, affected,
                    new UndoAvailability.Unavailable(NotRestorableReason), revision, null, true,
                    Recovered(answered)));
            }
            // The "return" payload records TYPO3's mutation id together with each element's former
            // slot, index and type. ReturnAsync uses them to restore the elements and re-place
            // them.
            var payload = Typo3CompositionPayload.Returning(page.Uid, read.Language, answered.MutationId, [.. placements
                .Select(entry => new Typo3CompositionPayload.Place(entry.Entry.Address.Uid, entry.Slot.Key, entry.Index, entry.Entry.Type))]);
            // The receipt offers undo at the page's new revision.
            return new MutationOutcome.Succeeded(new MutationReceipt(operation, affected,
                new UndoAvailability.Available(revision.Value), revision, payload.Format(), true,
                Recovered(answered)));
        }
    }

    public async Task<MutationOutcome> RestoreCompositionAsync(CompositionRestore request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var receipt = request.Receipt;
        // Receipts that cannot be replayed are answered with the outcome ReceiptReplay gives,
        // before anything else is checked.
        if (ReceiptReplay.Unavailable(receipt) is { } refused)
        {
            return refused;
        }
        // The receipt must have been made by this store and must carry a payload this class can
        // read.
        if (!StringComparer.Ordinal.Equals(request.Page.StoreId, _reads.StoreId) || Typo3CompositionPayload.TryRead(receipt.ReplayPayload) is not { } payload)
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This receipt was not issued by this TYPO3 store.");
        }
        // Restore is fenced like any write. The quoted revision must match the page as it stands
        // now.
        var (read, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }
        // The payload names the page uid and language it was made for. Both must match the page
        // that was just read.
        if (read!.Page.Address.Uid != payload.Page || read.Language != payload.Language)
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This receipt was issued for another TYPO3 page or language.");
        }
        // Dispatches on the payload's undo kind: "take" removes what was made, "return" puts
        // removed elements back, and any other kind moves an element back.
        if (payload.Undo == "take")
        {
            // Undoing an addition or a paste takes the made records away again, fenced by
            // the revisions the receipt made.
            if (request.PutBack is not null)
            {
                // A partial put-back makes sense only for an undone removal.
                return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                    "This change took nothing away, so there is nothing to put back; restore it whole instead. Nothing was changed.");
            }
            // Each made record is fenced by the revision the receipt recorded, keyed by its item
            // id in the same GUID form as instance keys.
            var made = new Dictionary<string, RevisionToken>(StringComparer.OrdinalIgnoreCase);
            foreach (var revision in receipt.Made)
            {
                made[revision.Item.ItemId.ToString("D")] = revision.Revision;
            }
            // A collection payload names children, whose table comes from the schema's definition
            // of that field; otherwise the uids are tt_content elements.
            var collection = payload.Collection;
            var instanceKeys = collection is not null
                ? payload.Children.Select(child => InstanceKeyOf(RecordAddress.Of(ChildTableOf(collection), child))).ToArray()
                : payload.Elements.Select(element => InstanceKeyOf(RecordAddress.Of("tt_content", element))).ToArray();
            // TakeAsync sends one removal step and builds its own receipt, reported as
            // ContentOperation.Restore.
            return await TakeAsync(request.Page, read, request.ExpectedRevision!, instanceKeys,
                made, ContentOperation.Restore, cancellationToken).ConfigureAwait(false);
        }
        // A removal is undone through TYPO3's own restore.
        if (payload.Undo == "return")
        {
            return await ReturnAsync(request, read, payload, cancellationToken).ConfigureAwait(false);
        }
        // Moving back takes nothing away, so a put-back list is refused.
        if (request.PutBack is not null)
        {
            return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                "This change took nothing away, so there is nothing to put back; restore it whole instead. Nothing was changed.");
        }
        // The element's former slot and index, as recorded when it was moved.
        var moved = payload.Moved;
        // The move back runs through MoveAsync, with every check a direct move makes.
        return await MoveAsync(request.Page, read, request.ExpectedRevision!, InstanceKeyOf(RecordAddress.Of("tt_content", moved.Uid)),
            moved.Slot, moved.Index, ContentOperation.Restore, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Undoes a removal through TYPO3's own restore, then moves the put-back elements to the
    /// places the caller chose.
    /// </summary>
    [SuppressMessage("Design", "CA1502", Justification = "Each line is one deliberate, named defence against a reverted definition or a changed composition under the undo.")]
    private async Task<MutationOutcome> ReturnAsync(CompositionRestore request, PageRead read,
        Typo3CompositionPayload payload, CancellationToken cancellationToken)
    {
        // The caller's page reference, pinned to the page that was read.
        var exact = Exact(request.Page, read.Page);
        // By default each removed element targets the slot and index it had before its removal.
        var targets = payload.Removed.Select(place =>
        {
            var address = RecordAddress.Of("tt_content", place.Uid);
            return (Place: place, InstanceKey: InstanceKeyOf(address), Slot: place.Slot, place.Index);
        }).ToList();
        // A put-back list from the caller replaces those targets, after the checks below.
        if (request.PutBack is { } chosen)
        {
            // TYPO3 restores a whole removal at once, so the list must name as many elements as
            // were removed.
            if (chosen.Count != payload.Removed.Count)
            {
                return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                    "TYPO3 puts back every content element of a removal together; restore the whole removal instead. Nothing was changed.");
            }
            var choices = new List<(Typo3CompositionPayload.Place Place, string InstanceKey, string Slot, int Index)>();
            // Each chosen placement is checked against the payload and the current page.
            foreach (var placement in chosen)
            {
                // When no key matches, FirstOrDefault yields a default tuple whose Place is null,
                // which is refused below.
                var target = targets.FirstOrDefault(target => string.Equals(target.InstanceKey, placement.InstanceKey, StringComparison.OrdinalIgnoreCase));
                if (target.Place is null)
                {
                    return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                        $"This change did not take '{placement.InstanceKey}' away, so it cannot be put back. Nothing was changed.");
                }
                // TYPO3 puts an element back into the column it was removed from, so no
                // other column can be asked for.
                if (PlacementOf(read, placement.InstanceKey) is not null)
                {
                    // An element that is already on the page cannot be put back.
                    return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                        $"'{placement.InstanceKey}' is on the page already. Nothing was changed.");
                }
                // Only the element's original slot is accepted, so a choice can change only its
                // position within that slot.
                if (!string.Equals(placement.SlotKey, target.Slot, StringComparison.OrdinalIgnoreCase))
                {
                    return Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                        $"TYPO3 puts a content element back into the column it was removed from; '{placement.SlotKey}' is another. Nothing was changed.");
                }
                // Keeps the caller's position for that slot.
                choices.Add((target.Place, target.InstanceKey, placement.SlotKey, placement.Position));
            }
            // The checked choices replace the recorded targets.
            targets = choices.Select(choice => (choice.Place, choice.InstanceKey, choice.Slot, choice.Index)).ToList();
        }
        // The quoted revision fences the restore step.
        var expected = request.ExpectedRevision!;
        {
            // One restore step names the recorded mutation id and carries the quoted page revision
            // as its only fence.
            var sent = await SendAsync(read, expected, "restore", new RestoreRequest(payload.Mutation, [expected.Value]), cancellationToken).ConfigureAwait(false);
            // A failed restore step ends the undo here, before any element is moved.
            if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            {
                return Typo3WriteAnswers.Of(sent, exact, ContentOperation.Restore, "page");
            }
            // Without the page's new revision the elements may be back, but no receipt can claim
            // undo.
            if (PageToken(answered.Answer, read) is not { } token)
            {
                return Unaccounted(exact, ContentOperation.Restore, answered);
            }
            // Drops the page, the restored elements and every record the answer names from the
            // held reads.
            Forget(read, [.. payload.Removed.Select(place => RecordAddress.Of("tt_content", place.Uid))], answered.Answer);
            Report(read, exact);
            // This receipt's replay takes the restored elements away again. It is kept even if
            // later moves fail, and it opens every Partial answer.
            var restored = PutBackReceipt(exact, read, request.Page.Locale, payload.Removed, answered.Answer, token, Recovered(answered));
            // Only a put-back the caller placed itself moves anything afterwards.
            var moves = targets.Where(_ => request.PutBack is not null).ToList();
            // Without a put-back list the predicate drops every target, so the restored receipt
            // alone is the answer.
            if (moves.Count == 0)
            {
                return new MutationOutcome.Succeeded(restored);
            }
            // Each move quotes the page revision that the previous step produced, starting from
            // the restore's.
            var cursor = RevisionToken.From(token);
            var done = new List<MutationReceipt>();
            // Moves run in the order the caller listed them.
            for (var index = 0; index < moves.Count; index++)
            {
                // The element's key, the slot it should stand in and its position there.
                var (placement, key, slotKey, position) = moves[index];
                MutationOutcome outcome;
                try
                {
                    // Once the removal is undone, the moves run to the end uncancelled.
                    if (await _reads.FreshAsync(_reader, read.Page.Id, read.Language, CancellationToken.None).ConfigureAwait(false)
                            is not { } fresh || await ReadAsync(fresh, read.Language, CancellationToken.None).ConfigureAwait(false)
                            is not { } moved)
                    {
                        // When the page cannot be read again, the moves still to come are reported
                        // undone, together with the reason.
                        return Partial(restored, done, moves.Skip(index).Select(move => move.InstanceKey), "the page could not be read again");
                    }
                    // An element already standing where it was asked for is not moved.
                    if (PlacementOf(moved, key) is var now && now is not null
                        && string.Equals(now.Value.Slot.Key, slotKey, StringComparison.OrdinalIgnoreCase) && now.Value.Index == position)
                    {
                        // Skips an element that is already in place. The revision cursor stays as
                        // it is, because nothing was sent.
                        continue;
                    }
                    // Each move goes through MoveAsync, which checks the pointer the same way a
                    // direct move does.
                    outcome = await MoveAsync(request.Page, moved, cursor, key, slotKey, position, ContentOperation.Restore,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (ContentWriteUnavailableException exception)
                {
                    // An unavailable write during a move becomes a partial outcome that lists this
                    // element and every later one.
                    return Partial(restored, done, moves.Skip(index).Select(move => move.InstanceKey), exception.Message);
                }
                if (outcome is not MutationOutcome.Succeeded succeeded)
                {
                    // Describe turns a rejection into its message; any other failure is reported
                    // with a short generic reason.
                    return Partial(restored, done, moves.Skip(index).Select(move => move.InstanceKey), Describe(outcome));
                }
                // Completed moves are listed as steps in any later partial outcome.
                done.Add(succeeded.Receipt);
                // The next move quotes the revision this move produced.
                cursor = succeeded.Receipt.NewRevision!;
            }
            // When every element was skipped, the restore receipt stands alone. Otherwise its
            // payload and made revisions are kept, but undo is offered at the last move's
            // revision.
            return done.Count == 0
                ? new MutationOutcome.Succeeded(restored)
                : new MutationOutcome.Succeeded(new MutationReceipt(ContentOperation.Restore, restored.Touched,
                    new UndoAvailability.Available(cursor.Value), cursor, restored.ReplayPayload, true,
                    restored.Warnings, null, null, null, restored.Made, restored.Placements));
        }
    }

    /// <summary>
    /// Lists the restore first, then each completed move, then one unfinished step per remaining
    /// key, each carrying the same reason.
    /// </summary>
    private static MutationOutcome Partial(MutationReceipt restored, IReadOnlyList<MutationReceipt> moves,
        IEnumerable<string> remaining, string why) =>
        new MutationOutcome.Partial(
            new[] { new MutationStep("The content elements were put back in TYPO3, where they stood before their removal.", restored) }
                .Concat(moves.Select(move => new MutationStep("A content element was moved to the place asked for.", move))),
            remaining.Select(key => new MutationStep($"The content element {key} was not moved to the place asked for: {why}")).ToArray());

    /// <summary>The receipt whose replay takes the put-back elements away again, placed where TYPO3 put them back.</summary>
    private MutationReceipt PutBackReceipt(ContentRef exact, PageRead read, string locale,
        IReadOnlyList<Typo3CompositionPayload.Place> removed, MutationAnswer answer, string pageToken, IReadOnlyList<string> warnings)
    {
        // The undo of this receipt is fenced by the page revision TYPO3 named for the restore.
        var revision = RevisionToken.From(pageToken);
        var made = new List<MadeItemRevision>();
        var placed = new List<PlacedComponent>();
        var affected = removed.Select(place => RecordAddress.Of("tt_content", place.Uid)).ToArray();
        // Each put-back element gets a reference, a placement and, where possible, a made
        // revision.
        foreach (var place in removed)
        {
            var address = RecordAddress.Of("tt_content", place.Uid);
            var reference = Ref(address, locale);
            // Uses the element's revision in this language, or else in language 0. An element
            // without either is left out of Made but still listed in the placements.
            if ((answer.TokenOf(address.Table, address.Uid, read.Language) ?? answer.TokenOf(address.Table, address.Uid, 0)) is { } token)
            {
                made.Add(new MadeItemRevision(reference, RevisionToken.From(token)));
            }
            // The type recorded at removal decides the placement's component key and name.
            var type = _reads.Types.TypeOf(address.Table, place.Type);
            placed.Add(new PlacedComponent(InstanceKeyOf(address), ComponentKeyOf(type), type.Name, reference, typeName: type.Name));
        }
        // Replaying this receipt removes the put-back elements from the page again with a "take"
        // payload.
        var payload = Typo3CompositionPayload.Taking(read.Page.Address.Uid, read.Language, [.. affected.Select(address => address.Uid)]);
        return new MutationReceipt(ContentOperation.Restore,
            [exact, .. affected.Select(address => Ref(address, locale))],
            new UndoAvailability.Available(revision.Value), revision, payload.Format(), true, warnings,
            made: made, placements: placed);
    }

    private MutationOutcome Taken(ContentRef exact, PageRead read, ContentOperation operation,
        MutationSendResult<MutationAnswer>.Answered answered,
        IReadOnlyList<(RecordAddress Address, Typo3TypeInfo Type)> made,
        Typo3CompositionPayload payload, string what)
    {
        // Checked first: without the page's new revision nothing else in the answer is used.
        if (PageToken(answered.Answer, read) is not { } token)
        {
            return Unaccounted(exact, operation, answered);
        }
        var revisions = new List<MadeItemRevision>();
        var placements = new List<PlacedComponent>();
        foreach (var (address, type) in made)
        {
            // Each made record becomes a reference, a revision and a placement.
            var reference = Ref(address, exact.Locale);
            // Every made record must have its revision in the answer, in the language or else in
            // language 0. One missing revision makes the whole receipt unaccounted.
            if ((answered.Answer.TokenOf(address.Table, address.Uid, read.Language)
                ?? answered.Answer.TokenOf(address.Table, address.Uid, 0)) is not { } madeToken)
            {
                return Unaccounted(exact, operation, answered);
            }
            revisions.Add(new MadeItemRevision(reference, RevisionToken.From(madeToken)));
            placements.Add(new PlacedComponent(InstanceKeyOf(address), ComponentKeyOf(type), type.Name, reference, typeName: type.Name));
        }
        // Drops the page, the made records and every record the answer names from the held reads.
        Forget(read, made.Select(entry => entry.Address).ToArray(), answered.Answer);
        Report(read, exact);
        var revision = RevisionToken.From(token);
        // The success text is added after any recovery warning, and the receipt's undo is offered
        // at the page's new revision.
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, [exact, .. revisions.Select(entry => entry.Item)],
            new UndoAvailability.Available(revision.Value), revision, payload.Format(), true,
            [.. Recovered(answered), what], placements.FirstOrDefault(), made: revisions, placements: placements));
    }

    private async Task<(PageRead? Read, MutationOutcome? Refusal)> BeginAsync(CompositionRequest request, CancellationToken cancellationToken)
    {
        // The checks are ordered from cheapest to costliest: store, layer, reader, language,
        // quoted token, then page reads. Each failure returns a refusal or conflict with a null
        // read.
        if (!StringComparer.Ordinal.Equals(request.Page.StoreId, _reads.StoreId))
        {
            return (null, Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This page does not belong to this TYPO3 mount."));
        }
        // Any authoring layer is refused, because a page has only one composition per language.
        if (request.Layer is not null)
        {
            return (null, Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                "A TYPO3 page has one composition per language; it advertises no authoring layer. Nothing was changed."));
        }
        // A user who may not read is refused before the page is touched.
        if (!_reader.Reads)
        {
            return (null, Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                NoPersonReason + " Nothing was changed."));
        }
        // The request's locale must map to a language of this site.
        if (_reads.LanguageOf(request.Page.Locale) is not { } language)
        {
            return (null, Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural,
                $"This TYPO3 site has no language '{request.Page.Locale}'. Nothing was changed."));
        }
        // The quoted revision must be this page's own, in this language.
        var quoted = RevisionTokens.Read(request.ExpectedRevision!.Value);
        // The quoted token must parse as a page token of the pages table in the requested
        // language. Example: a token quoted for language 1 on a request whose locale maps to
        // language 0 gives NotIssuedForItem.
        if (quoted is not { IsPage: true, Table: "pages" } || quoted.Language != language)
        {
            return (null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));
        }
        // The first read may come from the held items.
        var item = await _reads.ItemAsync(_reader, request.Page.ItemId, language, cancellationToken).ConfigureAwait(false);
        // A page that cannot be found, or that is no page, is reported as gone.
        if (item is not { Kind: Typo3ItemKind.Page })
        {
            return (null, GonePage());
        }
        // The page uid in the token must be the uid of the page that was read.
        if (item.Address.Uid != quoted.Uid)
        {
            // A revision quoted for another page is malformed, not stale.
            return (null, new MutationOutcome.Conflict(null, ContentRevisionConflictKind.NotIssuedForItem));
        }
        // A held page whose revision differs from the quoted one is read afresh before it is judged.
        var arranged = RevisionTokens.Read(item.Coordinate(language)?.Token);
        // A differing Composition or Elements part, or an unreadable token, leads to a fresh read,
        // so a stale held copy never causes a false conflict.
        if (arranged is null || !string.Equals(arranged.Composition, quoted.Composition, StringComparison.Ordinal)
            || !string.Equals(arranged.Elements, quoted.Elements, StringComparison.Ordinal))
        {
            item = await _reads.FreshAsync(_reader, request.Page.ItemId, language, cancellationToken).ConfigureAwait(false);
            if (item is not { Kind: Typo3ItemKind.Page })
            {
                return (null, GonePage());
            }
        }
        // The page must have a row in this language after the fresh read.
        if (item.Coordinate(language) is not { } coordinate)
        {
            return (null, GonePage());
        }
        // Only the Composition part decides a conflict here. Elements are checked again in
        // TakeAsync for unfenced removals.
        var head = RevisionTokens.Read(coordinate.Token);
        if (head is null || !string.Equals(head.Composition, quoted.Composition, StringComparison.Ordinal))
        {
            // The conflict hands back the page's current token when it is not empty, so the caller
            // can retry against it.
            return (null, new MutationOutcome.Conflict(coordinate.Token is { Length: > 0 } token ? RevisionToken.From(token) : null,
                ContentRevisionConflictKind.Changed));
        }
        // The create-content right is required for every composition write, including moves and
        // removals.
        if (coordinate.Access is not { CreateContent: true })
        {
            return (null, Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Authorization,
                WriteDeniedReason + " Nothing was changed."));
        }
        // A final read builds the slots. When it fails, the page is reported as gone.
        return await ReadAsync(item, language, cancellationToken).ConfigureAwait(false) is { } read
            ? (read, null)
            : (null, GonePage());
    }

    private async Task<PageRead?> SourcePageAsync(ContentRef page, CancellationToken cancellationToken)
    {
        // The source must be in this store and in a language the site knows; otherwise there is no
        // read.
        if (!StringComparer.Ordinal.Equals(page.StoreId, _reads.StoreId) || _reads.LanguageOf(page.Locale) is not { } language)
        {
            return null;
        }
        // Reads the source page for the same language. Non-page items give null.
        var item = await _reads.ItemAsync(_reader, page.ItemId, language, cancellationToken).ConfigureAwait(false);
        return item is { Kind: Typo3ItemKind.Page } ? await ReadAsync(item, language, cancellationToken).ConfigureAwait(false) : null;
    }

    private Task<MutationSendResult<MutationAnswer>> SendAsync(PageRead read, RevisionToken expected, string endpoint,
        object body, CancellationToken cancellationToken) =>
        _writes.RunAsync(read.Page.Address, expected.Value, endpoint, body, _reader.User,
            answer => PageToken(answer, read), deltas: null, cancellationToken: cancellationToken);

    /// <summary>The page row's revision as TYPO3 answers it for this composition's language.</summary>
    private static string? PageToken(MutationAnswer answer, PageRead read) =>
        (answer.Owners ?? []).Concat(answer.Revisions ?? []).FirstOrDefault(revision
            => revision.Table == "pages" && revision.Uid == read.Page.Address.Uid && revision.Language == read.Language)?.Token;

    private static bool Within(PageRead read, Typo3PageSlots.Slot slot, RecordAddress element)
    {
        // The walk starts at the target slot's owner. A plain column has none, so the answer is
        // false at once.
        var owner = slot.Owner;
        // The walk stops after at most 64 levels, so an owner chain that loops cannot keep it
        // running.
        for (var depth = 0; owner is not null && depth < 64; depth++)
        {
            if (owner.Equals(element))
            {
                return true;
            }
            // Steps to the slot that holds the current owner, then to that slot's owner. An owner
            // in no slot ends the walk.
            owner = read.Slots.SlotOf(owner) is { } of ? of.Item1.Owner : null;
        }
        return false;
    }

    /// <summary>
    /// A collection slot offers only its child table's type. A column offers tt_content types it
    /// takes.
    /// </summary>
    private static bool Offers(Typo3PageSlots.Slot slot, Typo3TypeInfo type) =>
        slot.Kind == Typo3PageSlots.SlotKind.Collection
            ? type.Table == slot.ChildTable
            : type.Table == "tt_content" && slot.Takes(type.Type);

    /// <summary>
    /// The child table of a collection field as the schema names it; <c>tt_content</c> when
    /// the schema names none.
    /// </summary>
    private string ChildTableOf(Typo3CompositionPayload.Owner collection) =>
        _reads.Schema.Answer.Collections?.FirstOrDefault(entry => entry.Table == "tt_content" && entry.Field == collection.Field)?.Child ?? "tt_content";

    /// <summary>
    /// Drops the page, the records this change touched and every record TYPO3's answer names
    /// from the held reads, so the next read sees the change.
    /// </summary>
    private void Forget(PageRead read, IReadOnlyCollection<RecordAddress> records,
        MutationAnswer? answer = null)
    {
        // Collects the valid table and uid pairs that TYPO3 named in its answer, from both the
        // revisions and the owners.
        var named = (answer?.Revisions ?? []).Concat(answer?.Owners ?? [])
            .Where(revision => RecordAddress.IsTable(revision.Table)
                && RecordAddress.IsUid(revision.Uid))
            .Select(revision => RecordAddress.Of(revision.Table, revision.Uid));
        // The page id is always dropped, together with the given records and the named ones, each
        // only once.
        _reads.Forget(new[] { read.Page.Id }.Concat(records.Concat(named).Select(_reads.IdOf)).Distinct());
    }

    /// <summary>Announces that the page's composition changed.</summary>
    private void Report(PageRead read, ContentRef exact) =>
        ContentChangeFeed.Report(_changes, new ChangeNotice(exact.ToAddress(), null, null,
            ContentChangeKind.Saved, new ChangeObservation(
                ChangeOrigin.Local, null, new ChangeImage(new Typo3ContentBrowse(_reads, _reader).DisplayNameOf(read.Page, read.Language), null,
                    Guid.Empty, _reads.Types.TypeOf(read.Coordinate.Table, read.Coordinate.Type).Key, true)),
            backendId: _changes?.BackendId));

    /// <summary>A warning for a call whose answer was lost and then confirmed.</summary>
    private static IReadOnlyList<string> Recovered(MutationSendResult<MutationAnswer>.Answered answered) =>
        answered.Recovered
            ? ["TYPO3's answer to this change was lost on the way; Ixrovik asked TYPO3 and it confirmed the change."]
            : [];

    /// <summary>
    /// TYPO3 answered, so it has accounted for any change it made, but it did not name the
    /// page's new revision: no receipt may claim undo.
    /// </summary>
    private static MutationOutcome Unaccounted(ContentRef exact, ContentOperation operation,
        MutationSendResult<MutationAnswer>.Answered answered) =>
        new MutationOutcome.Succeeded(new MutationReceipt(operation, [exact],
            new UndoAvailability.Unavailable("TYPO3 confirmed the change without naming everything it changed, so it cannot be undone."),
            null, null, true, [.. Recovered(answered), "TYPO3 confirmed the change without naming the page's new revision: reload the page."]));

    /// <summary>
    /// Refusal for an unknown slot key, and also for a slot of the wrong kind.
    /// </summary>
    private static MutationOutcome NoSlot(string slotKey) =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, $"This page has no column '{slotKey}' in TYPO3. Nothing was changed.");

    /// <summary>
    /// Refusal for an instance key that is not on the page, or whose revision cannot be read.
    /// </summary>
    private static MutationOutcome NotPlaced(string instanceKey) =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, $"'{instanceKey}' is no content element of this page in TYPO3 (removed or moved meanwhile). Nothing was changed.");

    /// <summary>
    /// Refusal for a position past the end of the slot.
    /// </summary>
    private static MutationOutcome BeyondSlot() =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This position is beyond the column's content elements in TYPO3. Nothing was changed.");

    /// <summary>
    /// Refusal when the page cannot be read as a page in this language.
    /// </summary>
    private static MutationOutcome GonePage() =>
        Typo3WriteAnswers.Refuse(MutationOutcome.RejectionKind.Structural, "This page no longer exists in the TYPO3 workspace, or your backend user may not read it. Nothing was changed.");

    /// <summary>
    /// Turns a failed move into a short reason: a rejection's own message, a fixed text for a
    /// conflict, or a generic text otherwise.
    /// </summary>
    private static string Describe(MutationOutcome outcome) => (outcome as MutationOutcome.Rejected)?.Message ?? (outcome is MutationOutcome.Conflict ? "the page changed meanwhile." : "TYPO3 did not confirm it.");
}
