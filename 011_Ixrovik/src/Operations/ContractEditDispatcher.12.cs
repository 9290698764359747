using System.Linq;

namespace Ixrovik.Operations {
    /// <summary>
    /// Coordinates this subsystem's reordering.
    /// <para>
    /// Reordering is a move <i>within</i> one parent, so the destination parent's expected
    /// revision is that parent's own revision. The item and the destination parent are resolved
    /// through their own stores, and both must be the same store: a reorder across stores is
    /// a refusal, and no store is asked to move an item out of itself.
    /// </para>
    /// <para>
    /// The destination parent is read fresh every time because composed placements embed
    /// structural paths (section, region, insert-index); writing against a
    /// stale revision would corrupt the page structure silently.
    /// </para>
    /// </summary>
    public sealed partial class ContractEditDispatcher {
        /// <summary>
        /// The steps a partial must <b>not</b> put on the change's undo row: those no store stood
        /// behind with a confirmed receipt the core can undo (<see cref="IsReplayable"/>). A step
        /// left out is still on the title and the account, and must be said so rather than vanish
        /// from all of them.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.MutationStep> StepsOutsideTheUndo(Ixrovik.Content.Contracts.MutationOutcome.Partial partial) {
            if (partial == null) throw new System.ArgumentNullException(nameof(partial));

