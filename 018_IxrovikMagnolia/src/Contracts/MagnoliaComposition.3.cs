/*
 * Restores, adds and pastes components on a Magnolia page. RestorePartsAsync undoes an earlier
 * composition change by putting taken entries back, taking made entries away again, or moving one
 * entry back to where it was. ReturnedReceipt and PartialReturn turn a finished or interrupted
 * put-back into a receipt whose own undo removes the same entries again. AddComponentAsync and
 * PasteComponentsAsync both open with BeginAsync, resolve the target slot, and send one command
 * fenced on the page's composition token. They then bind the new node ids and report them through
 * Taken.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Integrations.Kit.Connectors;
using Answered = Ixrovik.Integrations.Kit.Connectors.MutationSendResult<Ixrovik.Magnolia.Protocol.Answers.MutationAnswer>.Answered;

namespace Ixrovik.Magnolia.Contracts;

// SPEC-01 FR-018 · SPEC-01 P3-S1 — assembling a page's component composition out of Magnolia page parts. EVERY change
// goes through Magnolia's NAMED composition commands, fenced on the page's composition token. Copy/paste IS done, whole,
// through Magnolia's named PASTE command, which resolves the new ids itself in the order applied — so nothing is
// re-implemented by guesswork. A failure after some entries were put back is a PARTIAL outcome that names what completed.
internal sealed partial class MagnoliaComposition : IContentComposition
{
    /// <summary>
    /// The undo kind stored in the payload picks the inverse action. The "return" case is checked
    /// before the PutBack guard, so a selective put-back is accepted only for a change that took
    /// entries away.
    /// </summary>
    private async Task<MutationOutcome> RestorePartsAsync(CompositionRestore request, MagnoliaNode page, MagnoliaItemRevision expected, MagnoliaCompositionPayload payload, CancellationToken cancellationToken)
    {
        if (payload.Undo == "return")
        {
            return await ReturnPartsAsync(request, page, expected, payload.Return, cancellationToken).ConfigureAwait(false);
        }

        // Every undo kind other than "return" reaches this point, so a PutBack selection here is
        // refused before the tree is read.
        if (request.PutBack != null)
        {
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "This change took nothing away, so there is nothing to put back; restore it whole instead. Nothing was changed.");
        }

        if (payload.Undo == "take")
        {
            // Maps each made item's instance key to the revision recorded when it was made, so the
            // take is fenced per entry. Items whose address is no longer known get no fence. Keys
            // compare case-insensitively.
            var fences = new Dictionary<string, RevisionToken>(StringComparer.OrdinalIgnoreCase);
            foreach (MadeItemRevision made in request.Receipt.Made)
            {
                NodeAddress address = _reads.Identities.Known(made.Item.ItemId);
                if (address is not null)
                {
                    fences[MagnoliaPageSlots.InstanceKeyOf(address.Uuid)] = made.Revision;
                }
            }

            // If the page's item tree cannot be read, the first entry to take is reported as not
            // placed.
            MagnoliaItemTree tree = await _reads.ItemTreeAsync(_reader, page.Address, Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
            if (tree is null)
            {
                return NotPlaced(payload.Take[0]);
            }

            // Uuids are turned into instance keys so that they match the keys used in fences.
            return await TakePartsAsync(request.Page, page, expected, tree, payload.Take.Select<string, string>(MagnoliaPageSlots.InstanceKeyOf).ToArray(), fences, false, ContentOperation.CompositionRestore, cancellationToken).ConfigureAwait(false);
        }

        // Any other payload describes one moved entry. It is looked up in the current slots held
        // for the request's locale and then moved back to its recorded slot and position.
        MagnoliaCompositionPayload.MovedBack back = payload.Move;
        MagnoliaItemTree current = await _reads.ItemTreeAsync(_reader, page.Address, Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        (MagnoliaPartSlots.Slot, MagnoliaPartSlots.Placement)? entry = current is null
            ? null
            : EntryOf(HeldPartSlotsOf(current, request.Page.Locale), back.Uuid);
        // A missing tree and an entry that is no longer held both give the same NotPlaced answer.
        if (entry is not { } held)
        {
            return NotPlaced(back.Uuid);
        }

        return await MoveEntryAsync(request.Page, page, expected, held.Item1, held.Item2, back.Slot, back.Position, ContentOperation.CompositionRestore, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports the completed put-backs as the single finished step, for example "2 of 5 entries
    /// were put back". The caller's remaining steps are passed through unchanged.
    /// </summary>
    private MutationOutcome PartialReturn(ContentRef exact, MagnoliaNode page, string locale, IReadOnlyDictionary<string, MagnoliaStructuredField> lists, IReadOnlyList<(NodeAddress Address, ItemToken Token, bool Listed, string List)> done, Answered last, int total, IReadOnlyList<MutationStep> remaining)
    {
        return new MutationOutcome.Partial(
            [new MutationStep($"{done.Count} of {total} entries were put back in Magnolia.", ReturnedReceipt(exact, page, locale, lists, done, last))],
            remaining,
            null);
    }

    private MutationReceipt ReturnedReceipt(ContentRef exact, MagnoliaNode page, string locale, IReadOnlyDictionary<string, MagnoliaStructuredField> lists, IReadOnlyList<(NodeAddress Address, ItemToken Token, bool Listed, string List)> done, Answered last)
    {
        // The revision comes from the last answered command, so a later change is fenced on the
        // page state after the final put-back.
        MagnoliaItemRevision revision = MagnoliaItemRevision.Of(last.Answer, page.Address, true);
        // Cached missing-item and per-address state is dropped before ids are resolved and the
        // page change is reported.
        _reads.ForgetMissing();
        Forget(page, done.Select(entry => entry.Address).ToArray());
        Report(page, exact);

        // Each returned entry gets a ref with its known id, or with an id proposed from its
        // address when none is known. The address string is kept as the native id.
        var returned = done
            .Select(entry => (Entry: entry, Ref: new ContentRef(
                _reads.StoreId,
                _reads.Identities.Known(entry.Address) ?? MagnoliaItemIds.Proposed(entry.Address),
                locale,
                VersionSelector.Unversioned).WithNativeId(entry.Address.ToString())))
            .ToArray();

        // Only entries that were listed and whose list field is still present get a placement. The
        // other entries still appear among the refs.
        PlacedComponent[] placed = returned
            .Where(pair => pair.Entry.Listed && lists.TryGetValue(pair.Entry.List, out _))
            .Select(pair => Placement(lists[pair.Entry.List], pair.Ref.ItemId, MagnoliaPageSlots.InstanceKeyOf(pair.Entry.Address.Uuid), pair.Entry.Address.ToString(), 0, locale))
            .ToArray();

        RevisionToken token = revision.ToToken();
        // The receipt's undo takes the same uuids away again, so undoing a put-back removes
        // exactly what came back.
        MagnoliaCompositionPayload undo = MagnoliaCompositionPayload.Parts(
            MagnoliaCompositionPayload.Taking(page.Workspace, page.Address.Uuid, done.Select(entry => entry.Address.Uuid).ToArray()));

        // The page ref comes first, followed by one ref per returned entry. Each made revision
        // carries that entry's own item token, not the page token.
        return new MutationReceipt(
            ContentOperation.CompositionRestore,
            new[] { exact }.Concat(returned.Select(pair => pair.Ref)).ToArray(),
            new UndoAvailability.Available(token.Value),
            token,
            undo.Format(),
            true,
            Recovered(last),
            null,
            null,
            null,
            returned.Select(pair => new MadeItemRevision(pair.Ref, new MagnoliaItemRevision(pair.Entry.Token, null).ToToken(), null)).ToArray(),
            placed,
            null);
    }

    /// <summary>
    /// A list slot is tried first and handled as a list entry. Only when no list slot matches is
    /// the key resolved as a composition area, and only then is a template needed.
    /// </summary>
    public async Task<MutationOutcome> AddComponentAsync(CompositionAdd request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var (page, expected, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }

        MagnoliaPartSlots.Slot list = await ListSlotAsync(page, request.SlotKey, request.Page.Locale, cancellationToken).ConfigureAwait(false);
        if (list is not null)
        {
            return await AddEntryAsync(request, page, expected, list, cancellationToken).ConfigureAwait(false);
        }

        CompositionArea area = await AreaAsync(page, request.SlotKey, cancellationToken).ConfigureAwait(false);
        if (area is null)
        {
            return NoSlot(request.SlotKey);
        }

        string template = TemplateOf(request.ComponentKey);
        if (template == null)
        {
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "'" + request.ComponentKey + "' is no component type this Magnolia store offers. Nothing was changed.");
        }

        ContentRef exact = Exact(request.Page, page);
        // The command carries the expected composition token, so a concurrent change is caught by
        // the store. Any result other than an answer is mapped by MagnoliaWriteAnswers.Of.
        MutationSendResult<MutationAnswer> sent = await SendAsync(page, expected, CompositionStepRequest.Add(page.Workspace, page.Address.Uuid, area, template, request.Position, expected.Composition.ToString()), cancellationToken).ConfigureAwait(false);
        if (sent is not Answered answered)
        {
            return MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.CompositionAdd, "page", false);
        }

        // The answered uuid is prefixed with the page's workspace to form the new node's address.
        // Because the command was already answered, an unusable uuid yields Unaccounted rather
        // than a refusal.
        if (!NodeAddress.TryParse(page.Workspace + ":" + answered.Answer.Uuid, out NodeAddress made))
        {
            return Unaccounted(exact, ContentOperation.CompositionAdd, answered);
        }

        IReadOnlyDictionary<NodeAddress, Guid> bound = await BindAnsweredAsync([made]).ConfigureAwait(false);
        ContentRef component = Component(made, bound, request.Page.Locale);
        var placed = new PlacedComponent(MagnoliaPageSlots.InstanceKeyOf(made.Uuid), ComponentKeyOf(template), TypeName(template), component, null, null);
        return Taken(exact, page, ContentOperation.CompositionAdd, answered, [(made, component)], [placed], ["The component was added in Magnolia."]);
    }

    public async Task<MutationOutcome> PasteComponentsAsync(CompositionPaste request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var (page, expected, refusal) = await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return refusal;
        }

        // Pasting into a list slot is refused outright with PasteIntoListReason. Unlike add, there
        // is no list path.
        if (await ListSlotAsync(page, request.SlotKey, request.Page.Locale, cancellationToken).ConfigureAwait(false) is not null)
        {
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, PasteIntoListReason);
        }

        CompositionArea area = await AreaAsync(page, request.SlotKey, cancellationToken).ConfigureAwait(false);
        if (area is null)
        {
            return NoSlot(request.SlotKey);
        }

        // Every key is checked before anything is sent, and the first bad key refuses the whole
        // paste. Valid keys are normalised to the lowercase hyphenated "D" form, so "{0A1B…}"
        // becomes "0a1b…".
        var sources = new List<string>();
        foreach (CompositionPasteSource source in request.Sources)
        {
            if (!Guid.TryParse(source.InstanceKey, out Guid id))
            {
                return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability, "'" + source.InstanceKey + "' is no component of a Magnolia page. Nothing was changed.");
            }

            sources.Add(id.ToString("D"));
        }

        ContentRef exact = Exact(request.Page, page);
        // Templates are read before the paste, in source order, so that templates[i] lines up with
        // the i-th copy built below.
        IReadOnlyList<string> templates = await TemplatesAsync(request.Sources.Select(source => source.InstanceKey).ToArray(), request.Page.Locale, cancellationToken).ConfigureAwait(false);

        MutationSendResult<MutationAnswer> sent = await SendAsync(page, expected, CompositionStepRequest.Paste(page.Workspace, page.Address.Uuid, area, request.Position, sources, expected.Composition.ToString()), cancellationToken).ConfigureAwait(false);
        if (sent is not Answered answered)
        {
            return MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.CompositionPaste, "page", false);
        }

        var copies = new List<NodeAddress>();
        foreach (string source in sources)
        {
            // The answer's id map pairs each source uuid with the uuid of its copy, and the lookup
            // ignores case. A source with no entry leaves copy null and goes down the Unaccounted
            // path if the address does not parse.
            string copy = answered.Answer.IdMap?.FirstOrDefault(pair => string.Equals(pair.Key, source, StringComparison.OrdinalIgnoreCase)).Value;
            if (!NodeAddress.TryParse(page.Workspace + ":" + copy, out NodeAddress address))
            {
                return Unaccounted(exact, ContentOperation.CompositionPaste, answered);
            }

            copies.Add(address);
        }

        IReadOnlyDictionary<NodeAddress, Guid> bound = await BindAnsweredAsync(copies).ConfigureAwait(false);
        (NodeAddress Address, ContentRef Ref)[] pasted = copies
            .Select(address => (Address: address, Ref: Component(address, bound, request.Page.Locale)))
            .ToArray();
        // The index i pairs each copy with the template read for its source, because copies follow
        // the order of sources.
        PlacedComponent[] placed = pasted
            .Select((entry, i) => new PlacedComponent(MagnoliaPageSlots.InstanceKeyOf(entry.Address.Uuid), ComponentKeyOf(templates[i]), TypeName(templates[i]), entry.Ref, null, null))
            .ToArray();

        // The message switches on count. One copy reads "The component was pasted", while three
        // read "3 components were pasted".
        return Taken(exact, page, ContentOperation.CompositionPaste, answered, pasted, placed,
            [placed.Length == 1 ? "The component was pasted in Magnolia." : $"{placed.Length} components were pasted in Magnolia."]);
    }
}
