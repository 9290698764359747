/*
 * Removes a set of entries that hang under one parent node of a Magnolia page, under optimistic
 * concurrency. It first checks the held item tree: every entry must share one parent, and a
 * removal must also fit one removable list without going below its minimum. It then rereads the
 * live tree and compares the page, the owning node and each fenced component with the revisions
 * the caller quoted, answering a conflict on any mismatch. Only then does it send one write that
 * nulls each entry's node on the owner, and it builds a receipt whose payload can put the entries
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using static Ixrovik.Magnolia.Writes.MagnoliaCompositionPayload;
using MutationAnswer = Ixrovik.Magnolia.Protocol.Answers.MutationAnswer;

namespace Ixrovik.Magnolia.Contracts
{
    internal sealed partial class MagnoliaComposition : IContentComposition
    {
        /// <summary>
        /// The removal flag only switches on the list checks and the per-entry revision check; when
        /// it is false the entries are still nulled and written.
        /// </summary>
        private async Task<MutationOutcome> RemoveEntriesAsync(
            MagnoliaNode page,
            ContentRef requested,
            MagnoliaItemTree held,
            IReadOnlyList<string> uuids,
            bool removal,
            IReadOnlyDictionary<string, RevisionToken> fences,
            MagnoliaItemRevision expected,
            ContentOperation operation,
            CancellationToken cancellationToken)
        {
            // exact is the reference named in the receipt and in answers that go through
            // MagnoliaWriteAnswers.Of or Unaccounted.
            var exact = Exact(requested, page);

            // ToDictionary throws if two held records share a Uuid under case-insensitive
            // comparison.
            var records = held.Owned.ToDictionary(
                record => record.Uuid,
                StringComparer.OrdinalIgnoreCase);
            // An unknown uuid contributes a null parent, so entries under parent A plus one
            // unknown one give [A, null] and fail the single-parent check below.
            var parents = uuids
                .Select(uuid => records.GetValueOrDefault(uuid)?.Parent)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (parents.Length != 1 || parents[0] == null)
            {
                // Only the first requested uuid is named, even when another entry is the one that
                // strays.
                return NotPlaced(uuids[0]);
            }

            var parent = parents[0];
            // The list is the first held slot for the locale that has any part under the same
            // parent; it can be null, which later code allows for with slot?.
            var slot = HeldPartSlotsOf(held, requested.Locale).FirstOrDefault(candidate =>
                candidate.Parts.Any(part => string.Equals(
                    records.GetValueOrDefault(part.Node?.Uuid ?? "")?.Parent,
                    parent,
                    StringComparison.OrdinalIgnoreCase)));

            // For a removal, every requested uuid must be a part of that one slot.
            if (removal &&
                (slot == null || uuids.Any(uuid => slot.Parts.All(part =>
                    !string.Equals(part.Node?.Uuid, uuid, StringComparison.OrdinalIgnoreCase)))))
            {
                return MagnoliaWriteAnswers.Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "These are no entries of one Magnolia list: remove the entries of each list on their own. Nothing was changed.");
            }

            // slot is non-null here because the check above already returned when it was null.
            if (removal && !slot.Field.Removable)
            {
                return MagnoliaWriteAnswers.Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "Magnolia removes no entry of '" + slot.Field.DisplayName + "'. Nothing was changed.");
            }

            // For example, a list of 3 parts with a minimum of 2 refuses the removal of 2 entries,
            // since 3 - 2 = 1 < 2.
            if (removal && slot.Field.MinItems is { } minimum &&
                slot.Parts.Count - uuids.Count < minimum)
            {
                // This refusal uses the default RejectionKind value, not Validation.
                const MutationOutcome.RejectionKind unknown = default;
                return MagnoliaWriteAnswers.Refuse(
                    unknown,
                    $"Magnolia keeps at least {minimum} {(minimum == 1 ? "entry" : "entries")} in '{slot.Field.DisplayName}'. {NothingChanged}");
            }

            // Fences are keyed by what the provider actually names:
            // pages by public id, placements by pages and component
            // nodes by Magnolia identifier. A page handle is already such
            // an identifier; a mounted component answers to its public
            // page identifier all the same (wup-mgn-210).
            var fenced = fences.Keys.Select(MagnoliaPageSlots.InstanceKeyOf).ToArray();

            // The tree is reread for the parent, the entries and the fenced instances, so the
            // checks below compare live server state, not the held tree.
            var tree = await _reads
                .ItemTreeAsync(
                    _reader,
                    page.Address,
                    [parent, .. uuids, .. fenced],
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            if (tree == null)
            {
                return MagnoliaWriteAnswers.Refuse(
                    MutationOutcome.RejectionKind.Validation,
                    "This page no longer exists in Magnolia, or your Magnolia user may not read it. Nothing was changed.");
            }

            var heldNow = MagnoliaItemRevision.Of(tree.Page.Record);
            if (heldNow == null || heldNow.Composition == null)
            {
                // Without a readable page revision or composition there is no token to hand back,
                // so the conflict carries null.
                return new MutationOutcome.Conflict(null);
            }

            // The owner is the page itself when the entries sit directly under the page node,
            // otherwise the parent component.
            var owner = string.Equals(parent, page.Address.Uuid, StringComparison.OrdinalIgnoreCase)
                ? tree.Page
                : tree.Component(parent);
            var ownerNow = owner == null ? null : MagnoliaItemRevision.Of(owner.Record);
            // This conflict carries the page's current token so the caller can work from the fresh
            // state.
            if (ownerNow == null || !Quoted(heldNow, expected, ownerNow.Item))
            {
                return new MutationOutcome.Conflict(heldNow.ToToken());
            }

            // The set still held on the parent: entries that left since
            // are the conflict, not a failure — another tick removed
            // them between the receipt's write and this one.
            var owned = tree.Owned.ToDictionary(
                record => record.Uuid,
                StringComparer.OrdinalIgnoreCase);
            // Each entry maps its node name to null; these become the Nodes of the write. Names
            // compare ordinally, unlike the case-insensitive uuids.
            var values = new Dictionary<string, ValueNodeWrite>(StringComparer.Ordinal);
            foreach (var uuid in uuids)
            {
                // An entry that vanished or moved to another parent since the held tree was read
                // is reported as not placed.
                if (!owned.TryGetValue(uuid, out var found) ||
                    !string.Equals(found.Parent, parent, StringComparison.OrdinalIgnoreCase))
                {
                    return NotPlaced(uuid);
                }

                values[found.Name] = null;

                // The acting page's own entries are guarded by its
                // revision; components taken from elsewhere must each
                // still be as they were received.
                if (!removal || fences.ContainsKey(uuid) || fences.ContainsKey(MagnoliaPageSlots.InstanceKeyOf(uuid)))
                {
                    continue;
                }

                var child = tree.Component(uuid);
                var childRevision = child == null ? null : MagnoliaItemRevision.Of(child.Record);
                if (childRevision == null || !Quoted(heldNow, expected, childRevision.Item))
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Replaced);
                }
            }

            // Each fence must parse as a component revision, with no composition, naming its own
            // instance node in the page's workspace, and the live component must carry the same
            // item revision, compared ordinally.
            foreach (var fence in fences)
            {
                var instance = MagnoliaPageSlots.InstanceKeyOf(fence.Key);
                var revision = fence.Value;
                var placed = MagnoliaItemRevision.TryParse(revision, out var part) &&
                    part.Composition == null &&
                    part.Names(NodeAddress.Of(page.Workspace, Guid.Parse(instance)));
                if (!placed)
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Replaced);
                }

                var sent = tree.Component(instance);
                var now = sent == null ? null : MagnoliaItemRevision.Of(sent.Record);
                if (now == null || !string.Equals(now.Item.Item, part.Item.Item, StringComparison.Ordinal))
                {
                    return new MutationOutcome.Conflict(null, ContentRevisionConflictKind.Replaced);
                }
            }

            // One write against the owner, quoting its current item revision, with no property
            // changes and only the nulled nodes.
            var outcome = await _writes.RunAsync(
                    owner.Address,
                    ownerNow.Item,
                    "write",
                    new WriteRequest(
                        page.Workspace,
                        parent,
                        new Dictionary<string, PropertyWrite>(),
                        new[] { ownerNow.Item.ToString() },
                        Nodes: values),
                    _reader.User,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            // The owner's cached reads are dropped before the outcome is looked at, so an
            // unanswered or failed write drops them too.
            _reads.ForgetNodes(new[] { owner.Id });

            if (!(outcome is MutationSendResult<MutationAnswer>.Answered answered))
            {
                return MagnoliaWriteAnswers.Of(outcome, exact, operation, "page", false);
            }

            // A missing revision in the answer leaves no undo token, so the receipt cannot be
            // built.
            var move = MagnoliaItemRevision.Of(answered.Answer, page.Address, true);
            if (move == null)
            {
                return Unaccounted(exact, operation, answered);
            }

            // Exactly what the server sends back for every placement:
            // every parts list of the page, a moving nested component
            // with its share of a list moved on the receiving page
            // (wup-mgn-115). The returned slot name keys the acting
            // page's own list names when the second list carries none.
            var exported = answered.Answer.Export;
            // pushed marks the removed entries that were parts of the matched slot; with no slot
            // it is empty, so every entry is marked false.
            var groups = slot?.Parts.Select(part => part.Node?.Uuid ?? "") ?? Array.Empty<string>();
            var pushed = new HashSet<string>(groups, StringComparer.OrdinalIgnoreCase);
            var returned = new List<MagnoliaCompositionPayload.Returned>();
            // Every removed uuid must appear in the export with a parent, or the result is
            // unaccounted, although the write was already applied.
            foreach (var uuid in uuids)
            {
                var entry = exported?.FirstOrDefault(entry =>
                    string.Equals(entry.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
                if (entry?.Parent == null)
                {
                    return Unaccounted(exact, operation, answered);
                }

                returned.Add(new MagnoliaCompositionPayload.Returned(
                    uuid, entry.Parent, entry.Position, slot?.Key ?? "", null, entry.Data,
                    pushed.Contains(uuid)));
            }

            // Returning instructions are replayed in payload order, so the
            // entries are reversed before serialization (wup-mgn-134).
            returned.Reverse();

            // Cached state for the page and each removed node is cleared before the receipt
            // reports them.
            var nodes = uuids.Select(uuid => NodeAddress.Of(page.Workspace, Guid.Parse(uuid))).ToArray();
            Forget(page, nodes);
            Report(page, exact);

            // The receipt lists the page reference plus each removed node whose mounted identity
            // is known, pinned to the requested locale and unversioned.
            var items = new List<ContentRef> { exact };
            foreach (var node in nodes)
            {
                var mounted = _reads.Identities.Known(node);
                if (mounted != null)
                {
                    items.Add(new ContentRef(_reads.StoreId, mounted.Value, requested.Locale, VersionSelector.Unversioned).WithNativeId(node.ToString()));
                }
            }

            // The undo token comes from the answered revision, and the payload replays the
            // reversed entries back onto the page.
            var undo = move.ToToken();
            var payload = Parts(Returning(page.Workspace, page.Address.Uuid, returned));
            return new MutationOutcome.Succeeded(
                new MutationReceipt(
                    operation,
                    items,
                    new UndoAvailability.Available(undo.Value),
                    undo,
                    payload.Format(),
                    isConfirmed: true,
                    warnings: Recovered(answered)));
        }
    }
}
