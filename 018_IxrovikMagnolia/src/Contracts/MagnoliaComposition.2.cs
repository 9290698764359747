using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Contracts;

internal sealed partial class MagnoliaComposition : IContentComposition
{
    #region Creating one

    /// <summary>
    /// Puts a brand new entry (or, for a list that has none in this language yet, a first one) into a
    /// Magnolia list, where the page actually holds it.
    /// </summary>
    private async Task<MutationOutcome> AddEntryAsync(
        CompositionAdd request, MagnoliaNode page, MagnoliaItemRevision expected,
        MagnoliaPartSlots.Slot guessed, CancellationToken cancellationToken)
    {
        var exact = Exact(request.Page, page);
        var field = guessed.Field;
        var copy = String.Equals(request.ComponentKey, MagnoliaPartSlots.CopyKeyOf(field), StringComparison.OrdinalIgnoreCase);

        // The requested key must be either this field's copy key or its entry key, compared
        // without regard to case. Any other key is refused before anything is read.
        if (!copy && !String.Equals(request.ComponentKey, MagnoliaPartSlots.EntryKeyOf(field), StringComparison.OrdinalIgnoreCase))
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"'{request.ComponentKey}' is no entry this Magnolia list '{field.DisplayName}' takes. {NothingChanged}");

        // Read again, under the revision this edit was planned under, and take the list (or the
        // field) the page itself holds right now.
        var held = await FreshPartAsync(
            page, expected, request.SlotKey, guessed.List?.Uuid ?? guessed.Holder, [], request.Page.Locale, cancellationToken)
            .ConfigureAwait(false);

        // A refusal from the fresh read, for example a revision newer than the one planned under,
        // is passed on unchanged, and nothing is written.
        if (held.Refusal is { } missing)
            return missing;

        var read = held.Read!;
        var slot = read.Slot;

