using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The composition face of an Umbraco mount: what is on a page, offered and changed. The kit
/// carries the contract and its policy (slot capacities, offered types, the undo receipts); this
/// face is the Umbraco behaviour under it: the page's block fields, the rows put and taken, and
/// one fenced save per change.
/// </summary>
/// <remarks>
/// An Umbraco block is content of its page: it is made, placed and set aside by saving the page,
/// never on its own. A block is never a page, so this face neither lists one as a page nor reads
/// one.
/// </remarks>
internal sealed class UmbracoContentComposition : IContentComposition
{
    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly UmbracoContentAccess _access;
    private readonly UmbracoWriterRights _writers;
    private readonly ItemWriteLanes<Guid> _lanes;
    private readonly ContentChangeFeed? _changes;
    private readonly string _defaultLocale;
    private readonly UmbracoLanguage? _defaultLanguage;
    private readonly bool? _sharedValuesFromAnyLanguage;

    private const string NothingChanged = "Nothing was changed.";

    /// <summary>The refusal of placing, moving or removing a block of a rich text field, whose blocks live inside its text.</summary>
    internal const string RichTextSlotReason =
        "The blocks of a rich text field are placed inside its text: move or remove them in the rich text editor. Nothing was changed.";

    /// <summary>
    /// Why the account may not change the page's shared (culture-invariant) blocks from a language
    /// other than the default one, or null where it may.
    /// </summary>
    private string? SharedBlocksReason(UmbracoCurrentUser user, string locale) =>
        _defaultLanguage is not null
        && !string.Equals(locale, _defaultLocale, StringComparison.OrdinalIgnoreCase)
            ? UmbracoSharedFields.ReasonFor(user, locale, _defaultLanguage, _sharedValuesFromAnyLanguage)
            : null;

