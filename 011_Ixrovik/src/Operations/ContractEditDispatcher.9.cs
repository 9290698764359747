using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Structure;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Runs the model's editing intents for a contract store. It resolves the
    /// store's backend, calls the store's own verb, and on Succeeded stamps the
    /// change as one replayable step and records the fence for the conflict
    /// chain. Every other outcome is surfaced, never a half-done report.
    /// </summary>
    public sealed partial class ContractEditDispatcher
    {
        /// <summary>
        /// Copies each of <paramref name="plan"/>'s sources into the parent in
        /// order, one write per copy. Each copy is read back to confirm the
        /// store placed it where the copy asked. A partway stop keeps the
        /// receipts of the copies that did get made and stamps the operation's
        /// history with them; a first-step stop writes nothing and restates the
        /// reason. Success stamps the whole run as one change.
        /// </summary>
        public async Task<ContractMultiCopy> CopyManyAsync(ContractMultiCopyPlan plan, EditOperation operation)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (plan.Refusal != null)
                return new ContractMultiCopy(plan.Refusal, null, Array.Empty<Guid>());

            ContentBackend backend = plan.Backend;
            var receipts = new List<MutationReceipt>();
            var copies = new List<Guid>();
            string stopped = null;
            bool half = false;
            MutationOutcome stoppedBy = null;
            IReadOnlyList<MutationReceipt> inPart = Array.Empty<MutationReceipt>();

            for (int copy = 0; copy < plan.Sources.Count && stopped == null; copy++)
            {
                string name = plan.Names[copy];

                // Each copy's slot is planned against the store's copy order
                // before it is written.
                IReadOnlyList<int> slots = SlotsOf(plan.Order, plan.Parent, new[] { plan.Sources[copy] }, new[] { name });
                if (slots == null || slots.Count != 1)
                {
                    stopped = Quote(name) + " could not be planned before it was copied.";
                    break;
                }
                int wanted = plan.Start + copy;
                // The copy's intended final index is Start + copy; the store's native slot is
                // counted before the copy is inserted, so a native slot at or before the wanted
                // index shifts the requested position one up. Example: Start 2, second copy (copy
                // 1) wants 3; a native slot of 1 sends at = 4, a native slot of 5 sends at = 3.
                int at = slots[0] <= wanted ? wanted + 1 : wanted;

                MutationOutcome outcome;
                try
                {
                    outcome = await backend.Mutations.CopyAsync(new ContentCopy(
                        plan.Sources[copy], plan.Parent, name, plan.Deep, at)).ConfigureAwait(false);
                }
                catch (Exception caught)
                {
                    stopped = Quote(name) + " was not copied: " + caught.Message;
                    break;
                }

                if (outcome is MutationOutcome.Succeeded succeeded)
                {
                    receipts.Add(succeeded.Receipt);
                    copies.Add(succeeded.Receipt.Touched[0].ItemId);
                    _changes?.Notify(new ChangeNotice(succeeded.Receipt.Touched[0], ContentChangeKind.Mutated, backend.BackendId));

                    // The copy is only as done as the store's placement says:
                    // read the parent back and confirm the copy stands where
                    // its placement asked.
                    IReadOnlyList<ContentStub> after = await ChildrenOfAsync(backend, plan.Parent);
                    List<Guid> order = after?.Select(child => child.Reference.ItemId).ToList();
                    // The check compares against the wanted index, not the adjusted one, because
                    // after the insert the copy should sit at Start + copy in the parent's listed
                    // order. A failed read-back sets stopped, so the loop ends after this copy,
                    // but its receipt stays and it is still stamped and undoable.
                    if (order == null || wanted >= order.Count || order[wanted] != succeeded.Receipt.Touched[0].ItemId)
                    {
                        stopped = Quote(name)
                            + " was copied, but its store lists it elsewhere than the copy asked.";
                    }
                    // continue lets the loop condition end the run when the read-back set stopped;
                    // a confirmed copy moves on to the next source.
                    continue;
                }

                // Partial and Uncertain mean the store may have written something it did not
                // acknowledge in full, so the notice and the no-receipt path both warn the user
                // not to repeat the write.
                half = outcome is MutationOutcome.Partial || outcome is MutationOutcome.Uncertain;
                stoppedBy = outcome;
                // Receipts the store completed inside a partial outcome are added to receipts
                // here, so the receipt count checked next can include them.
                inPart = KeepCompleted(outcome, backend, receipts);
                // Only a stop with nothing written yet turns a conflict into an exception or a
                // rejection into its own reason; once any copy exists, every outcome falls through
                // to a notice so the made copies are still stamped for undo.
                if (receipts.Count == 0)
                {
                    if (outcome is MutationOutcome.Conflict conflicted)
                        throw new ContentRevisionConflictException(conflicted.CurrentRevision == null
                            ? "An item changed since it was opened. Reload before copying again."
                            : "An item changed since it was opened (now at revision " + conflicted.CurrentRevision.Value + "). Reload before copying again.");
                    if (outcome is MutationOutcome.Rejected rejected)
                    {
                        stopped = Describe(rejected);
                        // continue rather than break: stopped is now set, so the loop condition
                        // ends the run while keeping the rejection's own wording instead of the
                        // generic text below.
                        continue;
                    }
                }
                stopped = Quote(name) + " was not copied: " + OutcomeText(outcome);
            }

            if (receipts.Count == 0)
            {
                // With nothing acknowledged but a half-sent write, history cannot hold an undo
                // step, so the operation carries the reason instead.
                if (half && operation != null)
                    operation.HistoryUnavailableReason = "The write was sent but not acknowledged. Refresh and review the parent's children; do not repeat it.";
                return new ContractMultiCopy(stopped ?? "Nothing was copied.", null, Array.Empty<Guid>());
            }

            // Stamp the whole run as one change. A read miss keeps the
            // receipt's own fence.
            var steps = new List<ContractHistoryStep>();
            // Keyed by the ordinal item key so each created item's fence is read once, even if two
            // receipts touch the same key.
            var ends = new Dictionary<string, RevisionToken>(StringComparer.Ordinal);
            foreach (MutationReceipt receipt in receipts)
            {
                ContentRef created = receipt.Touched[0];
                string key = KeyOf(created);
                if (!ends.TryGetValue(key, out RevisionToken fence))
                {
                    // The fence is the item's revision as read now; when the read returns nothing,
                    // the receipt's own NewRevision stands in.
                    fence = (await FreshViewAsync(backend, created).ConfigureAwait(false))?.Revision ?? receipt.NewRevision;
                    ends[key] = fence;
                }
                steps.Add(new ContractHistoryStep(receipt, fence));
            }
            if (operation != null)
            {
                // Stamping and chain recording happen only with an operation to hold them; the
                // copies are still returned without one.
                ContractHistory.StampMany(operation, steps, backend.BackendId, ContentOperation.Copy);
                foreach (ContractHistoryStep step in steps)
                    _chain.Record(step.Receipt.Touched[0], step.Fence, null);
            }

            if (stopped == null)
                return new ContractMultiCopy(null, null, copies);

            // The copies map back to their names in source order.
            List<string> made = copies.Select((copy, i) => Quote(plan.Names[i])).ToList();
            string notice = "Stopped after " + copies.Count.ToString(CultureInfo.InvariantCulture) + " of the copy's writes: "
                + stopped + (half
                    ? InPartNote(stoppedBy, inPart, " That copy was made in part and is not in this change's undo; review it.")
                    : string.Empty)
                + " Copied: " + (made.Count == 0 ? "none in full" : string.Join(", ", made)) + ". Undo removes what was copied.";
            return new ContractMultiCopy(null, notice, copies);
        }

        /// <summary>
        /// The store's native slots for the named sources, or null when the
        /// copy-order extension cannot plan them; the caller then refuses the
        /// copy.
        /// </summary>
        static IReadOnlyList<int> SlotsOf(ICopyOrderExtension order, ContentRef parent,
            IReadOnlyList<ContentRef> sources, IReadOnlyList<string> names)
        {
            try
            {
                // Any exception from the extension is turned into null so the caller reports the
                // copy as unplannable rather than failing the run.
                return order.NativeSlotsOf(parent, sources.Select((source, i) => new NamedSource(source, names[i])).ToList());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Clones each of the sources into the destination at its position
        /// through the store's clone-placement extension, one name per source,
        /// and on success stamps the operation with the clones the store's
        /// receipt made.
        /// </summary>
        public async Task<ContractDispatchResult> CloneToPositionAsync(
            CloneItemsOperation operation,
            IReadOnlyList<ContentEditCoordinate> sources,
            IReadOnlyList<string> names,
            ContentEditCoordinate parent,
            bool deep,
            int index,
            IContentExtensions extensions)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            if (names == null) throw new ArgumentNullException(nameof(names));
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            if (sources.Count == 0 || sources.Count != names.Count || sources.Any(source => source == null))
                throw new ArgumentException("Every source is cloned under one name.", nameof(names));

            // The position checks and duplicate check run before any store is resolved, so a bad
            // request writes nothing.
            if (index < 0)
                return ContractDispatchResult.Failed("A clone's position cannot be negative; nothing was cloned.");
            if (names.Any(string.IsNullOrWhiteSpace))
                return ContractDispatchResult.Failed("Every clone needs a name; nothing was cloned.");
            // Duplicates are found by item id only, so the same item in two locales or versions
            // also counts as named twice.
            if (sources.Select(source => source.Item.ItemId).Distinct().Count() != sources.Count)
                return ContractDispatchResult.Failed("The same item is named twice among the clone's sources; nothing was cloned.");

            (ContentBackend backend, ContentRef destination, IReadOnlyList<ContentRef> references, string error) =
                PlacementSetOf(parent, sources, "clone", "cloned");
            if (error != null)
                return ContractDispatchResult.Failed(error);

            // The store must publish a clone-placement extension; without it
            // nothing is cloned.
            Ixrovik.Extensions.Structure.IClonePlacementExtension clones = CloneExtensionOf(extensions, backend.StoreId);
            if (clones == null)
                return ContractDispatchResult.Failed("The store " + backend.StoreId + " has no clones (it publishes no clone extension); nothing was cloned.");
            List<NamedSource> namedSources = references.Select((reference, i) => new NamedSource(reference, names[i])).ToList();
            MutationOutcome outcome = await clones.CloneToPositionAsync(
                new ClonePlacement(namedSources, destination, deep, index)).ConfigureAwait(false);
            // On success the first touched reference is what Complete settles on; any other
            // outcome falls back to the destination.
            ContentRef settled = outcome is MutationOutcome.Succeeded succeeded ? succeeded.Receipt.Touched[0] : destination;

            ContractDispatchResult result = Complete(outcome, operation, null, settled, backend.BackendId,
                null, null, null, null, false, false, null, null, false, null, false);
            // Clones are stamped after Complete and only on success, using the extension's reading
            // of the receipt.
            if (outcome is MutationOutcome.Succeeded stamped)
                StampClones(operation, clones.ClonesMadeBy(stamped.Receipt));
            return result;
        }

        /// <summary>
        /// Redo of a positioned clone: the same replay as any other contract
        /// operation, then the clones re-read from the operation's receipt.
        /// </summary>
        public async Task<ContractDispatchResult> TryRedoPositionedCloneAsync(CloneItemsOperation operation, IContentExtensions extensions)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            ContractDispatchResult outcome = await TryRedoAsync(operation).ConfigureAwait(false);
            // Clones are re-stamped only when redo was handled without error and a receipt is on
            // record; otherwise the previous ids are left as they were.
            if (outcome.Handled && outcome.Error == null)
            {
                MutationReceipt receipt = ContractHistory.ReceiptOf(operation);
                if (receipt != null)
                {
                    IClonePlacementExtension clones = CloneExtensionOf(extensions, operation.ContractHistory.StoreId);
                    if (clones != null)
                        StampClones(operation, clones.ClonesMadeBy(receipt));
                }
            }
            return outcome;
        }

        /// <summary>
        /// True for a contract-stamped CloneItemsOperation history row recorded
        /// under the copy operation.
        /// </summary>
        internal static bool IsPositionedCloneRow(EditOperation operation)
        {
            // A clone row is recognised by both its type and the Copy operation name, compared
            // ordinally against the enum's text.
            return ContractHistory.IsContractRow(operation)
                && operation is CloneItemsOperation
                && string.Equals(operation.ContractHistory.Operation, ContentOperation.Copy.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// The store's clone-placement extension, or null when the store
        /// publishes none or the lookup fails. The caller decides what "no
        /// extension" means.
        /// </summary>
        static Ixrovik.Extensions.Structure.IClonePlacementExtension CloneExtensionOf(IContentExtensions extensions, string storeId)
        {
            if (extensions == null || string.IsNullOrWhiteSpace(storeId))
                return null;

            try
            {
                // A lookup that throws is treated the same as a store that publishes no extension.
                return extensions.Of<Ixrovik.Extensions.Structure.IClonePlacementExtension>(storeId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Stamps a positioned clone's recorded new results onto the
        /// operation, so save recovery and a later audit both read the same
        /// touched item ids the store's own receipt returned.
        /// </summary>
        static void StampClones(CloneItemsOperation operation, IReadOnlyList<ContentRef> clones)
        {
            // An empty or null list leaves any earlier created ids and focus untouched.
            if (clones == null || clones.Count == 0)
                return;

            operation.CreatedItemIds = clones.Select(clone => clone.ItemId).ToList();
            // Focus goes to the first clone the receipt lists.
            operation.Focus = clones[0].ItemId.ToString();
        }

        /// <summary>
        /// Resolves each deletion target in one store, sets aside targets
        /// covered by a selected ancestor, and attests each remaining target's
        /// revision, delete permission and whether the store takes the items
        /// below it with it. Any refusal is returned in the user's own words
        /// and nothing is deleted.
        /// </summary>
        public async Task<(ContractDeletionPlan Plan, string Error)> PrepareDeletionsAsync(
            IReadOnlyList<ContentEditCoordinate> items, IReadOnlyList<string> names, bool permanent)
        {
            if (items == null || names == null || items.Count == 0 || items.Count != names.Count)
                return (null, "No items to delete.");
            // A null item is reported with the duplicate message; null items are caught before the
            // id comparison reads them.
            if (items.Any(item => item == null) || items.Select(item => item.Item.ItemId).Distinct().Count() != items.Count)
                return (null, "An item is named twice; nothing was deleted.");

            ContentBackend backend = null;
            var references = new List<ContentRef>();
            var errors = new List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                ContentEditCoordinate item = items[i];
                string storeId = StoreIdOf(item.Item.StoreId);
                ContentBackend served = storeId == null ? null : ResolveQuietly(storeId);
                if (served == null)
                {
                    errors.Add("No contract backend serves the store of '" + names[i] + "' (" + item.Item.StoreId + ").");
                    continue;
                }
                // The first served item fixes the backend; a second store ends preparation at
                // once, even with errors already gathered.
                if (backend == null)
                    backend = served;
                else if (!string.Equals(backend.BackendId, served.BackendId, StringComparison.Ordinal))
                    return (null, "The items to delete are in more than one store (" + backend.StoreId + ", " + served.StoreId
                        + "); delete them separately. Nothing was deleted.");

                ContentRef reference = EditorContractMutations.ExactCoordinate(served, storeId, item.Item.ItemId, item.Locale, item.Version);
                if (reference == null)
                {
                    errors.Add("The store " + storeId + " serves no version of '" + names[i] + "'.");
                    continue;
                }
                references.Add(reference);
            }
            if (errors.Count > 0)
                return (null, string.Join(" ", errors));

            // An item below another selected item goes with it, so it is
            // covered rather than a target of its own.
            var selected = new HashSet<Guid>(references.Select(reference => reference.ItemId));
            var targets = new List<ContentRef>();
            var targetNames = new List<string>();
            var covered = new List<Guid>();
            for (int i = 0; i < references.Count; i++)
            {
                // An item under another selected item is not deleted on its own; it is listed as
                // covered because its ancestor's delete takes it.
                if (HasSelectedAncestor(backend, references[i], selected))
                {
                    covered.Add(references[i].ItemId);
                    continue;
                }
                targets.Add(references[i]);
                targetNames.Add(names[i]);
            }

            // Classified once, in the targets' own order. A medium is deleted
            // through the backend's media verb, never the item delete.
            var media = new List<bool>();
            for (int i = 0; i < targets.Count; i++)
            {
                // An item whose media status cannot be decided refuses the whole plan instead of
                // guessing which verb to use.
                bool? isMedium = IsMedium(backend, targets[i]);
                if (isMedium == null)
                {
                    errors.Add(MediumUnknownRefusal(backend, targetNames[i]));
                    continue;
                }
                media.Add(isMedium.Value);
            }
            if (errors.Count > 0)
                return (null, string.Join(" ", errors));

            // The item-delete capability is needed only when at least one target is not a medium;
            // an all-media plan skips this check.
            if (media.Any(isMedium => !isMedium)
                && (backend.Mutations == null || !backend.Capabilities.Supports(ContentOperation.Delete)))
                return (null, "The store " + backend.StoreId + " does not delete items; nothing was deleted.");
            for (int i = 0; i < targets.Count; i++)
            {
                if (!media[i])
                    continue;

                string refused = MediumDeleteRefusal(backend, targetNames[i]);
                if (refused != null)
                    return (null, refused);
            }

            for (int i = 0; i < targets.Count; i++)
            {
                ContentRef target = targets[i];
                string name = targetNames[i];
                if (media[i])
                {
                    (RevisionToken version, string refusal) = await MediumExpectationNowAsync(backend, target).ConfigureAwait(false);
                    if (refusal != null)
                        errors.Add("'" + name + "' cannot be deleted: " + refusal);
                    else if (!MayDeleteQuietly(backend, target))
                        errors.Add("No permission to delete '" + name + "'.");
                    continue;
                }
                (RevisionToken revision, string refused) = await ExpectationNowAsync(backend, target).ConfigureAwait(false);
                // A null revision means the target cannot be read now, and refused carries the
                // reason.
                if (revision == null)
                {
                    errors.Add("'" + name + "' cannot be deleted: " + refused);
                    continue;
                }
                if (!MayDeleteQuietly(backend, target))
                {
                    errors.Add("No permission to delete '" + name + "'.");
                    continue;
                }

                string placed = await PlacedContentRefusalAsync(backend, target, name, selected).ConfigureAwait(false);
                if (placed != null)
                {
                    errors.Add(placed);
                    continue;
                }

                // Unknown (null) is treated like having children, so the store must declare that
                // it deletes descendants unless the target is known to have none.
                bool? multiple = await HasChildrenQuietlyAsync(backend, target);
                if (multiple != false && !Ixrovik.Content.Contracts.MutationOperations.DeletesDescendants(backend.Capabilities))
                    errors.Add("The store " + backend.StoreId + " does not declare that deleting '" + name + "' takes the items below it with it (and puts them back on undo).");
            }
            if (errors.Count > 0)
                return (null, string.Join(" ", errors));

            // Targets, names and media flags stay index-aligned for the delete loop.
            return (new ContractDeletionPlan(backend, targets, targetNames, covered, permanent, media), null);
        }

        /// <summary>
        /// Deletes each of the plan's targets in order on the backend's own
        /// verb, re-reading each target's revision immediately before its
        /// write. A partway stop keeps the receipts of the writes that did
        /// happen and stamps the operation's history with them, reporting the
        /// targets that did not go; a first-step stop writes nothing and
        /// restates the reason.
        /// </summary>
        public async Task<ContractMultiDeletion> DeleteManyAsync(
            ContractDeletionPlan plan, EditOperation operation,
            Action<int, string> onStep = null, CancellationToken cancellation = default)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));

            ContentBackend backend = plan.Backend;
            var receipts = new List<MutationReceipt>();
            var deleted = new List<Guid>();
            string stopped = null;
            bool half = false;
            MutationOutcome stoppedBy = null;
            IReadOnlyList<MutationReceipt> inPart = Array.Empty<MutationReceipt>();

            for (int i = 0; i < plan.Targets.Count && stopped == null; i++)
            {
                // Cancellation is checked only before a write is sent; a write in flight is never
                // recalled.
                if (cancellation.IsCancellationRequested)
                {
                    stopped = "the delete was cancelled before '" + plan.Names[i] + "'.";
                    break;
                }

                // Progress advances once per step; cancellation is checked
                // before each target's write, and a write already sent stays.
                onStep?.Invoke(i, plan.Names[i]);

                ContentRef target = plan.Targets[i];
                MutationOutcome outcome;
                if (plan.Media[i])
                {
                    (RevisionToken version, string refused) = await MediumExpectationNowAsync(backend, target).ConfigureAwait(false);
                    if (refused != null)
                    {
                        stopped = "'" + plan.Names[i] + "' could not be read before it was deleted.";
                        break;
                    }
                    // The backend's own media verb.
                    outcome = await backend.Media.DeleteAsync(target, version, plan.Permanent).ConfigureAwait(false);
                }
                else
                {
                    // The revision is re-read right before each write, so the expectation reflects
                    // earlier deletes in the same run.
                    RevisionToken expected = await RevisionNowAsync(backend, target).ConfigureAwait(false);
                    if (expected == null)
                    {
                        stopped = "'" + plan.Names[i] + "' could not be read before it was deleted.";
                        break;
                    }
                    outcome = await backend.Mutations.DeleteAsync(
                        new ContentDeletion(target, expected, plan.Permanent)).ConfigureAwait(false);
                }
                if (outcome is MutationOutcome.Succeeded succeeded)
                {
                    receipts.Add(succeeded.Receipt);
                    deleted.Add(target.ItemId);
                    // The first touched reference is taken as the deleted item for the change
                    // notice.
                    _changes?.Notify(new ChangeNotice(succeeded.Receipt.Touched[0], ContentChangeKind.Mutated, backend.BackendId));
                    continue;
                }

                half = outcome is MutationOutcome.Partial || outcome is MutationOutcome.Uncertain;
                stoppedBy = outcome;
                inPart = KeepCompleted(outcome, backend, receipts);
                // Only a conflict before any delete succeeds is thrown; after that, a conflict
                // becomes a partial-stop notice so the completed deletes keep their undo.
                if (receipts.Count == 0)
                {
                    if (outcome is MutationOutcome.Conflict conflicted)
                        throw new ContentRevisionConflictException(conflicted.CurrentRevision == null
                            ? "'" + plan.Names[i] + "' changed while it was being deleted. Reload and try again."
                            : "'" + plan.Names[i] + "' changed while it was being deleted (now at revision " + conflicted.CurrentRevision.Value + "). Reload and try again.");
                }
                stopped = "'" + plan.Names[i] + "' was not deleted: " + DeletionOutcomeText(outcome);
            }

            if (receipts.Count == 0)
            {
                if (half && operation != null)
                    operation.HistoryUnavailableReason = "The delete was sent but not acknowledged. Refresh and review the items; do not repeat it.";
                return new ContractMultiDeletion(stopped ?? "Nothing was deleted.", null, deleted);
            }

            var steps = new List<ContractHistoryStep>();
            foreach (MutationReceipt receipt in receipts)
                steps.Add(new ContractHistoryStep(receipt, await RevisionNowAsync(backend, receipt.Touched[0]).ConfigureAwait(false) ?? receipt.NewRevision));
            if (operation != null)
            {
                ContractHistory.StampMany(operation, steps, backend.BackendId, ContentOperation.Delete);
                foreach (ContractHistoryStep step in steps)
                    _chain.Record(step.Receipt.Touched[0], step.Fence, null);
            }

            if (stopped == null)
                return new ContractMultiDeletion(null, null, deleted);

            // Done names follow plan order and include only targets whose ids were recorded as
            // deleted.
            List<string> done = plan.Targets
                .Select((target, i) => (Target: target, Index: i))
                .Where(pair => deleted.Contains(pair.Target.ItemId))
                .Select(pair => "'" + plan.Names[pair.Index] + "'")
                .ToList();
            string notice = "Stopped after " + deleted.Count.ToString(CultureInfo.InvariantCulture) + " of " + plan.Targets.Count.ToString(CultureInfo.InvariantCulture) + " deletes: "
                + stopped + (half
                    ? InPartNote(stoppedBy, inPart, " That item was changed in part and is not in this change's undo; review it.")
                    : string.Empty)
                + " Deleted: " + (done.Count == 0 ? "none in full" : string.Join(", ", done)) + ". Undo puts back what was deleted.";
            return new ContractMultiDeletion(null, notice, deleted);
        }

        internal static async Task<RevisionToken> RevisionNowAsync(ContentBackend backend, ContentRef reference)
        {
            return (await ExpectationNowAsync(backend, reference).ConfigureAwait(false)).Revision;
        }
    }
}