            // Keeps the order of partial.Completed, and a step with no receipt counts as outside
            // the undo. StoppedAccount and InPartNote name exactly these steps as left out.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(partial.Completed,
                static step => step.Receipt is null || !IsReplayable(step.Receipt)));
        }

        /// <summary>
        /// Whether a completed step's own receipt reaches the core's undo: it must be confirmed,
        /// offer an available undo and touch at least one item — exactly one, unless its operation
        /// is a composition operation or assigns content security.
        /// </summary>
        private static bool IsReplayable(Ixrovik.Content.Contracts.MutationReceipt receipt)
            => receipt.IsConfirmed
               && receipt.Undo is Ixrovik.Content.Contracts.UndoAvailability.Available
               && receipt.Touched.Count >= 1
               && (receipt.Touched.Count == 1
                   || Ixrovik.Content.Contracts.CompositionOperations.Contains(receipt.Operation)
                   || receipt.Operation == Ixrovik.Content.Contracts.ContentOperation.AssignContentSecurity);

        /// <summary>
        /// Puts a stopped change on the contract history — stamps whatever it completed (receipts
        /// are stamped here for the first time) and marks the row stopped — and returns the
        /// receipts the change did complete, for the caller to surface.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.MutationReceipt> StampStopped(EditOperation operation, Ixrovik.Content.Contracts.MutationOutcome.Partial partial, string backendId) {
            // Only receipts the core can replay are kept. When nothing is replayable the row is
            // not stamped, not marked stopped and not retitled, and the empty list goes back to
            // the caller.
            var kept = UndoableReceiptsOf(partial);
            if (kept.Count == 0) return kept;

            // A single receipt uses the plain stamp. Two or more share one undo row whose
            // operation key is taken from the first receipt.
            if (kept.Count == 1)
                ContractHistory.Stamp(operation, kept[0], backendId);
            else
                // Several steps completed but not all: every completed step's undo receipt goes on
                // the same change's undo row, keyed by the first receipt's operation.
                ContractHistory.StampMany(operation, kept.Select(receipt => new ContractHistoryStep(receipt, receipt.NewRevision)).ToList(), backendId, kept[0].Operation);

            // The row is marked stopped only after it has been stamped with what completed.
            operation.ContractHistory.Stopped = true;
            // Every completed step changed its item, so each is recorded on the replay chain and announced.
            foreach (var receipt in kept) {
                // Each kept receipt is recorded on the replay chain with its own new revision.
                // Touched[0] is always present because IsReplayable requires at least one touched
                // item.
                _chain.Record(receipt.Touched[0], receipt.NewRevision, restoredTo: null);
                _changes?.Notify(new Ixrovik.Content.Contracts.ChangeNotice(receipt.Touched[0], Ixrovik.Content.Contracts.ContentChangeKind.ItemChanged, backendId));
            }
            // A blank title is replaced outright. Any other title keeps its wording and gets
            // StoppedTitleSuffix appended.
            operation.Title = string.IsNullOrWhiteSpace(operation.Title) ? "Stopped part-way" : operation.Title + StoppedTitleSuffix;

            return kept;
        }

        /// <summary>The account of a stopped change: what the store reported done, what it never ran, that those done can be undone, and which of them the undo leaves out.</summary>
        internal static string StoppedAccount(Ixrovik.Content.Contracts.MutationOutcome.Partial partial) {
            var outside = StepsOutsideTheUndo(partial);
            return $"Stopped part-way. Done: {Steps(partial.Completed)}. Not done: {Steps(partial.Remaining)}. Undo puts back what was done." + (outside.Count == 0 ? string.Empty : $" Not in this change's undo: {Steps(outside)}; review it.");
        }

        /// <summary>
        /// Keeps what a partial outcome completed: adds each undoable receipt to
        /// <paramref name="receipts"/> and announces the change to its item. Returns those
        /// receipts, or none for any other outcome.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.MutationReceipt> KeepCompleted(Ixrovik.Content.Contracts.MutationOutcome outcome, Ixrovik.Content.Contracts.ContentBackend backend, System.Collections.Generic.List<Ixrovik.Content.Contracts.MutationReceipt> receipts) {
            // Outcomes other than partial add nothing to receipts and announce no change.
            if (outcome is not Ixrovik.Content.Contracts.MutationOutcome.Partial partial) return System.Array.Empty<Ixrovik.Content.Contracts.MutationReceipt>();

            // Only what the core's history can replay: a step left off the row keeps no receipt.
            var undoable = UndoableReceiptsOf(partial);
            // Receipts are appended to the caller's list in completion order. Non-replayable steps
            // are neither added nor announced.
            foreach (var receipt in undoable) {
                receipts.Add(receipt);
                // Each completed step changed that item.
                _changes?.Notify(new Ixrovik.Content.Contracts.ChangeNotice(receipt.Touched[0], Ixrovik.Content.Contracts.ContentChangeKind.ItemChanged, backend.BackendId));
            }
            return undoable;
        }

        /// <summary>The note on which of a partial outcome's completed steps are in the change's undo, naming any step left out; <paramref name="oldSentence"/> when nothing was kept or the outcome is not partial.</summary>
        private static string InPartNote(Ixrovik.Content.Contracts.MutationOutcome outcome, System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.MutationReceipt> kept, string oldSentence) {
            // This checks kept before the outcome, so a partial that kept no receipt still gets
            // the caller's own sentence.
            if (kept.Count == 0 || outcome is not Ixrovik.Content.Contracts.MutationOutcome.Partial partial) return oldSentence;

            var outside = StepsOutsideTheUndo(partial);
            // The steps listed as in the undo are those completed and not outside it. Because
            // Contains compares instances of the same list, the two groups split partial.Completed
            // cleanly.
            return $" What the store completed of it ({Steps(partial.Completed.Where(step => !outside.Contains(step)).ToList())}) is in this change's undo" + (outside.Count == 0 ? "." : $"; not in it: {Steps(outside)}; review it.");
        }

        private static string Steps(System.Collections.Generic.IEnumerable<Ixrovik.Content.Contracts.MutationStep> steps)
            => string.Join("; ", System.Linq.Enumerable.Select(steps, static step => step.Description.TrimEnd('.')));

        /// <summary>
        /// What would be left behind if the named item were deleted while a page names it as a
        /// component's only link.
        /// </summary>
        internal static string PlacedContentDeleteRefusal(string name, string page)
            => "'" + name + "' is placed on '" + page + "'; deleting it would leave that page linking nothing. Remove the component from the page first. Nothing was deleted.";

        /// <summary>
        /// The refusal of deleting <paramref name="target"/> while a composed page places it as a
        /// component's data source, or null when no page does or the store composes no pages.
        /// Pages deleted alongside it and pages whose composition cannot be read are skipped.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> PlacedContentRefusalAsync(Ixrovik.Content.Contracts.ContentBackend backend, Ixrovik.Content.Contracts.ContentRef? target, string name, System.Collections.Generic.ICollection<System.Guid>? deletedAlongside = null) {
            // A store with no composition view, or no target, cannot be placing anything, so the
            // delete goes ahead unrefused.
            if (backend?.Composition == null || target == null) return null;
            // Only stores whose page layouts are component-composited are checked for placements.
            if (Ixrovik.ComponentProviders.ComposedStore.PageLayoutsOf(backend) != Ixrovik.Content.Contracts.ContentPageLayouts.Composed) return null;

            foreach (var page in await PlacingPageCandidatesAsync(backend, target).ConfigureAwait(false)) {
                // A page being deleted in the same request will not be left linking nothing, so it
                // does not block the delete.
                if (deletedAlongside?.Contains(page.ItemId) == true) continue;
                Ixrovik.Content.Contracts.CompositionView? view;
                try {
                    view = await backend.Composition.LoadCompositionAsync(page).ConfigureAwait(false);
                } catch (System.Exception ex) when (ex is not System.OperationCanceledException) {
                    continue;
                }
                if (view is null) continue;

                // Whole-reference identity: a component sourced from a same-id item in
                // another store names a different item entirely.
                if (view.Placements.Any(placed => placed.DataSource is { } source
                    && source.ItemId == target.ItemId
                    && string.Equals(source.StoreId, target.StoreId, System.StringComparison.Ordinal)))
                    return PlacedContentDeleteRefusal(name, NameOf(backend, page));
            }

            return null;
        }

        /// <summary>
        /// Pages that may place <paramref name="target"/>: its owner and the items referring to it,
        /// up to <see cref="PlacingPagesLimit"/> of them, each once; a lookup that fails adds nothing.
        /// </summary>
        private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.ContentRef>> PlacingPageCandidatesAsync(Ixrovik.Content.Contracts.ContentBackend backend, Ixrovik.Content.Contracts.ContentRef target) {
            var pages = new System.Collections.Generic.List<Ixrovik.Content.Contracts.ContentRef>();
            if (backend.Browse == null) return pages;

            void Add(Ixrovik.Content.Contracts.ContentRef? page) {
                // Candidates are de-duplicated by reference equality, so the owner and a referrer
                // naming the same page are checked once.
                if (page is not { } candidate || pages.Any(existing => existing == candidate)) return;
                // The target is left out, in case a self-placement record still names it.
                if (candidate.ItemId == target.ItemId) return;
                pages.Add(candidate);
            }

            // The owner lookup fails quietly and adds nothing. The referrer lookup below still
            // runs.
            try { Add(backend.Browse.Describe(target)?.Owner); } catch (System.Exception ex) when (ex is not System.OperationCanceledException) { }

            Ixrovik.Content.Contracts.ContentLinkAnswer? answer;
            // Only the first page of referrers, up to PlacingPagesLimit, is read. A referrer
            // beyond that page is never checked for placements.
            try { answer = await backend.Browse.ReferrersAnswerAsync(target, Ixrovik.Content.Contracts.ContentLinkPageRequest.First(PlacingPagesLimit)).ConfigureAwait(false); } catch (System.Exception ex) when (ex is not System.OperationCanceledException) { answer = null; }
            foreach (var row in answer?.Rows ?? System.Array.Empty<Ixrovik.Content.Contracts.ContentLinkRow>()) Add(Ixrovik.Content.Contracts.ContentLinkPaging.OtherEnd(row, Ixrovik.Content.Contracts.ContentLinkDirection.Referrers));
            // Only the first PlacingPagesLimit referrers are sampled.

            return pages;
        }

        private static string NameOf(Ixrovik.Content.Contracts.ContentBackend backend, Ixrovik.Content.Contracts.ContentRef page) {
            // When there is no browse view, no description, or the describe call fails, the page
            // is named by its id in "D" format (hyphenated, no braces).
            try { return backend.Browse?.Describe(page)?.Name ?? page.ItemId.ToString("D"); } catch (System.Exception ex) when (ex is not System.OperationCanceledException) { return page.ItemId.ToString("D"); }
        }

        /// <summary>Resolves a placement parent and reads it as the destination a store writes a placement into: the item, its current revision, and the revision a write against it must carry.</summary>
        private async System.Threading.Tasks.Task<(Ixrovik.Content.Contracts.ContentBackend? backend, Ixrovik.Content.Contracts.ContentRef reference, Ixrovik.Content.Contracts.RevisionToken? expectedRevision, string? refusal)> PlacementParentOf(Ixrovik.Content.ContentEditCoordinate coordinate, Ixrovik.Content.Contracts.ContentOperation operation) {
            var resolved = BackendAndReferenceOf(coordinate, operation);
            if (resolved.Refusal != null) return (null, null!, null, resolved.Refusal);

            // The parent is read fresh: its readable reference and revision are what a write
            // against it carries.
            var parentView = await ReadableRevisionOf(resolved.Backend!, resolved.Reference).ConfigureAwait(false);
            // Item3 is the resolved store's name as BackendAndReferenceOf returns it. It is passed
            // as is and may be null, which the refusal prints as empty.
            if (!parentView.HasValue) return (null, null!, null, NoParentRevisionRefusal(resolved.Item3, ParticipleOf(operation)));
            return (resolved.Backend, parentView.Value.reference, parentView.Value.revision, null);
        }

        /// <summary>
        /// The one refusal wording for a parent coordinate whose store serves no revision this
        /// subject can read.
        /// </summary>
        internal static string NoParentRevisionRefusal(string? store, string participle) => "The store '" + (store ?? string.Empty) + "' serves the target parent with no revision this subject can read; nothing was " + participle + ".";

        /// <summary>The readable item and revision behind a store coordinate, or null when its store reads no revision or names a move in progress.</summary>
        private static async System.Threading.Tasks.Task<(Ixrovik.Content.Contracts.ContentRef reference, Ixrovik.Content.Contracts.RevisionToken revision)?> ReadableRevisionOf(Ixrovik.Content.Contracts.ContentBackend backend, Ixrovik.Content.Contracts.ContentRef reference) {
            Ixrovik.Content.Contracts.EditingView? view;
            // Any failure to load, cancellation included, reads as "no revision". The caller then
            // turns that into NoParentRevisionRefusal instead of letting the exception escape.
            try { view = await backend.Editable.LoadForEditingAsync(reference).ConfigureAwait(false); } catch (System.Exception) { return null; }
            // A revision that reads fine is still refused while the reference is moving. Writing
            // against an item in mid-move would carry a revision for a place it is leaving.
            return view?.ReadRevision is { } revision && !view.Reference.IsMoving ? (view.Reference, revision) : null;
        }

        /// <summary>Resolves a placement destination and its source set to exact references in one store — the shared preamble of copying and moving.</summary>
        private (Ixrovik.Content.Contracts.ContentBackend? backend, Ixrovik.Content.Contracts.ContentRef parent, System.Collections.Generic.IReadOnlyList<Ixrovik.Content.Contracts.ContentRef> sources, string? refusal) PlacementSetOf(Ixrovik.Content.ContentEditCoordinate parent, System.Collections.Generic.IReadOnlyList<Ixrovik.Content.ContentEditCoordinate> sources, string noun, string participle) {
            // The parent is resolved first. Without a serving store, no source is looked at.
            var parentReference = ExactReferenceOf(parent);
            var parentBackend = parentReference == null ? null : _stores.Resolve(parentReference);
            if (parentReference == null || parentBackend == null)
                return (null, null!, null!, "No contract backend serves the target parent's store (" + parent.Item.StoreId + "); nothing was " + participle + ".");

            var exactSources = new System.Collections.Generic.List<Ixrovik.Content.Contracts.ContentRef>();
            foreach (var source in sources) {
                var sourceReference = ExactReferenceOf(source);
                var sourceBackend = sourceReference == null ? null : _stores.Resolve(sourceReference);
                // Stores are compared by BackendId with an ordinal match. The first source that
                // fails refuses the whole set, so no partial source list is ever returned.
                if (sourceReference == null || sourceBackend == null || !string.Equals(sourceBackend.BackendId, parentBackend.BackendId, System.StringComparison.Ordinal))
                    return (null, null!, null!, "A " + noun + " source is not served by the target parent's store; nothing was " + participle + ".");
                exactSources.Add(sourceReference);
            }

            return (parentBackend, parentReference!, exactSources, null);
        }

        /// <summary>
        /// The refusal of a positioned copy in a store that does not declare copying to a
        /// position; null when it does.
        /// </summary>
        private static string? CopyToPositionRefusal(Ixrovik.Content.Contracts.ContentBackend backend)
            => backend.Mutations != null && backend.Capabilities.Supports(Ixrovik.Content.Contracts.ContentOperation.CopyToPosition)
                ? null
                : "The store " + backend.StoreId + " does not declare copying to a position; nothing was copied.";

        /// <summary>The name this subsystem puts on an existing child in a refusal, falling back to its identifier.</summary>
        private static string NameOf(Ixrovik.Content.Contracts.ContentStub child)
            => string.IsNullOrWhiteSpace(child.Name) ? child.Reference.ItemId.ToString("B") : child.Name;

        // ---------------------------------------------------------------- reorder

        /// <summary>Places the item at the given zero-based position among its parent's children.</summary>
        public async System.Threading.Tasks.Task<ContractPlacement> TryPlaceAsync(Ixrovik.Content.ContentEditCoordinate item, Ixrovik.Content.ContentEditCoordinate parent, int position) {
            // The position is checked before anything is resolved. A position past the end is left
            // for the store to judge.
            if (position < 0) return ContractPlacement.Failed(NegativePositionRefusal);
            if (item == null || parent == null) return ContractPlacement.Failed("The request names no item to place; nothing was moved.");

            var itemView = await EditingViewOf(item, Ixrovik.Content.Contracts.ContentOperation.MoveToPosition).ConfigureAwait(false);
            if (itemView.Refusal != null) return ContractPlacement.Failed(itemView.Refusal);

            var parentView = await PlacementParentOf(parent, Ixrovik.Content.Contracts.ContentOperation.MoveToPosition).ConfigureAwait(false);
            if (parentView.refusal != null) return ContractPlacement.Failed(parentView.refusal);
            // Both ends resolve separately, so a parent in another store is only caught here. This
            // check must stay before MoveToPositionAsync so that no store is asked to move an item
            // out of itself.
            if (!string.Equals(parentView.backend!.BackendId, itemView.Backend!.BackendId, System.StringComparison.Ordinal)) return ContractPlacement.Failed(AcrossStoresRefusal("moved"));

            var backend = itemView.Backend!;
            var outcome = await backend.Mutations!.MoveToPositionAsync(
                new Ixrovik.Content.Contracts.ContentPositionedMove(
                    itemView.View!.Reference, itemView.View.Revision, parentView.reference, parentView.expectedRevision!, position))
                .ConfigureAwait(false);

            switch (outcome) {
                case Ixrovik.Content.Contracts.MutationOutcome.Succeeded succeeded: {
                    // A receipt touching no items falls back to the requested item, so the change
                    // notice always names something.
                    var subject = succeeded.Receipt.Touched.Count > 0 ? succeeded.Receipt.Touched[0] : itemView.View.Reference;
                    _changes?.Notify(new Ixrovik.Content.Contracts.ChangeNotice(subject, Ixrovik.Content.Contracts.ContentChangeKind.ItemChanged, backend.BackendId));
                    return ContractPlacement.Placed(succeeded.Receipt, backend.BackendId);
                }
                case Ixrovik.Content.Contracts.MutationOutcome.Conflict:
                    return ContractPlacement.Failed("The item or its parent changed while it was being placed; nothing was written. Reload and try again.");
                case Ixrovik.Content.Contracts.MutationOutcome.Rejected rejected:
                    return ContractPlacement.Failed(Describe(rejected));
                case Ixrovik.Content.Contracts.MutationOutcome.Partial partial:
                    // A partial move is reported as a failure with counts. For example, 2
                    // completed and 1 remaining reads "Applied 2 step(s) of 3". Nothing here
                    // stamps or keeps the completed steps.
                    return ContractPlacement.Failed("Applied " + partial.Completed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " step(s) of " + (partial.Completed.Count + partial.Remaining.Count).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". Remaining: " + string.Join("; ", System.Linq.Enumerable.Select(partial.Remaining, static step => step.Description)) + ".");
                case Ixrovik.Content.Contracts.MutationOutcome.Uncertain:
                    // An uncertain outcome is neither success nor conflict. The parent's revision
                    // may or may not have moved, so the wording asks for a reload before the next
                    // reorder.
                    return ContractPlacement.Failed("The store did not confirm whether the new position was saved. Reload the parent before reordering again.");
                default:
                    return ContractPlacement.Failed("The store returned an outcome this version does not understand.");
            }
        }

        /// <summary>
        /// Closed refusal of a schedule cancellation naming no booking the item holds — one wording
        /// whether the key is stale or belongs to a different item, so neither leaks.
        /// </summary>
        internal static string NoPendingBookingRefusal(string key) => "'" + key + "' names no pending booking of this item; nothing was cancelled.";

        /// <summary>
        /// Books an item for publication at a future instant.
        /// <para>
        /// The item is resolved without being opened for editing: booking publication writes no
        /// field, and may target items nobody may edit.
        /// </para>
        /// </summary>
        public async System.Threading.Tasks.Task<ContractDispatchResult> TrySchedulePublicationAsync(SchedulePublicationOperation operation, Ixrovik.Content.ContentEditCoordinate item) {
            if (operation == null) throw new System.ArgumentNullException(nameof(operation));

            var action = ContractPublicationSchedules.ActionOf(operation.Action, out var actionRefusal);
            if (actionRefusal != null) return ContractDispatchResult.Failed(actionRefusal);
            var scope = ContractPublicationSchedules.ScopeOf(operation.Scope, out var scopeRefusal);
            if (scopeRefusal != null) return ContractDispatchResult.Failed(scopeRefusal);

            var resolved = BackendAndReferenceOf(item, Ixrovik.Content.Contracts.ContentOperation.Publish);
            if (resolved.Refusal != null) return ContractDispatchResult.Failed(resolved.Refusal);
            var backend = resolved.Backend!;
            Ixrovik.Content.Contracts.ContentPublicationScheduleRequest request;
            try {
                // action was refused above if unknown, so Value is set. Utc returns null only for
                // a null At, which this line does not guard. An ArgumentException from the request
                // constructor becomes a refusal instead of a fault.
                request = new Ixrovik.Content.Contracts.ContentPublicationScheduleRequest(resolved.Reference, action!.Value, Utc(operation.At)!.Value, scope);
            } catch (System.ArgumentException ex) {
                return ContractDispatchResult.Failed(RuleOf(ex) + " Nothing was booked.");
            }

            var outcome = await backend.Publishing!.SchedulePublicationAsync(request).ConfigureAwait(false);
            // This takes Touched[0] with no count check, unlike the reorder path. It relies on a
            // succeeded booking receipt always touching at least one item.
            var subject = outcome is Ixrovik.Content.Contracts.MutationOutcome.Succeeded succeeded ? succeeded.Receipt.Touched[0] : resolved.Reference;
            // The booked instant is written back only once the store accepted the booking.
            if (outcome is Ixrovik.Content.Contracts.MutationOutcome.Succeeded) operation.At = request.At;
            return Complete(outcome, operation, null, subject, backend.BackendId);
        }

        /// <summary>
        /// Cancels one pending publication booking, named by its key — the one
        /// <see cref="Ixrovik.Content.Contracts.ContentPublicationSchedules"/> shipped for it — so
        /// only the one the user chose stops. Before naming anything the listing is read and a naming
        /// key checked against it: a store that quietly removes any key it is handed would otherwise
        /// discard every booking to name one that was never there.
        /// </summary>
        public async System.Threading.Tasks.Task<ContractDispatchResult> TryCancelPublicationScheduleAsync(CancelPublicationScheduleOperation operation, Ixrovik.Content.ContentEditCoordinate item) {
            if (operation == null) throw new System.ArgumentNullException(nameof(operation));
            // A blank key cannot name a booking and is refused before any store is resolved.
            if (string.IsNullOrWhiteSpace(operation.ScheduleKey)) return ContractDispatchResult.Failed(NoBookingNamedRefusal);

            // Resolved as a booking resolves the item, without opening it for editing.
            var resolved = BackendAndReferenceOf(item, Ixrovik.Content.Contracts.ContentOperation.Publish);
            if (resolved.Refusal != null) return ContractDispatchResult.Failed(resolved.Refusal);
            var backend = resolved.Backend!;

            var existing = await backend.Publishing!.PublicationSchedulesOfAsync(resolved.Reference).ConfigureAwait(false);
            // A refused listing aborts the cancel. Nothing is sent to the store when the pending
            // bookings cannot be read.
            if (existing.IsRefused) return ContractDispatchResult.Failed(existing.RefusalReason + " Nothing was cancelled.");
            // The key is matched with an ordinal, case-sensitive comparison. The booking found
            // here, not the caller's raw key, is what gets cancelled.
            var booking = System.Linq.Enumerable.FirstOrDefault(existing.Pending, candidate => string.Equals(candidate.Key, operation.ScheduleKey, System.StringComparison.Ordinal));
            // This check comes before any cancel call. A key that is absent or belongs to another
            // item is refused here and never reaches the store.
            if (booking == null) return ContractDispatchResult.Failed(NoPendingBookingRefusal(operation.ScheduleKey));

            var outcome = await backend.Publishing.CancelPublicationScheduleAsync(resolved.Reference, booking.Key).ConfigureAwait(false);
            // Only once the one named here is actually gone, from its own record.
            if (outcome is Ixrovik.Content.Contracts.MutationOutcome.Succeeded) {
                // The operation is rewritten from the booking's own record, so the history row
                // describes what was actually cancelled rather than what the caller sent.
                operation.Action = ContractPublicationSchedules.NameOf(booking.Action);
                operation.At = booking.At;
                operation.Scope = ContractPublicationSchedules.NameOf(booking.Scope);
            }
            // The subject is the item the store reports as written, or the requested item otherwise.
            var subject = outcome is Ixrovik.Content.Contracts.MutationOutcome.Succeeded succeeded ? succeeded.Receipt.Touched[0] : resolved.Reference;
            return Complete(outcome, operation, null, subject, backend.BackendId);
        }

        /// <summary>True for a publication-schedule operation that is the contract subsystem's row.</summary>
        internal static bool IsPublicationScheduleRow(EditOperation operation) => IsPublicationScheduleOperation(operation) && ContractHistory.IsContractRow(operation);

        /// <summary>True for a publication-schedule operation whether or not it is the contract subsystem's row.</summary>
        internal static bool IsPublicationScheduleOperation(EditOperation operation) => operation is SchedulePublicationOperation or CancelPublicationScheduleOperation;

        /// <summary>Closed refusal naming one word this dispatcher recognizes no restriction by.</summary>
        internal static string UnknownRestrictionRefusal(string name) => "'" + name + "' is not a publishing restriction (never publish, publish, unpublish, hide version, valid from, valid to); nothing was written.";

        /// <summary>
        /// The kinds <paramref name="names"/> spell, or <paramref name="refusal"/>'s reason when one is
        /// empty or names a word this dispatcher recognizes no restriction by; <see cref="UnknownRestrictionRefusal"/>
        /// for the unknown word's own.
        /// </summary>
        internal static Ixrovik.Content.Contracts.PublishingRestrictionKinds KindsOf(System.Collections.Generic.IEnumerable<string?>? names, out string? refusal) {
            refusal = null;
            var kinds = Ixrovik.Content.Contracts.PublishingRestrictionKinds.None;
            foreach (var name in names ?? System.Array.Empty<string?>()) {
                // One unknown or null name refuses the whole set and returns None, discarding any
                // kinds already gathered.
                if (name is null || !RestrictionNames.TryGetValue(name, out var kind)) { refusal = UnknownRestrictionRefusal(name ?? string.Empty); return Ixrovik.Content.Contracts.PublishingRestrictionKinds.None; }
                kinds |= kind;
            }
            // An empty or null list also ends as None, and that is refused with its own wording.
            if (kinds == Ixrovik.Content.Contracts.PublishingRestrictionKinds.None) refusal = NoRestrictionNamedRefusal;
            return kinds;
        }

        /// <summary>A value read as UTC whatever it carries: a local instant is converted, an unspecified one taken as already UTC.</summary>
        private static System.DateTime? Utc(System.DateTime? value) {
            if (!value.HasValue) return null;
            return value.Value.Kind switch {
                System.DateTimeKind.Utc => value.Value,
                System.DateTimeKind.Local => value.Value.ToUniversalTime(),
                _ => System.DateTime.SpecifyKind(value.Value, System.DateTimeKind.Utc),
            };
        }

        /// <summary>The message of a refused transaction parameter with the framework's trailing <c>(Parameter ...)</c> note removed; the prefix doubles as the rule's closed key.</summary>
        private static string RuleOf(System.ArgumentException error) {
            // Only the first line of the message is kept, whether it is split by LF or CR.
            var first = error.Message.Split('\n')[0].Split('\r')[0];
            // The framework's " (Parameter 'x')" note is stripped by exact text, so only a note
            // naming this ParamName is removed.
            return error.ParamName == null ? first : first.Replace(" (Parameter '" + error.ParamName + "')", string.Empty);
        }
    }

}