    internal UmbracoContentComposition(
        UmbracoStoreReads reads,
        UmbracoReader reader,
        UmbracoContentAccess access,
        UmbracoWriterRights writers,
        ItemWriteLanes<Guid> lanes,
        ContentChangeFeed? changes,
        UmbracoLanguage? defaultLanguage = null,
        bool? sharedValuesFromAnyLanguage = null)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _writers = writers ?? throw new ArgumentNullException(nameof(writers));
        _lanes = lanes ?? throw new ArgumentNullException(nameof(lanes));
        _changes = changes;
        _defaultLocale = reads.DefaultLocale;
        _defaultLanguage = defaultLanguage;
        _sharedValuesFromAnyLanguage = sharedValuesFromAnyLanguage;
    }

    // -- Read --------------------------------------------------------------------------------

    /// <inheritdoc />
    public async Task<CompositionView?> LoadCompositionAsync(
        ContentRef reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A block is content, never a page: a block address or a site root has no composition, and
        // a missing page says so with no composition rather than an error.
        if (!Addressable(reference) || UmbracoStoreIds.IsRoot(reference.ItemId) || _reads.Blocks.DocumentOf(reference.ItemId) is not null)
        {
            return null;
        }

        var document = await _reads.ItemAsync(_reader, reference.ItemId, cancellationToken).ConfigureAwait(false);
        if (document is null || document.Kind != UmbracoItemKind.Document || document.Decision != UmbracoReadDecision.Readable
            || document.IsTrashed || document.Snapshot is null)
        {
            return null;
        }

        // Naming what a block is made of is a read of the block types: gather them before the
        // composition is read, ones that already are in the mount costing nothing.
        await EnsureBlockTypesAsync(document, cancellationToken).ConfigureAwait(false);

        // Block types were gathered just before, so the composition can name every block; one not
        // found would be named "Block".
        var composition = UmbracoPageComposition.Of(document, reference.Locale, _defaultLocale, _reads.Types);
        var exact = Exact(reference);

        // Every block's content is held for the page, rather than one read per block.
        ContentPrefetch.Hold(
            _reads.StoreId,
            composition.Slots.SelectMany(
                static s => s.Items,
                static (_, i) => i.Key).Append(document.Id));

        // Without the package (or a revision) the mount is read-only; otherwise the account's edit
        // right decides whether the composition may be changed.
        string? blocked = null;
        RevisionToken? token = null;
        // A document read with no revision cannot be fenced, so it is read-only the same as
        // without the package.
        if (!_reads.PackagePresent || document.Snapshot.Revision is not { } revision)
        {
            blocked =
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.";
        }
        else
        {
            if (!_access.MayEdit(exact, null))
            {
                blocked = MayNotEditReason;
            }
            else
            {
                // The token is issued only when the page is editable; its absence is what marks
                // the view read-only.
                token = UmbracoRevisionTokens.Issue(document.Id, revision);
            }
        }

        var editable = token is not null;
        // CanBeEmptied follows the slot alone, not the account's right, since it describes the
        // slot's rules rather than this account.
        var slots = composition.Slots.Select(slot => new CompositionSlot(
            key: slot.Key,
            displayName: slot.DisplayName,
            components: slot.Shown.Select(item => Placed(slot.Property, item, reference.Locale)),
            canEdit: editable && slot.Editable,
            // The offered types are the slot's own assignment, which also must exist: an assignment
            // to a deleted type is not on offer (it could only be written as nothing).
            offers: editable && slot.Editable
                ? slot.Offers.Select(Offer).Where(o => o is not null).Cast<ComponentTypeOffer>()
                : null,
            capacity: slot.Capacity,
            // The slot's type-level identity: the key of the block that owns the slot, if any.
            ownerInstanceKey: slot.Address.OwnerKey?.ToString("D")));

        return new CompositionView(exact, slots, token, blocked, null);
    }

    // -- Prepare -----------------------------------------------------------------------------

    /// <inheritdoc />
    public Task<CompositionContentPlan> PrepareCompoundContentAsync(
        CompositionContentPreparation request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An Umbraco block IS content of its page: it has no resource of its own to stage, so there
        // is no prepared content to exchange, nothing to read and nothing changed.
        throw new ContentWriteUnavailableException(PrepareUnsupportedReason);
    }

    /// <summary>
    /// The refusal of preparing an Umbraco block's own content (<see cref="PrepareCompoundContentAsync"/>):
    /// a block is made inside its page by the composition add itself, so its content is never a thing
    /// prepared apart from a placement.
    /// </summary>
    internal const string PrepareUnsupportedReason =
        "An Umbraco block is made inside its page by the composition add itself (its content is part of the page), "
        + "so there is no content to prepare apart from a placement. Nothing was read.";

    /// <summary>
    /// The reason a composition is shown read-only when the account may not change the page in its
    /// language.
    /// </summary>
    internal const string MayNotEditReason = "Your Umbraco account may not change this page's blocks in this language.";

    // -- Change the composition ---------------------------------------------------------------

    /// <inheritdoc />
    public Task<MutationOutcome> AddComponentAsync(CompositionAdd request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return WriteAsync(
            request,
            ContentOperation.CompositionAdd,
            edit =>
            {
                // The block's name is its type's name, always: a name asked for cannot be stored, and
                // the receipt says so.
                if (request.Name is not null)
                {
                    edit.Warnings.Add("An Umbraco block is named after its type; the name asked for is not stored.");
                }
                return Task.FromResult<MutationOutcome?>(
                    Add(edit, request.SlotKey, request.ComponentKey, request.Position, null));
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> CreateCompoundComponentAsync(
        CompositionCompoundCreate request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return WriteAsync(
            request,
            ContentOperation.CompositionCompoundCreate,
            edit =>
            {
                // An Umbraco block's content is of its own block type: the only content a fresh block
                // may be made with is its own type's.
                if (!Guid.TryParse(request.ComponentKey, out var componentKey)
                    || !Guid.TryParse(request.ContentTypeKey, out var contentTypeKey)
                    || componentKey != contentTypeKey)
                {
                    return Task.FromResult<MutationOutcome?>(Refuse(
                        MutationOutcome.RejectionKind.Structural,
                        "An Umbraco block's content is of its own block type: the content type must be the "
                        + "component's. Nothing was changed."));
                }

                edit.Warnings.Add("An Umbraco block is named after its type; the content name asked for is not stored.");
                return Task.FromResult<MutationOutcome?>(
                    Add(edit, request.SlotKey, request.ComponentKey, request.Position, request.InitialContent));
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> RemoveComponentsAsync(
        CompositionRemove request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return WriteAsync(
            request,
            ContentOperation.CompositionRemove,
            edit =>
            {
                // The whole batch taken out in one save, an unknown instance refused before anything
                // is written.
                foreach (var raw in request.InstanceKeys)
                {
                    if (!Guid.TryParse(raw, out var key))
                    {
                        return Task.FromResult<MutationOutcome?>(NotOnPage(raw));
                    }

                    // Already taken by an earlier key of this batch, whether named twice or taken
                    // with another block, so it is skipped rather than refused as not on the page.
                    if (edit.Taken.Contains(key))
                    {
                        continue;
                    }

                    var slot = edit.Page.SlotOf(key);
                    if (slot is null)
                    {
                        return Task.FromResult<MutationOutcome?>(NotOnPage(raw));
                    }

                    if (!slot.Editable)
                    {
                        // A block of a rich text field is placed inside its text: there is no list for
                        // it to be taken out of.
                        return Task.FromResult<MutationOutcome?>(Refuse(
                            MutationOutcome.RejectionKind.Structural, RichTextSlotReason));
                    }

                    // A key with no stated content revision is removed on the structural fence
                    // alone.
                    if (request.ContentRevisions.FirstOrDefault(r => Guid.TryParse(r.Key, out var k) && k == key).Value is { } stated)
                    {
                        // The block's own content, stated by the caller, is fenced the same way a write
                        // to that block's content is fenced.
                        if (edit.ContentFence(key, stated) is { } refused)
                        {
                            return Task.FromResult<MutationOutcome?>(refused);
                        }
                    }

                    if (edit.Run(new UmbracoCompositionStep(
                            UmbracoCompositionStepKind.Take, slot.Property.Alias, slot.Property.Culture,
                            key, null, 0, null, null)) is { } refusedTake)
                    {
                        return Task.FromResult<MutationOutcome?>(refusedTake);
                    }
                }
                return Task.FromResult<MutationOutcome?>(null);
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> MoveComponentAsync(
        CompositionMove request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return WriteAsync(
            request,
            ContentOperation.CompositionMove,
            edit =>
            {
                if (!Guid.TryParse(request.InstanceKey, out var key) || edit.Page.SlotOf(key) is not { } source)
                {
                    return Task.FromResult<MutationOutcome?>(NotOnPage(request.InstanceKey));
                }

                if (edit.Page.Slot(request.SlotKey) is not { } target)
                {
                    return Task.FromResult<MutationOutcome?>(NoSlot(request.SlotKey, edit.Locale));
                }

                if (!source.Editable || !target.Editable)
                {
                    // A block of a rich text field cannot be moved out of the text it sits in.
                    return Task.FromResult<MutationOutcome?>(Refuse(MutationOutcome.RejectionKind.Structural, RichTextSlotReason));
                }

                // SlotOf already found the block in source, so First cannot miss here.
                var moved = source.Items.First(i => i.Key == key);

                // The offered types are enforced per target slot.
                if (!target.Offering(moved.ContentTypeKey))
                {
                    return Task.FromResult<MutationOutcome?>(Refuse(
                        MutationOutcome.RejectionKind.Structural,
                        $"'{target.DisplayName}' does not take a {TypeName(moved.ContentTypeKey)} block. {NothingChanged}"));
                }

                // The soft cap on the target (moving within one slot neither gains nor loses).
                if (!ReferenceEquals(source, target) && Full(target))
                {
                    return Task.FromResult<MutationOutcome?>(SlotFull(target));
                }

                var storedIndex = target.StoredIndex(request.Position, key);

                // Both slots sharing one property row means one value holds both places, so a
                // single Move step reorders it, even between grid areas.
                if (ReferenceEquals(source.Property, target.Property))
                {
                    return Task.FromResult<MutationOutcome?>(edit.Run(new UmbracoCompositionStep(
                        UmbracoCompositionStepKind.Move, target.Property.Alias, target.Property.Culture,
                        key, target.Address, storedIndex, null, null)));
                }

                // Across property rows: taken out and set in, two steps on one save. A block whose
                // type varies by culture, moved between rows of different cultures, would lose its
                // values in the other languages, so that move is refused before anything is taken.
                if (!string.Equals(source.Property.Culture, target.Property.Culture, StringComparison.OrdinalIgnoreCase)
                    && _reads.Types.Find(moved.ContentTypeKey)?.VariesByCulture == true)
                {
                    return Task.FromResult<MutationOutcome?>(Refuse(
                        MutationOutcome.RejectionKind.Structural,
                        "Moving this block between a shared and a per-language block field would lose its values in the other languages. Nothing was changed."));
                }

                if (edit.Run(new UmbracoCompositionStep(
                        UmbracoCompositionStepKind.Take, source.Property.Alias, source.Property.Culture,
                        key, null, 0, null, null)) is { } takeRefusal)
                {
                    return Task.FromResult<MutationOutcome?>(takeRefusal);
                }

                // Its current values, as the take captured them: set at the target, its settings and
                // content alongside.
                var current = UmbracoBlockEdits.AtEnd(target.Property.Value, edit.LastCapture);
                return Task.FromResult<MutationOutcome?>(edit.Run(new UmbracoCompositionStep(
                    UmbracoCompositionStepKind.Put, target.Property.Alias, target.Property.Culture,
                    key, target.Address, storedIndex, current, null)));
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> RestoreCompositionAsync(
        CompositionRestore request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var guard = Ixrovik.Integrations.Kit.ReceiptReplay.Unavailable(request.Receipt);
        if (guard is not null)
        {
            return Task.FromResult<MutationOutcome>(guard);
        }

        // The payload was written for one page and language, put back into another it would put
        // another page's values in.
        if (UmbracoCompositionPayload.TryRead(request.Receipt.ReplayPayload) is not { } payload
            || payload.Document != request.Page.ItemId
            || !string.Equals(payload.Locale, request.Page.Locale, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult<MutationOutcome>(Refuse(
                MutationOutcome.RejectionKind.Structural,
                "This composition receipt was not issued by this Umbraco store for this page, so it cannot be put back here."));
        }

        return WriteAsync(
            request,
            ContentOperation.CompositionRestore,
            edit =>
            {
                // When the host says what is to be put back, only those blocks are set in, each
                // from the step that took it away; otherwise the payload's whole reversal runs.
                if (request.PutBack is { } narrowed)
                {
                    foreach (var ask in narrowed)
                    {
                        // Only a Put step of the receipt's reversal can be put back, since it
                        // holds the capture of what the original change took away.
                        if (!Guid.TryParse(ask.InstanceKey, out var askKey)
                            || payload.Steps.FirstOrDefault(s => s.Kind == UmbracoCompositionStepKind.Put && s.Key == askKey) is not { } step)
                        {
                            return Task.FromResult<MutationOutcome?>(Refuse(
                                MutationOutcome.RejectionKind.Structural,
                                "The change being reversed did not take " + ask.InstanceKey
                                + " away, so it has nothing of it to put back. Nothing was changed."));
                        }

                        // A block already on the page is refused rather than put again, which
                        // would give it two entries under one key.
                        if (edit.Page.SlotOf(askKey) is not null)
                        {
                            return Task.FromResult<MutationOutcome?>(Refuse(
                                MutationOutcome.RejectionKind.Structural,
                                ask.InstanceKey + " is on the page already. Nothing was changed."));
                        }

                        if (edit.Page.Slot(ask.SlotKey) is not { } putSlot)
                        {
                            return Task.FromResult<MutationOutcome?>(NoSlot(ask.SlotKey, edit.Locale));
                        }

                        if (!putSlot.Editable)
                        {
                            return Task.FromResult<MutationOutcome?>(Refuse(
                                MutationOutcome.RejectionKind.Structural, RichTextSlotReason));
                        }

                        // The capture as taken when the asking slot is the same property row, else
                        // fitted to the asking slot's value.
                        var suited = string.Equals(step.Property, putSlot.Property.Alias, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(step.Culture, putSlot.Property.Culture, StringComparison.OrdinalIgnoreCase)
                            ? step.Capture!
                            : UmbracoBlockEdits.AtEnd(putSlot.Property.Value, step.Capture!);
                        if (edit.Run(new UmbracoCompositionStep(
                                UmbracoCompositionStepKind.Put, putSlot.Property.Alias, putSlot.Property.Culture,
                                askKey, putSlot.Address, putSlot.StoredIndex(ask.Position, null), suited, step.CapturedAt)) is { } refused)
                        {
                            return Task.FromResult<MutationOutcome?>(refused);
                        }

                        edit.Made.Add((askKey, step.CapturedAt));
                        // The page is rebuilt after each put so the next asked block's SlotOf and
                        // StoredIndex see the blocks set in before it.
                        edit.Rebuild();
                    }
                    return Task.FromResult<MutationOutcome?>(null);
                }

                // The whole reversal runs in the receipt's stored order, which is already last
                // step first.
                foreach (var inverse in payload.Steps)
                {
                    // A set-in written over newer content (the block was edited since) is a content
                    // fence on that block's own content revision.
                    if (inverse.Kind == UmbracoCompositionStepKind.Put
                        && request.Receipt.Made.FirstOrDefault(m => m.Item.ItemId == inverse.Key) is { } made
                        && edit.ContentFence(inverse.Key, made.Revision) is { } stale)
                    {
                        return Task.FromResult<MutationOutcome?>(stale);
                    }

                    if (edit.Run(inverse) is { } refusedStep)
                    {
                        return Task.FromResult<MutationOutcome?>(refusedStep);
                    }

                    if (inverse.Kind == UmbracoCompositionStepKind.Put)
                    {
                        edit.Made.Add((inverse.Key, inverse.CapturedAt));
                    }
                }
                return Task.FromResult<MutationOutcome?>(null);
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task<MutationOutcome> PasteComponentsAsync(
        CompositionPaste request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return WriteAsync(
            request,
            ContentOperation.CompositionAdd,
            async edit =>
            {
                if (edit.Page.Slot(request.SlotKey) is not { } target)
                {
                    return NoSlot(request.SlotKey, edit.Locale);
                }

                if (!target.Editable)
                {
                    return Refuse(MutationOutcome.RejectionKind.Structural, RichTextSlotReason);
                }

                var index = target.StoredIndex(request.Position, null);
                var pasted = 0;

                foreach (var source in request.Sources)
                {
                    if (!string.Equals(source.Page.StoreId, _reads.StoreId, StringComparison.Ordinal)
                        || !Guid.TryParse(source.InstanceKey, out var sourceKey))
                    {
                        return NotOnPage(source.InstanceKey);
                    }

                    // The open page pastes out of its own value, another page (or language) out of
                    // its saved one.
                    UmbracoPageComposition sourcePage;
                    if (source.Page.ItemId == edit.Document.Id
                        && string.Equals(source.Page.Locale, edit.Locale, StringComparison.OrdinalIgnoreCase))
                    {
                        sourcePage = UmbracoPageComposition.Of(edit.Document, edit.Locale, _defaultLocale, _reads.Types);
                    }
                    else
                    {
                        var sourceDocument = source.Page.ItemId == edit.Document.Id
                            ? edit.Document : await _reads.ItemAsync(_reader, source.Page.ItemId, CancellationToken.None).ConfigureAwait(false);
                        if (sourceDocument is null || sourceDocument.Kind != UmbracoItemKind.Document
                            || sourceDocument.Decision != UmbracoReadDecision.Readable
                            || sourceDocument.IsTrashed || sourceDocument.Snapshot is null)
                        {
                            return Refuse(MutationOutcome.RejectionKind.Authorization,
                                "You may not read the page the blocks were copied from. Nothing was changed.");
                        }

                        await EnsureBlockTypesAsync(sourceDocument, CancellationToken.None).ConfigureAwait(false);
                        sourcePage = UmbracoPageComposition.Of(sourceDocument, source.Page.Locale, _defaultLocale, _reads.Types);
                    }

                    var sourceSlot = sourcePage.SlotOf(sourceKey);
                    // A block of a rich text field is not offered as a paste source, since it is
                    // placed inside text and has no list entry to copy.
                    if (sourceSlot is null || !sourceSlot.Editable)
                    {
                        return NotOnPage(source.InstanceKey);
                    }

                    // The source block's entries, settings and content, copied with new identities
                    // and fitted to the target slot's value.
                    var taken = UmbracoBlockEdits.Take(
                        (JsonObject)sourceSlot.Property.Value.DeepClone(), sourceKey);
                    // A block with no content type reads as Guid.Empty, which no slot offers, so
                    // it is refused by the offer check.
                    var elementType = taken.ContentTypeKey ?? Guid.Empty;
                    if (!target.Offering(elementType))
                    {
                        return Refuse(MutationOutcome.RejectionKind.Structural,
                            $"'{target.DisplayName}' does not take a {TypeName(elementType)} block. {NothingChanged}");
                    }

                    // Capacity counts the blocks already pasted in this request, since the slot's
                    // Items are not rebuilt between puts; with cap 5, 3 items and 2 pasted, the
                    // third paste is refused.
                    if (target.Capacity is { } cap && target.Items.Count + pasted >= cap)
                    {
                        return SlotFull(target);
                    }

                    var fromCulture = sourceSlot.Property.Culture;
                    var toCulture = target.Property.Culture;
                    // Culture values are rewritten only when both rows are per-language and
                    // differ; from or to a shared row, the copied values keep their cultures as
                    // they are.
                    var converts = fromCulture is not null && toCulture is not null
                        && !string.Equals(fromCulture, toCulture, StringComparison.OrdinalIgnoreCase);
                    Func<string, string> toTarget = converts
                        ? culture => string.Equals(culture, fromCulture, StringComparison.OrdinalIgnoreCase)
                            ? toCulture! : culture
                        : static culture => culture;

                    var capture = UmbracoBlockEdits.Copy(taken, target.Property.Value, toTarget, Guid.NewGuid);
                    var put = edit.Run(new UmbracoCompositionStep(
                        UmbracoCompositionStepKind.Put, target.Property.Alias, target.Property.Culture,
                        capture.Key, target.Address, index + pasted, capture, null));
                    if (put is not null)
                    {
                        return put;
                    }

                    // Every pasted block is new (fresh keys), so its undo takes it out again.
                    edit.Made.Add((capture.Key, null));
                    edit.Placed.Add((target.Property, capture.Key, elementType));
                    pasted++;
                }
                return null;
            },
            cancellationToken);
    }

    // -- The one fenced save -------------------------------------------------------------------

    private MutationOutcome? Add(
        CompositionEdit edit,
        string? slotKey,
        string? componentKey,
        int position,
        FieldPatch? initial)
    {
        if (edit.Page.Slot(slotKey) is not { } slot)
        {
            return NoSlot(slotKey, edit.Locale);
        }

        if (!slot.Editable)
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, RichTextSlotReason);
        }

        if (!Guid.TryParse(componentKey, out var elementType) || !slot.Offering(elementType))
        {
            return Refuse(
                MutationOutcome.RejectionKind.Structural,
                $"'{componentKey}' is not a block type '{slot.DisplayName}' offers. {NothingChanged}");
        }

        if (Full(slot))
        {
            return SlotFull(slot);
        }

        // The block type's own definition: its properties are what the initial values are written to.
        if (_reads.Types.Find(elementType) is not { } blockType)
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, "The block type could not be read. Nothing was changed.");
        }

        var contentKey = Guid.NewGuid();
        var values = new JsonArray();
        if (initial is not null)
        {
            // Each written value's name and editor through the same mapping every addressed write
            // uses; an unresolvable value refuses rather than storing half a block.
            var placeValue = new UmbracoBlockPlace(
                edit.Document, slot.Property.Property, slot.Property.Culture,
                contentKey, elementType, [], [], HasContent: false);
            // Initial values go through the same encoding as any addressed write; one refused
            // value refuses the whole add, so no block is stored half filled.
            var (writes, refused) = UmbracoFieldWrites.Encode(
                new UmbracoWriteTarget(edit.Document, placeValue, UmbracoBlockPlaces.ItemOf(placeValue), blockType), initial, edit.Locale,
                _reads.StoreId, _reads.Types,
                mediaTypeAliasOf: MediaTypeAliasOf);
            if (refused is not null)
            {
                return refused;
            }

            foreach (var (layout, patch) in writes)
            {
                // A write with no patch is skipped, so the block keeps that property's default.
                if (patch is null)
                {
                    continue;
                }

                values.Add(new JsonObject
                {
                    ["alias"] = layout.Alias,
                    ["culture"] = layout.VariesByCulture ? edit.Locale : null,
                    ["segment"] = null,
                    ["editorAlias"] = _reads.Types.ShapeOf(layout)?.EditorAlias,
                    ["value"] = patch.DeepClone(),
                });
            }
        }

        var capture = NewBlock(edit, slot, contentKey, elementType, values);
        var outcome = edit.Run(new UmbracoCompositionStep(
            UmbracoCompositionStepKind.Put, slot.Property.Alias, slot.Property.Culture,
            contentKey, slot.Address, slot.StoredIndex(position, null), capture, null));
        if (outcome is not null)
        {
            return outcome;
        }

        // A new block has no earlier content revision to fence, so its undo takes it out without a
        // content check.
        edit.Made.Add((contentKey, null));
        edit.Placed.Add((slot.Property, contentKey, elementType));
        return null;
    }

    /// <summary>One new block entry, fitted to the target slot's own existing configuration.</summary>
    private UmbracoBlockCapture NewBlock(
        CompositionEdit edit,
        UmbracoCompositionSlot slot,
        Guid contentKey,
        Guid elementType,
        JsonArray values)
    {
        var configuration = slot.Property.Configuration;
        var blockType = configuration.BlockType(elementType);
        var value = slot.Property.Value;
        var grid = string.Equals(slot.Property.EditorAlias, "Umbraco.BlockGrid", StringComparison.Ordinal);
        // A settings row is written only when the block type has a settings type; its key is fresh
        // like the content key.
        Guid? settingsKey = blockType.SettingsElementTypeKey is not null ? Guid.NewGuid() : null;

        // The layout entry takes the $type of the slot's existing layout entries where they carry
        // one, else none: representations are recognised, never invented.
        var layoutEntry = new JsonObject();
        var layoutAlias = UmbracoBlockEdits.LayoutAliasOf(value);
        if (layoutAlias is not null
            && (value["layout"]![layoutAlias] is JsonArray layoutEntries)
            && layoutEntries.OfType<JsonObject>().FirstOrDefault(i => i.ContainsKey("$type")) is { } existing)
        {
            layoutEntry["$type"] = existing["$type"]!.DeepClone();
        }
        layoutEntry["contentKey"] = contentKey.ToString("D");
        layoutEntry["settingsKey"] = settingsKey?.ToString("D");
        if (grid)
        {
            // A grid entry spans its area's columns (the grid's own count otherwise) and one row,
            // with its block type's areas empty.
            layoutEntry["columnSpan"] = slot.Area?.ColumnSpan ?? configuration.GridColumns ?? 12;
            layoutEntry["rowSpan"] = 1;
            layoutEntry["areas"] = new JsonArray(blockType.Areas.Select(a => (JsonNode)new JsonObject
            {
                ["key"] = a.Key.ToString("D"),
                ["items"] = new JsonArray(),
            }).ToArray());
        }

        var contentRow = new JsonObject
        {
            ["key"] = contentKey.ToString("D"),
            ["contentTypeKey"] = elementType.ToString("D"),
            ["values"] = values,
        };

        JsonObject[] settingsRows = settingsKey is not { } sKey
            ? []
            :
            [
                new JsonObject
                {
                    ["key"] = sKey.ToString("D"),
                    ["contentTypeKey"] = blockType.SettingsElementTypeKey!.Value.ToString("D"),
                    ["values"] = new JsonArray(),
                },
            ];

        // A block of an INVARIANT type written with a culture is refused by the store, so the
        // expose row's culture is null there, per the element type's own shape.
        var exposeCulture = UmbracoBlockPlaces.ExposeVaries(edit.Document.TypeId, elementType, _reads.Types);
        var exposeRow = new JsonObject
        {
            ["contentKey"] = contentKey.ToString("D"),
            ["culture"] = exposeCulture ? edit.Locale : null,
            ["segment"] = null,
        };
        // Each entry is written at index 0 and then fitted by AtEnd to where it goes in the slot's
        // value.
        return UmbracoBlockEdits.AtEnd(value, new UmbracoBlockCapture(
            layoutEntry,
            [new UmbracoCapturedEntry(0, contentRow)],
            settingsRows.Select(r => new UmbracoCapturedEntry(0, r)).ToArray(),
            [new UmbracoCapturedEntry(0, exposeRow)]));
    }

    /// <summary>
    /// The one fenced save of a whole composition request: the property rows it names are set, taken or
    /// moved as the plan says, under the page's one lane, with the no-change answer, the made blocks'
    /// new identities and a fenced undo.
    /// </summary>
    private async Task<MutationOutcome> WriteAsync(
        CompositionRequest request,
        ContentOperation operation,
        Func<CompositionEdit, Task<MutationOutcome?>> plan,
        CancellationToken cancellationToken)
    {
        var page = request.Page;
        if (!_reads.PackagePresent)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Applicability,
                "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
        }

        if (!string.Equals(page.StoreId, _reads.StoreId, StringComparison.Ordinal))
        {
            return Refuse(MutationOutcome.RejectionKind.Structural, "This page does not belong to this Umbraco mount.");
        }

        // An Umbraco page has one composition: no request may name a layer.
        if (request.Layer is not null)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Structural,
                "An Umbraco page has one composition and advertises no layer. Nothing was changed.");
        }

        if (!Addressable(page))
        {
            return Refuse(
                MutationOutcome.RejectionKind.Structural,
                $"This Umbraco site has no language '{page.Locale}' to change the page's blocks in.");
        }

        // A block is content, never a page: aimed at one, or at a site root, there is no composition
        // to change and nothing is touched.
        if (UmbracoStoreIds.IsRoot(page.ItemId) || _reads.Blocks.DocumentOf(page.ItemId) is not null)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Structural,
                "Only an Umbraco page has a composition (a block or a root container has none).");
        }

        var stated = request.ExpectedRevision;
        // A missing token, one for another page, or one that does not read is a structural
        // conflict with no current token, since nothing can be compared.
        if (!UmbracoRevisionTokens.TryRead(stated, out var statedDocument, out var revision) || statedDocument != page.ItemId)
        {
            return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Structural);
        }

        string? shared;
        try
        {
            // The account's rights for this locale and for updating content are checked before the
            // page's lane is entered.
            var user = await _writers.OfAsync(_reader, cancellationToken).ConfigureAwait(false);
            if (!user.MayWriteLocale(page.Locale))
            {
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    $"Your Umbraco account may not edit content in {page.Locale} (its user groups do not allow that language). Nothing was changed.");
            }

            if (!UmbracoWriterRights.MayUpdate(user))
            {
                return Refuse(
                    MutationOutcome.RejectionKind.Authorization,
                    "Your Umbraco account may not edit content (its user groups do not grant Update). Nothing was changed.");
            }

            // Shared block fields may only be changed where the account may fill shared values.
            shared = SharedBlocksReason(user, page.Locale);
        }
        catch (UmbracoRefusedException refusal)
        {
            return UmbracoWriteAnswers.BeforeWrite(refusal, NothingChanged, "page");
        }

        // The page's one revision cannot move under another of its writes while the lane is held:
        // a concurrent change of the same page queues behind, then refuses as stale.
        using var lane = await _lanes.EnterAsync(page.ItemId, cancellationToken).ConfigureAwait(false);
        // A barred lane means an earlier write's outcome is unknown; writing on could stack a
        // change on an unseen state, so everything is refused until reconnection.
        if (lane.IsBarred)
        {
            return Refuse(
                MutationOutcome.RejectionKind.Structural,
                "An earlier write to this Umbraco page was sent but never confirmed, so its outcome is unknown. "
                + "Nothing more is written to it through this connection until the Umbraco mount is reconnected; check the page in Umbraco first.");
        }

        var exact = Exact(page);
        MutationOutcome? refused;
        CompositionEdit edit;
        try
        {
            // The snapshot cached for the stated revision is used as it stands; only when none is
            // held is the page read fresh and its revision compared, so a stale token read fresh
            // answers SupersededStructural with the current revision's token, letting the caller
            // retry against it.
            UmbracoItem? document = _reads.Snapshots.At(_reader.Key, page.ItemId, revision);
            if (document is null)
            {
                document = await _reads.ReadFreshAsync(_reader, page.ItemId, cancellationToken).ConfigureAwait(false);
                if (document is null || document.IsTrashed)
                {
                    return Refuse(
                        MutationOutcome.RejectionKind.Structural,
                        "This page no longer exists in Umbraco (or is in the recycle bin). Nothing was changed.");
                }

                if (document.Decision != UmbracoReadDecision.Readable || document.Snapshot is null)
                {
                    return Refuse(
                        MutationOutcome.RejectionKind.Authorization,
                        "Your Umbraco account may not read this page, so it may not change it. Nothing was changed.");
                }

                if (document.Snapshot.Revision is not { } current)
                {
                    return Refuse(
                        MutationOutcome.RejectionKind.Structural,
                        "The Ixrovik.Umbraco package is not installed on this Umbraco site, so the mount is read-only (tree and form, refreshed when opened). Edit it in Umbraco.");
                }

                // The stated revision is fenced here before any step runs, and again by the patch
                // fence at the save, so a change made between this read and the write is still
                // refused.
                if (current != revision)
                {
                    return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(page.ItemId, current), ContentRevisionConflictKind.SupersededStructural);
                }
            }

            // Naming what a changed block is made of is a read of the block types: gather them
            // before the composition is read and put back.
            await EnsureBlockTypesAsync(document, cancellationToken).ConfigureAwait(false);
            // The edit is built inside the lane and after the revision check, so every step the
            // plan runs sees the page exactly as it stood at the stated revision.
            edit = new CompositionEdit(this, document, page.Locale, revision);
            refused = await plan(edit).ConfigureAwait(false);
            if (refused is not null)
            {
                return refused;
            }
        }
        catch (UmbracoRefusedException refusal)
        {
            return UmbracoWriteAnswers.BeforeWrite(refusal, NothingChanged, "page");
        }

        // Only rows a step actually altered are written; an operation whose steps leave every row
        // as it was is answered as a no-change success with no undo.
        var changed = edit.Page.Properties.Where(p => p.Changed).ToArray();

        // A change touching a shared (culture-invariant) block field is refused where the account
        // may not fill shared values.
        if (shared is not null && changed.Any(p => p.Culture is null))
        {
            return Refuse(MutationOutcome.RejectionKind.Authorization, $"{shared} {NothingChanged}");
        }

        if (changed.Length == 0)
        {
            return new MutationOutcome.Succeeded(new MutationReceipt(
                operation,
                exact,
                new UndoAvailability.Unavailable("This change changed nothing, so there is nothing to undo."),
                request.ExpectedRevision,
                warnings: ["Nothing was written: the page already was as asked."]));
        }

        // Every changed property row is set in the one save, fenced to the revision the change was
        // planned against: a save under another editor's later changes is refused as a revision
        // conflict, not written over them.
        var operations = changed.Select(p => UmbracoPatchOperation.SetValue(p.Alias, p.Culture, null, p.Value.DeepClone(), p.Stored)).ToArray();
        UmbracoWriteAck ack;
        try
        {
            ack = await _reads.Journal.WriteAsync(
                "document",
                page.ItemId,
                revision,
                edit.Document.Snapshot?.ContentHash,
                null,
                () => _reader.Gateways.Management.PatchDocumentAsync(page.ItemId, operations, new UmbracoFence(page.ItemId, revision), cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (UmbracoRefusedException failure)
        {
            // A failure after sending may still have been applied, so the answer probes the page's
            // revision instead of assuming nothing changed.
            return UmbracoWriteAnswers.AfterSend(failure, _reads, _lanes, exact, page.ItemId, operation, UmbracoWriteAnswers.Probe(page.ItemId, revision), page.ItemId, NothingChanged, null, "page");
        }
        // The cached item is dropped once the save is confirmed, so the next read sees the new
        // revision rather than the planned-against one.
        _reads.Forget(page.ItemId);

        ContentChangeFeed.Report(_changes, ContentChangeFeed.OwnSave(
            exact,
            changed.Select(p => new ChangeFieldValue(p.Property.Id, p.StoredRaw, p.Value.ToJsonString(), false)),
            new ChangeImage(
                edit.Document.NameFor(page.Locale, _defaultLocale),
                null,
                edit.Document.ParentId ?? Guid.Empty,
                edit.Document.TypeId.ToString("D")),
            _changes?.BackendId));

        // The new revision may be missing from the ack; the save has still happened, so it
        // succeeds with a warning, but no token can be issued and the made blocks get no
        // revisions.
        var newRevision = ack.RevisionOf(page.ItemId);
        var warnings = edit.Warnings.ToList();
        if (newRevision is null)
        {
            warnings.Add(ack.RevisionHeaderMalformed
                ? "Umbraco confirmed the change, but the package's revision header was unreadable, so the new revision is unknown: reload before the next change."
                : "Umbraco confirmed the change without naming its new revision, so the next change of this page reads it again.");
        }

        var newToken = newRevision is { } issued ? UmbracoRevisionTokens.Issue(page.ItemId, issued) : null;
        // Made blocks are reported only with a new token, since each one's revision is the page's
        // new revision; without it the list is empty.
        var made = newToken is null ? Array.Empty<MadeItemRevision>() : edit.Made
            .Select(m => new MadeItemRevision(BlockRef(m.Key, page.Locale), newToken,
                m.CaptureRevision is { } rev ? UmbracoRevisionTokens.Issue(page.ItemId, rev) : null))
            .ToArray();
        var placed = edit.Placed.Select(p => Placed(p.Property, new UmbracoSlotEntry(p.Key, p.ElementType, null, true), page.Locale)).ToArray();
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            [exact, ..made.Select(m => m.Item)],
            // The undo is fenced on the revision the save produced; with none named it is unavailable.
            newToken is not null
                ? new UndoAvailability.Available(newToken.Value)
                : new UndoAvailability.Unavailable("Umbraco named no revision for this change, so its undo cannot be fenced."),
            newToken,
            replayPayload: new UmbracoCompositionPayload(page.ItemId, page.Locale, edit.Inverse).Format(),
            warnings: warnings,
            placement: operation is ContentOperation.CompositionAdd or ContentOperation.CompositionCompoundCreate or ContentOperation.CompositionAdd ? placed.FirstOrDefault() : null,
            made: made,
            placements: operation == ContentOperation.CompositionAdd ? placed : null));
    }

    /// <summary>The store's one block ref form: a block rides under this mount's id with its own id as the native id.</summary>
    private ContentRef BlockRef(Guid key, string locale) =>
        new(_reads.StoreId, key, locale, VersionSelector.Unversioned, UmbracoStoreIds.NativeIdOf(key));

    /// <summary>The alias of an image's media type, one cached item read, for the media-holder property rules.</summary>
    private string? MediaTypeAliasOf(Guid mediaKey) => _reads.MediaTypeAliasOf(_reader, mediaKey);

    /// <summary>Whether the reference is this store's and names one of the site's languages.</summary>
    private bool Addressable(ContentRef reference) =>
        ContentRefGate.Serves(_reads.StoreId, reference)
        && _reads.Locales.Contains(reference.Locale, StringComparer.OrdinalIgnoreCase);

    /// <summary>The page's exact reference: unversioned, with its native id.</summary>
    private static ContentRef Exact(ContentRef reference) =>
        reference.WithVersion(VersionSelector.Unversioned).WithNativeId(UmbracoStoreIds.NativeIdOf(reference.ItemId));

    // -- Refusals and facts --------------------------------------------------------------------

    private static bool Full(UmbracoCompositionSlot slot) =>
        slot.Capacity is { } cap && slot.Items.Count >= cap;

    private static MutationOutcome SlotFull(UmbracoCompositionSlot slot) =>
        Refuse(
            MutationOutcome.RejectionKind.Structural,
            $"'{slot.DisplayName}' holds at most {slot.Capacity} blocks and is full. {NothingChanged}");

    private static MutationOutcome NoSlot(string? slotKey, string locale) =>
        Refuse(MutationOutcome.RejectionKind.Structural, $"This page has no place '{slotKey}' in {locale}. {NothingChanged}");

    private static MutationOutcome NotOnPage(string? instanceKey) =>
        Refuse(
            MutationOutcome.RejectionKind.Structural,
            $"The block {instanceKey} is not on this page. Nothing was changed.");

    private static MutationOutcome.Rejected Refuse(MutationOutcome.RejectionKind kind, string message) =>
        new(kind, message);

    /// <summary>
    /// The declared per-operation limitation map: every composition operation this face supports,
    /// each a verified round trip.
    /// </summary>
    internal static IReadOnlyList<StoreOperationCapability> DeclaredOperations { get; } =
    [
        new StoreOperationCapability(ContentOperation.CompositionAdd, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.CompositionRemove, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.CompositionMove, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.CompositionRestore, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.CompositionCompoundCreate, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.CompositionPaste, OperationGuarantee.Atomic),
        new StoreOperationCapability(ContentOperation.UpdateContentMediaFacts, OperationGuarantee.Atomic),
    ];

    // -- The types -----------------------------------------------------------------------------

    /// <summary>
    /// The component a slot offers for one permitted block type: the type's own key and name, or no
    /// offer at all when the type does not read (the block element is gone).
    /// </summary>
    private ComponentTypeOffer? Offer(UmbracoBlockTypeConfiguration blockType)
    {
        if (_reads.Types.Find(blockType.ContentElementTypeKey) is not { } info)
        {
            return null; // the assignment to a deleted type is not on offer (it could only be written as nothing)
        }

        return new ComponentTypeOffer(
            componentKey: info.Key,
            displayName: info.Name);
    }

    /// <summary>A block of the page: its OWN type key (the slot's assignment being its offers, not the block's identity), its store ref, its values' identity.</summary>
    internal PlacedComponent Placed(UmbracoCompositionProperty property, UmbracoSlotEntry item, string locale) =>
        new(
            instanceKey: item.Key.ToString("D"),
            componentKey: item.ContentTypeKey.ToString("D"),
            displayName: TypeName(item.ContentTypeKey),
            dataSource: new ContentRef(_reads.StoreId, item.Key, locale, VersionSelector.Unversioned, UmbracoStoreIds.NativeIdOf(item.Key)),
            settingsRevision: UmbracoBlockFingerprints.SettingsOf(property.Value, item.Key));

    private string TypeName(Guid elementType) =>
        _reads.Types.Find(elementType)?.Name ?? "Block";

    /// <summary>
    /// Reads the block types the page's block fields can hold: for each block-editor property of the
    /// document's own type, its block types' content (and settings) types, only when some are not
    /// already in the mount.
    /// </summary>
    private Task EnsureBlockTypesAsync(UmbracoItem document, CancellationToken cancellationToken)
    {
        // A document whose own type is not known yet has no block fields to gather, so nothing is
        // read.
        if (_reads.Types.Find(document.TypeId) is not { } own)
        {
            return Task.CompletedTask;
        }

        var wanted = new HashSet<Guid>();
        foreach (var property in own.Properties)
        {
            // Rich text fields are included because their blocks also need their types to be
            // named, though they cannot be changed here.
            if (_reads.Types.DataType(property.DataTypeId) is { EditorAlias: "Umbraco.BlockGrid" or "Umbraco.BlockList" or "Umbraco.RichText" } group)
            {
                foreach (var blockType in UmbracoBlockConfiguration.From(group).Blocks)
                {
                    wanted.Add(blockType.ContentElementTypeKey);
                    if (blockType.SettingsElementTypeKey is { } settingsKey)
                    {
                        wanted.Add(settingsKey);
                    }
                }
            }
        }

        // Types are fetched only when at least one wanted type is missing; then the whole set is
        // ensured in one call.
        return wanted.Any(e => _reads.Types.Find(e) is null)
            ? _reads.Types.EnsureAsync(wanted, [], cancellationToken: cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// One save of the composition under the page's lane: the page as the steps leave it, the inverse
    /// the receipt carries, the blocks made and placed, and the warnings the receipt carries. Built
    /// only by the change operations, under the lane, against the document as it was read for the
    /// expected revision.
    /// </summary>
    private sealed class CompositionEdit
    {
        private readonly UmbracoContentComposition _kit;
        private readonly long _revision;

        public CompositionEdit(UmbracoContentComposition kit, UmbracoItem document, string locale, long revision)
        {
            _kit = kit;
            _revision = revision;
            Document = document;
            Locale = locale;
            Page = UmbracoPageComposition.Of(document, locale, kit._defaultLocale, kit._reads.Types);
        }

        public UmbracoItem Document { get; }

        public string Locale { get; }

        public UmbracoPageComposition Page { get; private set; }

        /// <summary>Each step's inverse (prepended), the composed reversal a receipt carries.</summary>
        public List<UmbracoCompositionStep> Inverse { get; } = [];

        /// <summary>The blocks this save put, with the revision their content was captured at, if any.</summary>
        public List<(Guid Key, long? CaptureRevision)> Made { get; } = [];

        /// <summary>The blocks this save put, with the slot's property and the element type.</summary>
        public List<(UmbracoCompositionProperty Property, Guid Key, Guid ElementType)> Placed { get; } = [];

        public List<string> Warnings { get; } = [];

        /// <summary>Block keys already taken out by this edit.</summary>
        public HashSet<Guid> Taken { get; } = [];

        /// <summary>The capture of the most recent step.</summary>
        public UmbracoBlockCapture? LastCapture { get; private set; }

        /// <summary>
        /// One step against the page's value; its inverse is kept for the receipt and its capture's
        /// keys are marked taken.
        /// </summary>
        public MutationOutcome? Run(UmbracoCompositionStep step)
        {
            // The runner both changes the page's value and returns the step's inverse; a null
            // inverse is a refusal, and steps run before it stay only in this in-memory page,
            // which is never saved when the plan refuses.
            if (UmbracoCompositionRunner.Run(Page, step, _revision, out var refusal) is not { } inverse)
            {
                return Refuse(MutationOutcome.RejectionKind.Structural, refusal + " Nothing was changed.");
            }

            // Inverses are prepended so the receipt's reversal runs last step first: a move across
            // rows recorded as take then put is undone as take of the put, then put of the take.
            Inverse.Insert(0, inverse);
            if (inverse.Capture is { } capture)
            {
                LastCapture = capture;
                // Every key a step's capture holds is marked taken, so a batch removal naming a
                // block twice, or a block taken as part of another, skips it instead of refusing.
                foreach (var taken in capture.Keys)
                {
                    Taken.Add(taken);
                }
            }

            return null;
        }

        /// <summary>The page re-derived from its current values.</summary>
        public void Rebuild()
        {
            Page = Page.Rebuild(_kit._defaultLocale, _kit._reads.Types);
        }

        /// <summary>
        /// One block's own content must still be what it was at the stated revision: a content change
        /// since is a conflict.
        /// </summary>
        public MutationOutcome? ContentFence(Guid key, RevisionToken stated)
        {
            if (!UmbracoRevisionTokens.TryRead(stated, out var document, out var revision) || document != Document.Id)
            {
                return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Structural);
            }

            // A stated revision equal to the one planned against means the page, and so the block,
            // has not moved since; no fingerprint is needed.
            if (revision == _revision)
            {
                return null;
            }

            // The page's revision moved: the block's content fingerprint recorded at the stated
            // revision must match its current one. A block still unchanged passes; one edited since,
            // or one with no recorded fingerprint, is a conflict.
            _now ??= UmbracoBlockFingerprints.Of(Document.Snapshot!.Values);
            var basis = _kit._reads.Fingerprints.At(Document.Id, revision, key);
            // A block with no fingerprint recorded at the stated revision cannot be shown
            // unchanged, so it is a conflict even when its content is in fact the same.
            if (basis is not null
                && _now.TryGetValue(key, out var now)
                && string.Equals(basis, now, StringComparison.Ordinal))
            {
                return null;
            }

            // The conflict carries the token of the revision planned against, so the caller can
            // re-read the block there before retrying.
            return new MutationOutcome.Conflict(UmbracoRevisionTokens.Issue(Document.Id, _revision), ContentRevisionConflictKind.ContentChanged);
        }

        private IReadOnlyDictionary<Guid, string>? _now;
    }
}