        // The copy of a list's own default entries is only ever asked for the language the page's own
        // entries do not have; asking for it when they already do is a stale mind, not a value to copy.
        if (copy && slot.Fallback is null)
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"'{field.DisplayName}' has a list of its own in this language already; there is nothing to copy. Nothing was changed.");

        // A list with a maximum keeps at most that many entries.
        if (!copy && field.MaxItems is { } cap && slot.Parts.Count >= cap)
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"Magnolia keeps at most {cap} entries in '{field.DisplayName}'. {NothingChanged}");

        var workspace = page.Workspace;

        // The page's list if it exists; otherwise the page's field itself (which needs no list of its
        // own), or a list where it has none of its own yet and is filled from its own default
        // entries in one go.
        var fenceUuid = read.Fence.Address.Uuid;
        Dictionary<String, Int32>? childOrder = null;
        String? entryPath = null;
        NodeRecord[] copied = [];
        // Out-of-range positions are clamped rather than refused. With four entries, a request for
        // 9 becomes 4, the end, and one for -1 becomes 0.
        var position = Math.Clamp(request.Position, 0, slot.Parts.Count);

        Dictionary<String, ValueNodeWrite> children;
        String takePath;

        if (copy)
        {
            // Copy the default entries into the missing node, taken from the fallback node.
            children = new Dictionary<String, ValueNodeWrite>();

            var holder = slot.Missing[0];
            children[holder] = new ValueNodeWrite(new Dictionary<String, PropertyWrite>(), null, slot.Fallback!.Uuid);

            // For a plain copy nothing but the first missing node is created, and undoing the add
            // removes it again.
            takePath = slot.Missing[0];
            copied = slot.FallbackEntries.ToArray();
        }
        else if (slot.List is not null)
        {
            // A new, empty entry under a free name, placed at the requested position among the others.
            var name = field.NewEntryName(slot.Children.Select(child => child.Name).ToArray());

            if (name is null)
                return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    $"Magnolia names no more entries of '{field.DisplayName}' (every index up to 999 is taken). {NothingChanged}");

            children = new Dictionary<String, ValueNodeWrite>
            {
                [name] = new(new Dictionary<String, PropertyWrite>(), null, null)
            };
            childOrder = new Dictionary<String, Int32>
            {
                [name] = ChildIndexOf(slot.Children, slot.Parts, position)
            };
            entryPath = name;
            takePath = name;
        }
        else
        {
            // Nothing of the page's own here yet: the field's value node is created on the page itself
            // with any list it has to sit in and one entry. When the field shows the definition's own
            // default entries, they are copied as well.
            var copying = slot.Fallback is not null && slot.Missing.Count > 1;
            var fellBackOn = copying
                ? slot.FallbackEntries.Select(entry => entry.Name).ToArray()
                : [];

            var name = field.NewEntryName(fellBackOn);

            if (name is null)
                return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                    $"Magnolia names no more entries of '{field.DisplayName}'. Nothing was changed.");

            children = new Dictionary<String, ValueNodeWrite>
            {
                [slot.Missing[0]] = ChainOf(slot.Missing, name, copying ? slot.Fallback!.Uuid : null)
            };
            // The created path runs through every missing node to the new entry. With missing
            // "a","b" and name "x" it is "a/b/x", and that is the key looked up in the answer's
            // created map.
            entryPath = String.Join('/', slot.Missing) + "/" + name;
            // Undo removes the outermost node created, so the whole new chain goes away with it,
            // copied defaults included.
            takePath = slot.Missing[0];

            if (copying)
                copied = slot.FallbackEntries.ToArray();

            // When defaults are copied in the same write, the new entry follows them, so its
            // position is the count of copied entries. With three defaults it sits at 3, whatever
            // position was asked for.
            position = copied.Length;
        }

        var write = new WriteRequest(
            workspace,
            fenceUuid,
            new Dictionary<String, PropertyWrite>(),
            [read.FenceToken.ToString()],
            null,
            children,
            false,
            childOrder);

        var sent = await _writes.RunAsync(
            read.Fence.Address, read.FenceToken, "write", write, _reader.User, null, cancellationToken)
            .ConfigureAwait(false);

        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            // A write that got no answer may or may not have landed, so the cached fence node is
            // dropped to force a fresh read next time.
            _reads.ForgetNodes([read.Fence.Id]);
            return MagnoliaWriteAnswers.Of(
                sent, exact, ContentOperation.CompositionAdd, "page", false);
        }

        var answer = answered.Answer;

        // The copied entries keep their order, followed by the new entry at its position.
        var placedEntries = new List<(NodeAddress Address, Int32 Position)>();
        // Copied entries keep their source order: the i-th default entry lands at position i. A
        // copy that the answer's id map does not account for leaves the outcome unaccounted rather
        // than partly reported.
        for (var i = 0; i < copied.Length; i++)
        {
            var added = answer.IdMap?.FirstOrDefault(
                    pair => String.Equals(pair.Key, copied[i].Uuid, StringComparison.OrdinalIgnoreCase))
                .Value;

            if (added is null || !NodeAddress.TryParse(workspace + ":" + added, out var copiedAddress))
                return Unaccounted(exact, ContentOperation.CompositionAdd, answered);

            placedEntries.Add((copiedAddress, i));
        }

        if (entryPath is not null)
        {
            var publicId = answer.Created?.GetValueOrDefault(entryPath);

            if (publicId is null || !NodeAddress.TryParse(workspace + ":" + publicId, out var created))
                return Unaccounted(exact, ContentOperation.CompositionAdd, answered);

            // The new entry is put first so it becomes the primary component of the receipt, ahead
            // of any copied defaults.
            placedEntries.Insert(0, (created, position));
        }

        // The node that undoing this takes away again.
        var takeUuid = answer.Created?.GetValueOrDefault(takePath);

        if (takeUuid is null)
            return Unaccounted(exact, ContentOperation.CompositionAdd, answered);

        var minted = await BindAnsweredAsync(placedEntries.Select(entry => entry.Address).ToArray())
            .ConfigureAwait(false);

        var revisions = new List<MadeItemRevision>();
        var placed = new List<PlacedComponent>();
        var changed = new List<ContentRef> { exact };

        foreach (var (added, placedAt) in placedEntries)
        {
            var itemToken = answer.ItemTokenOf(workspace, added.Uuid);

            if (itemToken is null)
                return Unaccounted(exact, ContentOperation.CompositionAdd, answered);

            var made = Component(added, minted, request.Page.Locale);

            changed.Add(made);
            revisions.Add(new MadeItemRevision(made, new MagnoliaItemRevision(itemToken, null).ToToken(), null));
            placed.Add(Placement(field, made.ItemId, MagnoliaPageSlots.InstanceKeyOf(added.Uuid), added.ToString(), placedAt, request.Page.Locale));
        }

        var revision = MagnoliaItemRevision.Of(answer, page.Address, page: true);

        if (revision is null)
            return Unaccounted(exact, ContentOperation.CompositionAdd, answered);

        // Caches are cleared only after every id in the answer has been accounted for. An
        // unaccounted outcome returns earlier and leaves them as they were.
        _reads.ForgetNodes([read.Fence.Id]);
        Forget(page, placedEntries.Select(entry => entry.Address).ToArray());
        Report(page, exact);

        var token = revision.ToToken();
        var payload = MagnoliaCompositionPayload.Parts(MagnoliaCompositionPayload.Taking(
            workspace, page.Address.Uuid, [takeUuid]));

        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.CompositionAdd,
            changed,
            new UndoAvailability.Available(token: token.Value),
            token,
            payload.Format(),
            isConfirmed: true,
            warnings: [.. Recovered(answered)],
            placement: placed.FirstOrDefault(),
            ownerMove: null,
            made: revisions,
            placements: placed));
    }

    #endregion

    #region Moving one

    /// <summary>
    /// Moves an entry of a Magnolia list within its own list by writing the list with nothing but the
    /// entry's new place among its siblings, and then reads back the page's revision.
    /// </summary>
    private async Task<MutationOutcome> MoveEntryAsync(
        ContentRef requested, MagnoliaNode page, MagnoliaItemRevision expected,
        MagnoliaPartSlots.Slot holding, MagnoliaPartSlots.Placement entry, String slotKey, Int32 position,
        ContentOperation operation, CancellationToken cancellationToken)
    {
        var exact = Exact(requested, page);
        var field = holding.Field;

        // Only moves within the same slot are accepted. A different slot key is refused, and
        // nothing is read or written.
        if (!String.Equals(holding.Key, slotKey, StringComparison.OrdinalIgnoreCase))
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"An entry of '{field.DisplayName}' moves within its own list in Magnolia, never into another place. Nothing was changed.");

        // A field that is not orderable refuses only a reorder; other move operations pass on to
        // the checks that follow.
        if (!field.Orderable && operation == ContentOperation.CompositionMove)
            return MagnoliaWriteAnswers.Refuse(MutationOutcome.RejectionKind.Applicability,
                $"Magnolia keeps the entries of '{field.DisplayName}' in the order they were made; they are not reordered. Nothing was changed.");

        var list = holding.List;

        // Without a list node there is nothing to reorder within, so the entry is reported as not
        // placed.
        if (list is null)
            return NotPlaced(entry.InstanceKey);

        var held = await FreshPartAsync(
            page, expected, slotKey, list.Uuid, [], requested.Locale, cancellationToken)
            .ConfigureAwait(false);

        if (held.Refusal is { } missing)
            return missing;

        var read = held.Read!;
        var slot = read.Slot;

        var index = -1;

        // No break is used, so if two parts share an instance key, the last one is the one that
        // moves.
        for (var i = 0; i < slot.Parts.Count; i++)
        {
            if (String.Equals(slot.Parts[i].InstanceKey, entry.InstanceKey, StringComparison.OrdinalIgnoreCase))
                index = i;
        }

        if (index < 0 || slot.Parts[index].Node is not { } node)
            return NotPlaced(entry.InstanceKey);

        // The target is counted among the list after the entry is taken out, so the highest index
        // is the count minus one. With five entries, a request for 7 moves the entry to 4.
        var target = Math.Clamp(position, 0, slot.Parts.Count - 1);

        // One request, nothing supplied about the entry: an empty property set and no child, so the
        // node keeps its own value and name; only its index among the other children is given.
        var others = slot.Parts.Where((_, i) => i != index).ToArray();
        var siblings = slot.Children.Where(child => !String.Equals(child.Uuid, node.Uuid, StringComparison.OrdinalIgnoreCase)).ToArray();

        var write = new WriteRequest(
            page.Workspace,
            list.Uuid,
            new Dictionary<String, PropertyWrite>(),
            [read.FenceToken.ToString()],
            null,
            null,
            false,
            new Dictionary<String, Int32>
            {
                [node.Name] = ChildIndexOf(siblings, others, target)
            });

        var sent = await _writes.RunAsync(
            read.Fence.Address, read.FenceToken, "write", write, _reader.User, null, cancellationToken)
            .ConfigureAwait(false);

        // Here the fence is forgotten whether or not the write was answered, since the list's
        // order may have changed either way.
        _reads.ForgetNodes([read.Fence.Id]);

        if (sent is not MutationSendResult<MutationAnswer>.Answered answered)
            return MagnoliaWriteAnswers.Of(sent, exact, operation, "page", false);

        // The moved entry is reported too when its identity is already known.
        var revision = MagnoliaItemRevision.Of(answered.Answer, page.Address, page: true);

        if (revision is null)
            return Unaccounted(exact, operation, answered);

        var address = NodeAddress.Of(page.Workspace, Guid.Parse(node.Uuid));
        // The moved entry is added to the receipt only when its identity is already known. No new
        // identity is minted for a move.
        var minted = _reads.Identities.Known(address) is { } known
            ? new ContentRef(_reads.StoreId, known, requested.Locale, VersionSelector.Unversioned)
                .WithNativeId(address.ToString())
            : null;

        Forget(page, [address]);
        Report(page, exact);

        // Undo restores the entry to its old index in the same slot, the index it held in the
        // fresh read, not the one the caller planned from.
        var payload = MagnoliaCompositionPayload.Parts(MagnoliaCompositionPayload.MovingBack(
            page.Workspace, page.Address.Uuid,
            new MagnoliaCompositionPayload.MovedBack(node.Uuid, slot.Key, index)));

        var token = revision.ToToken();

        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            minted is null ? [exact] : [exact, minted],
            new UndoAvailability.Available(token: token.Value),
            token,
            payload.Format(),
            isConfirmed: true,
            warnings: Recovered(answered)));
    }

    #endregion
}
