using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Integrations.Kit.Connectors;
using Answered = Ixrovik.Integrations.Kit.Connectors.MutationSendResult<Ixrovik.Magnolia.Protocol.Answers.MutationAnswer>.Answered;

namespace Ixrovik.Magnolia.Contracts;

// Taking the entries of a page's lists away, and putting back what a removal took: entries go through
// Magnolia's named REMOVE command, which exports what it removed; each exported fragment goes back whole,
// under its own id, through the connector's IMPORT, one at a time, so a failure part way names what completed.
internal sealed partial class MagnoliaComposition : IContentComposition
{
    /// <summary>
    /// Takes the list entries <paramref name="instanceKeys"/> name off <paramref name="page"/>, fenced on the page's
    /// revision and on each entry's own. Where <paramref name="recordReturn"/> is set, every entry must come back
    /// exported, so the receipt's undo can put it back where it sat.
    /// </summary>
    private async Task<MutationOutcome> TakePartsAsync(ContentRef requested, MagnoliaNode page, MagnoliaItemRevision expected,
        MagnoliaItemTree tree, IReadOnlyList<string> instanceKeys, IReadOnlyDictionary<string, RevisionToken> fences,
        bool recordReturn, ContentOperation operation, CancellationToken cancellationToken)
    {
        ContentRef exact = Exact(requested, page);
        IReadOnlyList<MagnoliaPartSlots.Slot> slots = PartSlotsOf(tree, requested.Locale);

        // The page's own item revision comes first, then one revision per entry, in request order.
        List<string> expect = [expected.Item.ToString()];
        List<(string Uuid, MagnoliaPartSlots.Slot Slot)> taken = [];
        foreach (string instanceKey in instanceKeys)
        {
            if (EntryOf(slots, instanceKey) is not var (slot, placement))
            {
                return NotPlaced(instanceKey);
            }

            string uuid = MagnoliaPageSlots.InstanceKeyOf(instanceKey);
            NodeAddress address = NodeAddress.Of(page.Workspace, Guid.Parse(uuid));
            if (fences.TryGetValue(instanceKey, out RevisionToken? fence) || fences.TryGetValue(uuid, out fence))
            {
                // A fence must be the entry's own item revision; anything else means the entry
                // changed since the fence was taken.
                if (!MagnoliaItemRevision.TryParse(fence, out MagnoliaItemRevision? own) || own.Composition != null || !own.Names(address))
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.ContentChanged);
                }

                expect.Add(own.Item.ToString());
            }
            else if (placement.Node is { } record && MagnoliaItemRevision.Of(record) is { Composition: null } held)
            {
                expect.Add(held.Item.ToString());
            }
            else
            {
                return NotPlaced(instanceKey);
            }

