/*
 * Moves, removes and restores components on a Magnolia page, and the entries of lists inside them.
 * Each public method first calls BeginAsync, which returns either a refusal or the loaded page
 * node together with its expected revision. The work then goes to MoveAsync or TakeAsync. Each of
 * these reads the page tree, finds the target in the page's slots or its list entries, and sends
 * one composition step. It then forgets the affected nodes, reports the page, and returns a
 * receipt. That receipt's replay payload records how to undo the change, and
 * RestoreCompositionAsync reads it back to pick the inverse step.
 */
using System.Collections.Concurrent;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
///     Composition of one Magnolia page: its components and the entries of the lists inside them.
///     Every entry is matched and addressed by its own identity.
/// </summary>
internal sealed partial class MagnoliaComposition : IContentComposition
{
    /// <summary>Moves a component to a slot and position, or a list entry between areas.</summary>
    public async Task<MutationOutcome> MoveComponentAsync(CompositionMove request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (MagnoliaNode? page, MagnoliaItemRevision? expected, MutationOutcome? refused) =
            await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        // The page and expected revision are dereferenced only on the branch where BeginAsync gave
        // no refusal.
        return refused != null
            ? refused
            : await MoveAsync(request.Page, page!, expected!, request.InstanceKey, request.SlotKey, request.Position,
                ContentOperation.CompositionMove, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Removes components by their stable instance keys: one step removes the page's components
    ///     whole, and list entries are removed on their own.
    /// </summary>
    public async Task<MutationOutcome> RemoveComponentsAsync(CompositionRemove request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        (MagnoliaNode? page, MagnoliaItemRevision? expected, MutationOutcome? refused) =
            await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refused != null)
        {
            return refused;
        }

        // Fences map an instance key to the revision the caller last saw for that component. Keys
        // match in any letter case, and a repeated key keeps the last revision given.
        Dictionary<string, RevisionToken> fences = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string instanceKey, RevisionToken revision) in request.ContentRevisions)
        {
            fences[instanceKey] = revision;
        }

        return await TakeAsync(request.Page, page!, expected!, request.InstanceKeys, fences,
            ContentOperation.CompositionRemove, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MutationOutcome> RestoreCompositionAsync(
        CompositionRestore request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        MutationReceipt receipt = request.Receipt;
        // Receipts that carry nothing to replay are answered here, before any store read.
        if (ReceiptReplay.Unavailable(receipt) is { } unissued)
        {
            return unissued;
        }

        // A receipt is only read when the request names this store; a page in another store leaves
        // the payload null and is refused below.
        MagnoliaCompositionPayload? payload =
            StringComparer.Ordinal.Equals(request.Page.StoreId, _reads.StoreId)
                ? MagnoliaCompositionPayload.TryRead(receipt.ReplayPayload)
                : null;
        // The payload page must parse as a hyphenated GUID. If the requested item already has a
        // known address, that address's UUID must equal the payload page, ignoring case. This runs
        // before BeginAsync, so a receipt from another store causes no page read.
        if (payload == null || !Guid.TryParseExact(payload.Page, "D", out Guid payloadPage) ||
            _reads.Identities.Known(request.Page.ItemId) is { } known &&
            !known.Uuid.Equals(payloadPage.ToString("D"), StringComparison.OrdinalIgnoreCase))
        {
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation,
                "This receipt was not issued by this Magnolia store.");
        }

        (MagnoliaNode? page, MagnoliaItemRevision? expected, MutationOutcome? refused) =
            await BeginAsync(request, cancellationToken).ConfigureAwait(false);
        if (refused != null)
        {
            return refused;
        }

        // The loaded page's own address is checked again, because the request's item identity may
        // not have been known before BeginAsync.
        if (!page!.Address.Uuid.Equals(payloadPage.ToString("D"), StringComparison.OrdinalIgnoreCase))
        {
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation,
                "This receipt was issued for another Magnolia page.");
        }

        // List-entry changes carry their own payload shape and are undone by RestorePartsAsync.
        if (payload.IsParts)
        {
            return await RestorePartsAsync(request, page, expected!, payload, cancellationToken)
                .ConfigureAwait(false);
        }