            taken.Add((uuid, slot));
        }

        Task<MutationSendResult<MutationAnswer>> send = SendAsync(page, expected,
            CompositionStepRequest.Remove(page.Workspace, page.Address.Uuid, taken.Select(entry => entry.Uuid).ToArray(), expect),
            cancellationToken);
        MutationSendResult<MutationAnswer> sent = await send.ConfigureAwait(false);
        if (sent is not Answered answered)
        {
            return MagnoliaWriteAnswers.Of(sent, exact, operation);
        }

        if (MagnoliaItemRevision.Of(answered.Answer, page.Address, true) is not { } updated)
        {
            return Unaccounted(exact, operation, answered);
        }

        // What the removal exported is what its undo puts back; an entry exported without a parent
        // could not be put back where it sat.
        List<MagnoliaCompositionPayload.Returned> returned = [];
        foreach ((string uuid, MagnoliaPartSlots.Slot slot) in taken)
        {
            MutationExport? export = answered.Answer.Export?.FirstOrDefault(record =>
                Guid.TryParse(record.Uuid, out Guid exported) && exported == Guid.Parse(uuid));
            if (export is { Parent: { } parent, Data: { } data })
            {
                returned.Add(new MagnoliaCompositionPayload.Returned(uuid, parent, export.Position, slot.Key, slot.Field.PartTypeKey, data, true));
            }
            else if (recordReturn)
            {
                return Unaccounted(exact, operation, answered);
            }
        }

        NodeAddress[] removed = taken.Select(entry => NodeAddress.Of(page.Workspace, Guid.Parse(entry.Uuid))).ToArray();
        Forget(page, removed);
        Report(page, exact);
        List<ContentRef> containing = [exact];
        foreach (NodeAddress address in removed)
        {
            if (_reads.Identities.Known(address) is { } id)
            {
                containing.Add(new ContentRef(_reads.StoreId, id, requested.Locale, VersionSelector.Unversioned).WithNativeId(address.ToString()));
            }
        }

        RevisionToken revision = updated.ToToken();
        bool whole = returned.Count == taken.Count;
        return new MutationOutcome.Succeeded(new MutationReceipt(operation, containing,
            whole
                ? new UndoAvailability.Available(revision.Value)
                : new UndoAvailability.Unavailable("Magnolia did not export every entry it took away, so they cannot be put back from here."),
            revision,
            whole ? MagnoliaCompositionPayload.Parts(MagnoliaCompositionPayload.Returning(page.Workspace, page.Address.Uuid, returned)).Format() : null,
            true,
            Recovered(answered)));
    }

    /// <summary>
    /// Puts back the list entries a removal took from <paramref name="page"/> (those the put-back names, where it names
    /// any), each imported whole under its own id where it sat, one after the other.
    /// </summary>
    private async Task<MutationOutcome> ReturnPartsAsync(CompositionRestore request, MagnoliaNode page, MagnoliaItemRevision expected,
        IReadOnlyList<MagnoliaCompositionPayload.Returned> returned, CancellationToken cancellationToken)
    {
        ContentRef exact = Exact(request.Page, page);
        string locale = request.Page.Locale;
        if (Selected(request, returned) is not { } selected)
        {
            return NotPlaced(request.PutBack!.First(back => !returned.Any(entry => Names(back, entry))).InstanceKey);
        }

        MagnoliaItemTree? tree = await _reads.ItemTreeAsync(_reader, page.Address, Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<string, MagnoliaStructuredField> lists = tree is null
            ? new Dictionary<string, MagnoliaStructuredField>()
            : HeldPartSlotsOf(tree, locale).GroupBy(slot => slot.Key).ToDictionary(group => group.Key, group => group.First().Field);

        List<(NodeAddress Address, ItemToken Token, bool Listed, string List)> done = [];
        Answered? last = null;
        MagnoliaItemRevision fence = expected;
        for (int index = 0; index < selected.Count; index++)
        {
            (MagnoliaCompositionPayload.Returned entry, int position) = selected[index];
            MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(page.Address, fence.Item, "import",
                new ImportRequest(page.Workspace, entry.Parent, entry.Data, position, [fence.Item.ToString()]),
                _reader.User, null, cancellationToken).ConfigureAwait(false);
            if (sent is not Answered answered)
            {
                return done.Count == 0
                    ? MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.CompositionRestore)
                    : PartialReturn(exact, page, locale, lists, done, last!, selected.Count, Remaining(selected, index));
            }

            if (MagnoliaItemRevision.Of(answered.Answer, page.Address, true) is not { } next
                || answered.Answer.ItemTokenOf(page.Workspace, entry.Uuid) is not { } token)
            {
                return Unaccounted(exact, ContentOperation.CompositionRestore, answered);
            }

            done.Add((NodeAddress.Of(page.Workspace, Guid.Parse(entry.Uuid)), token, entry.Entry, entry.Slot));
            last = answered;
            fence = next;
        }

        return new MutationOutcome.Succeeded(ReturnedReceipt(exact, page, locale, lists, done, last!));
    }

    /// <summary>
    /// Puts back the components a removal took from <paramref name="page"/> (those the put-back names, where it names
    /// any), each imported whole under its own id where it sat, fenced on the page's composition.
    /// </summary>
    private async Task<MutationOutcome> ReturnAsync(CompositionRestore request, MagnoliaNode page, MagnoliaItemRevision expected,
        IReadOnlyList<MagnoliaCompositionPayload.Returned> returned, CancellationToken cancellationToken)
    {
        ContentRef exact = Exact(request.Page, page);
        string locale = request.Page.Locale;
        if (Selected(request, returned) is not { } selected)
        {
            return NotPlaced(request.PutBack!.First(back => !returned.Any(entry => Names(back, entry))).InstanceKey);
        }

        List<(NodeAddress Address, MagnoliaItemRevision Revision, string Key, string Template)> done = [];
        Answered? last = null;
        MagnoliaItemRevision fence = expected;
        for (int index = 0; index < selected.Count; index++)
        {
            (MagnoliaCompositionPayload.Returned entry, int position) = selected[index];
            MutationSendResult<MutationAnswer> sent = await _writes.RunAsync(page.Address, fence.Item, "import",
                new ImportRequest(page.Workspace, entry.Parent, entry.Data, position, [fence.Composition!.ToString()]),
                _reader.User, null, cancellationToken).ConfigureAwait(false);
            if (sent is not Answered answered)
            {
                return done.Count == 0
                    ? MagnoliaWriteAnswers.Of(sent, exact, ContentOperation.CompositionRestore)
                    : await PartialPutBackAsync(exact, page, locale, done, last!, selected.Count, Remaining(selected, index)).ConfigureAwait(false);
            }

            if (MagnoliaItemRevision.Of(answered.Answer, page.Address, true) is not { } next
                || answered.Answer.ItemTokenOf(page.Workspace, entry.Uuid) is not { } token)
            {
                return Unaccounted(exact, ContentOperation.CompositionRestore, answered);
            }

            done.Add((NodeAddress.Of(page.Workspace, Guid.Parse(entry.Uuid)), new MagnoliaItemRevision(token, null), entry.Slot, entry.Template));
            last = answered;
            fence = next;
        }

        return new MutationOutcome.Succeeded(await PutBackReceiptAsync(exact, page, locale, done, last!).ConfigureAwait(false));
    }

    /// <summary>
    /// What a put-back restores, in order of position, each at the position the put-back names or else where it sat;
    /// null when the put-back names an entry the removal did not take.
    /// </summary>
    private static IReadOnlyList<(MagnoliaCompositionPayload.Returned Entry, int Position)>? Selected(CompositionRestore request,
        IReadOnlyList<MagnoliaCompositionPayload.Returned> returned)
    {
        if (request.PutBack is not { } putBack)
        {
            return returned.OrderBy(entry => entry.Position).Select(entry => (entry, entry.Position)).ToArray();
        }

        if (putBack.Any(back => !returned.Any(entry => Names(back, entry))))
        {
            return null;
        }

        return putBack
            .Select(back => (Entry: returned.First(entry => Names(back, entry)), back.Position))
            .OrderBy(pair => pair.Position)
            .ToArray();
    }

    /// <summary>Whether <paramref name="back"/> names <paramref name="entry"/>: its instance key, ignoring case.</summary>
    private static bool Names(CompositionPutBack back, MagnoliaCompositionPayload.Returned entry) =>
        string.Equals(MagnoliaPageSlots.InstanceKeyOf(back.InstanceKey), MagnoliaPageSlots.InstanceKeyOf(entry.Uuid), StringComparison.OrdinalIgnoreCase);

    /// <summary>The steps a put-back that stopped at <paramref name="index"/> leaves undone.</summary>
    private static IReadOnlyList<MutationStep> Remaining(IReadOnlyList<(MagnoliaCompositionPayload.Returned Entry, int Position)> selected, int index) =>
        selected.Skip(index)
            .Select(pair => new MutationStep($"'{MagnoliaPageSlots.InstanceKeyOf(pair.Entry.Uuid)}' was not put back."))
            .ToArray();
}