        // "take" undoes a change by removing what it made, and "return" puts removed components
        // back. Any other kind is a recorded move, sent back to its original slot and index.
        // PutBack only makes sense for "return", so it is refused for "take" and for moves.
        switch (payload.Undo)
        {
            case "take" when request.PutBack != null:
                return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation,
                    "This change took nothing away, so there is nothing to put back; restore it whole instead. Nothing was changed.");
            case "take":
                break;
            case "return":
                return await ReturnAsync(request, page, expected!, payload.Return!, cancellationToken)
                    .ConfigureAwait(false);
            default:
                if (request.PutBack != null)
                {
                    return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation,
                        "This change took nothing away, so there is nothing to put back; restore it whole instead. Nothing was changed.");
                }

                MagnoliaCompositionPayload.MovedBack back = payload.Move!;
                return await MoveAsync(request.Page, page, expected!, back.Uuid, back.Slot, back.Position,
                    ContentOperation.CompositionRestore, cancellationToken).ConfigureAwait(false);
        }

        // Each item the receipt made is fenced with the revision it had when made, keyed by the
        // instance key of its UUID. Items with no known address get no fence, so TakeAsync checks
        // their record from the tree instead.
        Dictionary<string, RevisionToken> fences = new(StringComparer.OrdinalIgnoreCase);
        foreach (MadeItemRevision made in receipt.Made)
        {
            if (_reads.Identities.Known(made.Item.ItemId) is { } address)
            {
                fences[MagnoliaPageSlots.InstanceKeyOf(address.Uuid)] = made.Revision;
            }
        }

        return await TakeAsync(request.Page, page, expected!,
                payload.Take.Select(MagnoliaPageSlots.InstanceKeyOf).ToArray(), fences,
                ContentOperation.CompositionRestore, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Moves one component or list entry and returns a receipt whose payload moves it back. The
    /// tree read quotes no extra component records, since a move needs no per-component revisions.
    /// </summary>
    private async Task<MutationOutcome> MoveAsync(ContentRef requested, MagnoliaNode page,
        MagnoliaItemRevision expected, string instanceKey, string slotKey, int position,
        ContentOperation operation, CancellationToken cancellationToken)
    {
        ContentRef exact = Exact(requested, page);
        (MagnoliaItemTree? tree, MutationOutcome? refused) = await QuotedTreeAsync(page, expected,
            [], cancellationToken).ConfigureAwait(false);
        if (refused != null)
        {
            return refused;
        }

        MagnoliaPageSlots slots = MagnoliaPageSlots.Of(tree!, _reads.Schema);
        // A key that is not a page component is looked up among the list entries for the request's
        // locale. It is moved as an entry if found there, and refused as not placed otherwise.
        if (slots.SlotOf(instanceKey) is not var (source, index))
        {
            return EntryOf(PartSlotsOf(tree!, requested.Locale), instanceKey) is var (entrySlot, placement)
                ? await MoveEntryAsync(requested, page, expected, entrySlot, placement, slotKey, position,
                    operation, cancellationToken).ConfigureAwait(false)
                : NotPlaced(instanceKey);
        }

        // An unknown target slot is refused before anything is sent.
        MagnoliaPageSlots.Slot? target = slots.Find(slotKey);
        if (target == null)
        {
            return NoSlot(slotKey);
        }

        string moving = source.Components[index].Uuid;
        // The step carries the page's expected composition revision, so a page changed since the
        // read can be rejected by the store.
        MutationSendResult<MutationAnswer> sent = await SendAsync(page, expected,
            CompositionStepRequest.Move(page.Workspace, page.Address.Uuid, moving, target.Area, position,
                expected.Composition!.ToString()!), cancellationToken).ConfigureAwait(false);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return MagnoliaWriteAnswers.Of(sent, exact, operation);
        }

        // The answer must carry a new revision for this page; without one the outcome is reported
        // as unaccounted.
        if (MagnoliaItemRevision.Of(answered.Answer, page.Address, true) is not { } moved)
        {
            return Unaccounted(exact, operation, answered);
        }

        NodeAddress movedAt = NodeAddress.Of(page.Workspace, Guid.Parse(moving));
        // The moved component is listed in the receipt only when its item identity is already
        // known.
        ContentRef? movedRef = _reads.Identities.Known(movedAt) is { } id
            ? new ContentRef(_reads.StoreId, id, requested.Locale, VersionSelector.Unversioned)
                .WithNativeId(movedAt.ToString())
            : null;
        Forget(page, [movedAt]);
        Report(page, exact);
        // The undo payload keeps the source slot key and original index. For example, a component
        // at index 2 of slot "main" moved elsewhere is recorded as MovedBack(uuid, "main", 2).
        MagnoliaCompositionPayload payload = MagnoliaCompositionPayload.MovingBack(page.Workspace,
            page.Address.Uuid,
            new MagnoliaCompositionPayload.MovedBack(moving, source.Key, index));
        // The page's new revision is both the receipt revision and the revision that undo
        // requires.
        RevisionToken revision = moved.ToToken();
        return new MutationOutcome.Succeeded(new MutationReceipt(operation,
            movedRef == null ? [exact] : [exact, movedRef],
            new UndoAvailability.Available(revision.Value), revision, payload.Format(), true,
            Recovered(answered)));
    }

    /// <summary>
    /// Removes page components in one step and records, for each one, where and with what data it
    /// can be returned.
    /// </summary>
    private async Task<MutationOutcome> TakeAsync(ContentRef requested, MagnoliaNode page,
        MagnoliaItemRevision expected, IReadOnlyList<string> instanceKeys,
        IReadOnlyDictionary<string, RevisionToken> fences, ContentOperation operation,
        CancellationToken cancellationToken)
    {
        ContentRef exact = Exact(requested, page);
        List<string> uuids = [];
        // Keys are normalised to lowercase hyphenated GUIDs. A key that is not a GUID stops the
        // whole removal before any read.
        foreach (string instanceKey in instanceKeys)
        {
            if (!Guid.TryParse(instanceKey, out Guid uuid))
            {
                return NotPlaced(instanceKey);
            }

            uuids.Add(uuid.ToString("D"));
        }

        // One whole-page read supplies both the slots a component sits in and its own record.
        string[] quoted = uuids.Where(uuid => !fences.ContainsKey(uuid)).ToArray();
        (MagnoliaItemTree? tree, MutationOutcome? refused) = await QuotedTreeAsync(page, expected,
            quoted, cancellationToken).ConfigureAwait(false);
        if (refused != null)
        {
            return refused;
        }

        MagnoliaPageSlots slots = MagnoliaPageSlots.Of(tree!, _reads.Schema);
        IReadOnlyList<MagnoliaPartSlots.Slot> partSlots = PartSlotsOf(tree!, requested.Locale);

        // Removing only list entries is handled by TakePartsAsync. Any mix of entries and
        // components, or entries reached during a restore, is refused.
        int inParts = uuids.Count(uuid => EntryOf(partSlots, uuid) != null);
        if (inParts == uuids.Count && operation == ContentOperation.CompositionRemove)
        {
            return await TakePartsAsync(requested, page, expected, tree!, uuids, fences, true, operation,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (inParts > 0)
        {
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Validation,
                "Components and the entries of a Magnolia list are removed apart: remove each on its own. Nothing was changed.");
        }

        // The revisions sent start with the page's composition revision, followed by one item
        // revision for each removed component.
        List<string> moving = [expected.Composition!.ToString()!];
        List<(string Uuid, MagnoliaPageSlots.Slot Slot)> placed = [];
        foreach (string uuid in uuids)
        {
            if (slots.SlotOf(uuid) is not var (slot, _))
            {
                return NotPlaced(uuid);
            }

            placed.Add((uuid, slot));
            // A fenced token must parse, carry no composition part, and name this component's
            // node; otherwise the content changed.
            if (fences.TryGetValue(uuid, out RevisionToken? fence))
            {
                if (!MagnoliaItemRevision.TryParse(fence, out MagnoliaItemRevision identity) ||
                    identity.Composition != null ||
                    !identity.Names(NodeAddress.Of(page.Workspace, Guid.Parse(uuid))))
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.ContentChanged);
                }

                moving.Add(identity.Item.ToString()!);
            }
            else if (tree!.Component(uuid) is { } component &&
                     MagnoliaItemRevision.Of(component.Record) is { Composition: null } expectation)
            {
                // An unfenced component whose record ordinal is newer than the page's expected
                // ordinal has changed since the page revision was taken. For example, a page at
                // ordinal 40 with a component at 41 conflicts.
                if (expectation.Item.Ordinal > expected.Item.Ordinal)
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Changed);
                }

                moving.Add(expectation.Item.ToString()!);
            }
            else
            {
                return NotPlaced(uuid);
            }
        }

        MutationSendResult<MutationAnswer> sent = await SendAsync(page, expected,
            CompositionStepRequest.Remove(page.Workspace, page.Address.Uuid, uuids, moving),
            cancellationToken).ConfigureAwait(false);
        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return MagnoliaWriteAnswers.Of(sent, exact, operation);
        }

        if (MagnoliaItemRevision.Of(answered.Answer, page.Address, true) is not { } updated)
        {
            return Unaccounted(exact, operation, answered);
        }

        List<MagnoliaCompositionPayload.Returned> returned = [];
        foreach ((string uuid, MagnoliaPageSlots.Slot slot) in placed)
        {
            // Every removed component must appear in the answer's export with a parent; otherwise
            // the removal cannot be undone and is reported as unaccounted.
            MutationExport? export = answered.Answer.Export?.FirstOrDefault(record =>
                Guid.TryParse(record.Uuid, out Guid exported) &&
                exported == Guid.Parse(uuid));
            if (export?.Parent == null)
            {
                return Unaccounted(exact, operation, answered);
            }

            // The template comes from the slot read before removal, because the export record
            // supplies parent, position and data but no template.
            string template = slot.Components.First(record => Guid.TryParse(record.Uuid, out Guid picked) &&
                picked == Guid.Parse(uuid)).Template;
            returned.Add(new MagnoliaCompositionPayload.Returned(uuid, export.Parent, export.Position,
                slot.Key, template, export.Data, false));
        }

        // Removed nodes are dropped from caches. The receipt names the page and every removed
        // component whose identity is known.
        NodeAddress[] removed = uuids.Select(uuid => NodeAddress.Of(page.Workspace, Guid.Parse(uuid)))
            .ToArray();
        Forget(page, removed);
        Report(page, exact);
        List<ContentRef> containing = [exact];
        foreach (NodeAddress address in removed)
        {
            if (_reads.Identities.Known(address) is { } id)
            {
                containing.Add(new ContentRef(_reads.StoreId, id, requested.Locale,
                        VersionSelector.Unversioned)
                    .WithNativeId(address.ToString()));
            }
        }

        RevisionToken revision = updated.ToToken();
        // The payload lists every removed component with its parent, position, slot, template and
        // exported data.
        MagnoliaCompositionPayload payload = MagnoliaCompositionPayload.Returning(page.Workspace,
            page.Address.Uuid, returned);
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, containing,
            new UndoAvailability.Available(revision.Value), revision, payload.Format(), true,
            Recovered(answered)));
    }

    /// <summary>
    /// Reports a put-back that stopped partway as a Partial outcome. It contains one completed step
    /// summarising the count, for example "2 of 5 components were put back", with a receipt built
    /// from the completed items and the last answer, followed by the steps still remaining.
    /// </summary>
    private async Task<MutationOutcome> PartialPutBackAsync(ContentRef exact, MagnoliaNode page,
        string locale, IReadOnlyList<(NodeAddress Address, MagnoliaItemRevision Revision, string? SourceSlot, string? Template)> done,
        MutationSendResult<MutationAnswer>.Answered last, int total,
        IReadOnlyList<MutationStep> remaining)
    {
        string summary = $"{done.Count} of {total} components were put back in Magnolia.";
        MutationReceipt receipt = await PutBackReceiptAsync(exact, page, locale, done, last).ConfigureAwait(false);
        return new MutationOutcome.Partial([new MutationStep(summary, receipt)], remaining);
    }
}
