/*
 * Removes, restores and replays component layout edits on a page, with every write fenced on a
 * content revision so concurrent changes are refused rather than overwritten. Removals that also
 * delete datasources keep per-participant history entries: each holds a delete receipt and a root
 * backup, and gains a restore receipt once undo puts the root back, which redo then fences its
 * repeat deletion on. Layout writes go through read-judge-write loops that re-read and re-judge
 * when the page revision moves, allowing three writes in total. Simple add, move and remove
 * operations are undone or redone by replaying their composition note against a fresh read of the
 * paired layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Security;
using Ixrovik.Utils;

namespace Ixrovik.Operations {
    public partial class EditService {
        // Redo deletes each datasource again, fenced on the revision its restore produced.
        private static ComponentDatasourceDeleteExpectation[] DatasourceRedoExpectations(RemoveComponentsOperation operation) {
            // A null list counts as empty, so it is refused by the next check just like an empty
            // one.
            var expectations = (operation.DatasourceDeletes ?? Array.Empty<ComponentDatasourceDeleteExpectation>()).ToArray();
            var history = operation.DatasourceDeleteHistory?.ToArray() ?? Array.Empty<ComponentDatasourceDeleteHistory>();
            // History must pair one-to-one with the expected deletions; a count mismatch means the
            // undo did not record every participant.
            if (expectations.Length == 0 || history.Length != expectations.Length)
                throw new ContentWriteUnavailableException("Exact datasource history is unavailable for redo.");
            // Each expectation is matched to its history entry by ordinal component id and by
            // coordinate, and its restore receipt must be live, carry a revision and name the same
            // coordinate; that restored revision becomes the new expected revision.
            // SingleOrDefault throws if two entries match the same participant.
            return expectations.Select(input => new ComponentDatasourceDeleteExpectation(input.ComponentId, input.Coordinate,
                history.SingleOrDefault(value => value != null && string.Equals(value.ComponentId, input.ComponentId, StringComparison.Ordinal)
                    && Equals(value.Coordinate, input.Coordinate))?.RestoreReceipt is { Deleted: false } restored && !string.IsNullOrWhiteSpace(restored.Revision)
                    && input.Coordinate.Equals(restored.Coordinate) ? restored.Revision
                    : throw new ContentWriteUnavailableException("No exact restored datasource revision is available for redo.")))
                .ToArray();
        }

        // On redo the originally expected revision is carried over from the earlier history.
        private static void CaptureDatasourceDeleteAcknowledgements(RemoveComponentsOperation operation,
            IReadOnlyList<ComponentDatasourceDeleteExpectation> expectations, ComponentLayoutLeafDeleteResult result, bool redo) {
            // Every expected participant must come back acknowledged.
            if (result.DatasourceDeletes.Count != expectations.Count)
                throw new ContentWriteUnavailableException("The provider returned incomplete datasource deletion provenance.");
            // Built into a new list first, so a participant that fails the checks throws before
            // any existing history is replaced.
            var history = expectations.Select(expectation => {
                // Acknowledgements are matched by ordinal component id only; SingleOrDefault
                // throws if the provider returned the same id twice.
                var acknowledgement = result.DatasourceDeletes.SingleOrDefault(value => string.Equals(value.ComponentId, expectation.ComponentId, StringComparison.Ordinal));
                // A usable acknowledgement needs a root backup for a later restore, a receipt
                // marked deleted, and the expectation's own coordinate.
                if (acknowledgement?.Receipt?.RootBackup is not { } backup || acknowledgement.Receipt.WriteReceipt?.Deleted != true
                    || !expectation.Coordinate.Equals(acknowledgement.Receipt.WriteReceipt.Coordinate))
                    throw new ContentWriteUnavailableException("A datasource deletion receipt belongs to another participant.");
                // On redo, Single requires exactly one earlier entry per component, so the
                // first-ever expected revision survives any number of undo/redo cycles. The
                // restore receipt starts null, because the restore refuses any entry that already
                // has one.
                return new ComponentDatasourceDeleteHistory {
                    ComponentId = expectation.ComponentId,
                    Coordinate = expectation.Coordinate,
                    OriginalExpectedRevision = redo
                        ? operation.DatasourceDeleteHistory?.Single(value => string.Equals(value.ComponentId, expectation.ComponentId,
                            StringComparison.Ordinal)).OriginalExpectedRevision
                        : expectation.ExpectedRevision,
                    DeleteReceipt = acknowledgement.Receipt.WriteReceipt,
                    RootBackup = backup,
                    RestoreReceipt = null
                };
            }).ToList();
            // The whole history is swapped in only after every participant has passed.
            operation.DatasourceDeleteHistory = history;
            operation.ComponentDatasourceWriteGuarantee = result.Guarantee;
        }

        // Each recorded datasource root is restored first, its receipt saved as it lands,
        // and then the page layout is restored.
        private async Task RestoreDatasourceRemoveAsync(RemoveComponentsOperation operation,
            IEditableComponentLayoutProvider provider, ContentEditCoordinate pageCoordinate,
            LayoutKind kind, string expectedPageRevision, ContentSubject subject) {
            // A null history counts as empty and is refused; its length must also equal the
            // recorded datasource deletions.
            var history = (operation.DatasourceDeleteHistory ?? Array.Empty<ComponentDatasourceDeleteHistory>()).ToArray();
            if (history.Length == 0 || operation.DatasourceDeletes == null
                || history.Length != operation.DatasourceDeletes.Count)
                throw new ContentWriteUnavailableException("Exact datasource deletion history is unavailable.");
            // The restore writer is taken from the store that owns the page, not from the layout
            // provider.
            var restore = _contentStores.GetCapability<IConditionalLayoutLeafDeleteWriter>(pageCoordinate.Item.StoreId)
                ?? throw new ContentWriteUnavailableException("The owning store cannot restore exact datasource roots.");
            // Holds the newest restore receipt; it decides whether a later failure leaves a
            // partial restore and supplies the revision reported with it.
            ContentConditionalWriteReceipt? last = null;
            foreach (var participant in history) {
                // An entry that already has a restore receipt stops the loop, so a retried undo
                // after a partial restore never restores the same root twice.
                if (participant?.RootBackup is not { } backup || participant.DeleteReceipt?.Deleted != true
                    || participant.Coordinate == null || !participant.Coordinate.Equals(participant.DeleteReceipt.Coordinate)
                    || participant.RestoreReceipt != null)
                    throw new ContentWriteUnavailableException("Datasource history is incomplete or already partially replayed.");
                try {
                    // If this await throws, last keeps the previous participant's receipt, which
                    // is what the failure filter below relies on.
                    last = await UnderCapturedSubject(subject, () => restore.RestoreLeafAsync(
                        new ContentRootRestoreRequest(participant.Coordinate, backup), default));
                    // A receipt that is missing, deleted, blank or for another coordinate is
                    // reported as an incomplete restore of this participant.
                    if (last == null || last.Deleted || string.IsNullOrWhiteSpace(last.Revision)
                        || !participant.Coordinate.Equals(last.Coordinate))
                        throw new ContentRestoreIncompleteException(participant.Coordinate, "restore-content", last?.Revision, true,
                            new ContentWriteUnavailableException("The restore provider returned no reusable exact receipt."));
                    // The receipt is persisted right after each root lands, so progress is kept
                    // even if a later participant or the layout restore fails.
                    participant.RestoreReceipt = last;
                    _store.UpdateEditOperation(operation);
                } catch (ContentRestoreIncompleteException) {
                    // Already-wrapped failures pass through unchanged and are not wrapped a second
                    // time.
                    throw;
                } catch (Exception failure) when (last != null || history.Any(value => value?.RestoreReceipt != null)) {
                    throw new ContentRestoreIncompleteException(participant.Coordinate, "restore-content", last?.Revision, false, failure);
                }
            }
            // The layout is restored only after every datasource root is back, using the saved
            // previous payload fenced on the expected page revision.
            try {
                var restored = await UnderCapturedSubject(subject, () => provider.RestoreLayoutAsync(pageCoordinate, kind,
                    expectedPageRevision, operation.PreviousConditionalLayoutPayload, default));
                var receipt = restored?.Receipt;
                // A missing, deleted, blank or mismatched page receipt is refused here, and that
                // refusal is then wrapped by the catch below.
                if (receipt == null || receipt.Deleted || string.IsNullOrWhiteSpace(receipt.Revision) || !pageCoordinate.Equals(receipt.Coordinate))
                    throw new ContentWriteUnavailableException("The layout restore returned no reusable exact page receipt.");
                operation.ContentWriteReceipt = receipt;
            } catch (Exception failure) {
                // Every layout failure is wrapped at the restore-layout stage and reports the last
                // datasource revision; the flag is set when the failure was already an
                // incomplete-restore exception.
                throw new ContentRestoreIncompleteException(pageCoordinate, "restore-layout", last?.Revision,
                    failure is ContentRestoreIncompleteException, failure);
            }
        }

        // Reads the paired layout, judges it and writes at the read revision; when the page
        // changed meanwhile it reads and judges again, up to three writes.
        private async Task<T> UnderCompositionRuleAsync<T>(
            IEditableComponentLayoutProvider provider, IComponentsProvider components,
            ContentEditCoordinate coordinate, LayoutKind kind, ContentSubject subject,
            Func<CompositionRead, CompositionVerdict> judge,
            Func<string, int, Task<T>> write, bool rejudge = true, CompositionFence? fence = null) {
            // Counts write attempts across loop passes; the retry limit is checked against it.
            var writes = 0;
            while (true) {
                // Each pass reads the layout again, so the judgement always sees the latest page.
                var layer = await UnderCapturedSubject(subject, () => provider.GetEditableComponentLayoutAsync(kind, default));
                if (layer?.Snapshot == null)
                    throw new ContentWriteUnavailableException("The paired layout for this page is unavailable.");
                if (!layer.Snapshot.CanWrite)
                    throw new ContentReadOnlyException(layer.Snapshot.ReadOnlyReason);
                if (!coordinate.Equals(layer.Snapshot.Coordinate))
                    throw new ContentWriteUnavailableException("The paired layout resolved to a different coordinate.");
                // The judge decides against the grouped placeholder view, not against the raw
                // layout.
                var judged = judge(UnderCapturedSubject(subject, () => PairedRead(layer, components)));
                if (judged.Refused)
                    throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, judged.Refusal);
                writes++;
                // The fence is updated before each write, so after a retry it holds the revision
                // of the last attempt.
                if (fence != null) fence.Revision = layer.Snapshot.Revision;
                try {
                    // The write is conditional on the revision that was just read, and it receives
                    // the position the judge chose.
                    return await write(layer.Snapshot.Revision, judged.Position);
                }
                // A component being removed changed since it was read: nothing is removed.
                catch (ContentRevisionConflictException conflict) when (conflict.Kind == ContentRevisionConflictKind.ContentChanged) {
                    // A content change on a removed component is never retried, since re-reading
                    // would silently discard the other edit.
                    throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.ContentChanged,
                        "A component you removed was changed by someone else after you read it, and removing it would delete that change, so nothing was removed. Read the page again to see the change before you remove it.");
                } catch (ContentRevisionConflictException conflict) when (rejudge
                    && conflict.Kind == ContentRevisionConflictKind.Changed) {
                    // Page-level conflicts go round again only while rejudge is set; the third
                    // failed write gives up. Without rejudge the conflict escapes unchanged.
                    if (writes >= 3)
                        throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed,
                            "The page kept changing while your change was being saved, so it was not saved. Try again in a moment.");
                }
            }
        }

        // Groups the placed components by placeholder, listing every root and child
        // placeholder even when it is empty.
        internal static CompositionRead PairedRead(EditableComponentLayout layer,
            IComponentsProvider components) {
            // Components without an id or with a blank placeholder are left out of every group.
            var placed = layer.Components.Where(component => component?.Id != null && !string.IsNullOrWhiteSpace(component.Placeholder)).ToList();
            var groups = new List<KeyValuePair<string, IEnumerable<string>>>();
            // Root placeholders and each placed component's child placeholders are listed with no
            // ids, so empty targets can still be judged.
            foreach (var root in components.GetRootPlaceholders() ?? new List<string>())
                groups.Add(new KeyValuePair<string, IEnumerable<string>>(root, Array.Empty<string>()));
            foreach (var node in placed)
                foreach (var childPlaceholder in components.GetPlaceholders(node.Id) ?? new List<string>())
                    groups.Add(new KeyValuePair<string, IEnumerable<string>>(childPlaceholder, Array.Empty<string>()));
            // Occupied placeholders are grouped case-insensitively, so a placeholder can show up
            // both as an empty entry and again with its ids.
            foreach (var target in placed.GroupBy(component => component.Placeholder, StringComparer.OrdinalIgnoreCase))
                groups.Add(new KeyValuePair<string, IEnumerable<string>>(target.Key, target.Select(component => component.Id)));
            // The settings revision of an id comes from the first placed component that counts as
            // the same component; with no match, a null definition is passed.
            return new CompositionRead(groups,
                null,
                id => ComponentPresentationData.SettingsRevisionOf(
                    placed.FirstOrDefault(component => CompositionRead.SameComponent(component.Id, id))?.RenderingDefinition));
        }

        // The content revisions the writer's base holds for the given ids, or null when none.
        private static IReadOnlyDictionary<string, string>? ContentRevisionsOf(
            CompositionBase writerBase, IEnumerable<string> ids) {
            // Keys are case-insensitive, so ids differing only in case keep the last revision
            // found.
            var revisions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids) {
                var revision = ConcurrentCompositionEdit.ContentRevisionOf(writerBase, id);
                if (revision != null) revisions[id] = revision;
            }
            // Null rather than an empty map tells callers the base held no revisions at all.
            return revisions.Count == 0 ? null : revisions;
        }

        // Turns the removal judgement into a composition verdict and hands back what remains.
        private static CompositionVerdict JudgedRemoval(RemovalVerdict removal, out IReadOnlyList<string> remaining) {
            remaining = removal.Remaining;
            // A removal that is not refused is always placed at position 0.
            return removal.Refused ? CompositionVerdict.No(removal.Refusal!) : CompositionVerdict.At(0);
        }

        // Nothing is left to remove: the removal is acknowledged at the read revision, the
        // saved layout payload is dropped and the note records that nothing was removed.
        private static string? NothingLeftToRemove(
            EditOperation operation, ContentEditCoordinate coordinate, string? read, string quoted) {
            // Acknowledging needs a revision, so a read without one is refused rather than
            // recorded as empty.
            if (string.IsNullOrWhiteSpace(read))
                throw new ContentWriteUnavailableException("The paired layout for this page issued no revision.");
            // A live receipt at the read revision marks the removal as done, even though nothing
            // was written.
            operation.ContentWriteReceipt = new ContentConditionalWriteReceipt(coordinate, read, false);
            operation.PreviousConditionalLayoutPayload = null;
            operation.CompositionHistory = ConcurrentCompositionEdit.NoteNothingRemoved();
            // The operation is stated as fenced on the read revision, together with the quoted
            // value.
            ContractEditDispatcher.StateFencedWrite(operation, read, quoted);
            return null;
        }

        /// <summary>
        /// Any refusal from the malformed check is reported as a provider-unsupported operation.
        /// </summary>
        private static void RequireWellFormed(CompositionBase writerBase, IReadOnlyCollection<string> named, string? movedId = null) {
            var refusal = ConcurrentCompositionEdit.Malformed(writerBase, named, movedId);
            if (refusal != null)
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, refusal);
        }

        // Only a plain add, a move, or a remove without datasource deletions is replayed
        // from its composition note.
        private static CompositionHistory? PairedRowUnderRule(EditOperation operation) {
            var history = operation.CompositionHistory;
            // Notes that are missing, marked as having written nothing, or without steps cannot be
            // replayed.
            if (history == null || CompositionHistory.WroteNothing(history) || history.Steps == null
                || history.Steps.Count == 0) return null;
            // An add only qualifies without a datasource-creation intent and a remove only with no
            // datasource deletions, and the note's kind must match the operation type.
            var single = operation is AddComponentOperation { HasDatasourceCreationIntent: false } && history.Kind == "add"
                || operation is MoveComponentsOperation && history.Kind == "move"
                || operation is RemoveComponentsOperation removal && removal.DatasourceDeletes?.Count is null or 0
                    && history.Kind == "remove";
            return single ? history : null;
        }

        // Undo first tries to restore the saved layout; otherwise, and for redo, the note is
        // replayed against the current layout.
        private async Task<string?> ReplayPairedRowAsync(EditOperation operation, CompositionHistory note,
            IEditableComponentLayoutProvider provider, IComponentsProvider components, ContentEditCoordinate coordinate,
            LayoutKind kind, string expected, ContentSubject subject, bool undo) {
            ComponentLayoutWriteResult? restored = null;
            string? fencedOn = null;
            var writes = 0;
            // Only undo first tries the exact saved layout at the expected revision; redo always
            // replays.
            if (undo) {
                try {
                    restored = await UnderCapturedSubject(subject, () => provider.RestoreLayoutAsync(coordinate, kind, expected,
                        operation.PreviousConditionalLayoutPayload, default));
                }
                // The page changed since the operation was written: the replay reads and
                // judges again, counting this attempt as one write.
                catch (ContentRevisionConflictException stale) when (stale.Kind == ContentRevisionConflictKind.Changed) { writes = 1; }
            }
            ContentConditionalWriteReceipt? receipt;
            // Replay runs when no restore was tried or when the page had moved on since the
            // operation was written.
            if (restored == null) {
                (restored, fencedOn) = await PairedReplayUnderRuleAsync(
                    operation, note, provider, components, coordinate, kind, subject, undo, writes);
                if (restored == null) {
                    // Nothing was due: the read revision acknowledges the replay, and the
                    // note records that nothing was written and why.
                    operation.ContentWriteReceipt = new ContentConditionalWriteReceipt(coordinate, fencedOn!, false);
                    operation.FencedRevision = fencedOn;
                    note.NothingWritten = undo
                        ? "Nothing to redo: when this change was undone, the page was already as the undo would have left it, so nothing was written."
                        : "Nothing to undo: when this change was redone, everything it removes had already been removed by someone else, so nothing was written.";
                    // Redo that found nothing to do still leaves the operation in its done state.
                    if (!undo) { operation.Undone = false; operation.UndoDate = null; }
                    return null;
                }
            }
            receipt = restored.Receipt;
            operation.ContentWriteReceipt = receipt;
            // The fenced revision is kept only when the write left a live revision.
            operation.FencedRevision = fencedOn != null && receipt is { Deleted: false } fenced && !string.IsNullOrWhiteSpace(fenced.Revision)
                ? fencedOn : null;
            // Redo keeps the layout it overwrote, so a later undo can restore it.
            if (!undo && !string.IsNullOrWhiteSpace(restored.PreviousLayoutPayload))
                operation.PreviousConditionalLayoutPayload = restored.PreviousLayoutPayload;
            // Steps take the fresh content revisions from the write result, so the next replay
            // fences on them.
            foreach (var step in note.Steps)
                if (restored.ContentRevisions.TryGetValue(step.Id, out var revision) && !string.IsNullOrWhiteSpace(revision))
                    step.ContentRevision = revision;
            // After redo, focus moves to the first step's component.
            if (!undo) { operation.Focus = note.Steps[0].Id; operation.Undone = false; operation.UndoDate = null; }
            return null;
        }

        // Judges the note against a fresh read and writes its direction, asking for
        // confirmation before discarding changes and retrying a page change up to three writes.
        private async Task<(ComponentLayoutWriteResult?, string?)> PairedReplayUnderRuleAsync(EditOperation operation,
            CompositionHistory note, IEditableComponentLayoutProvider provider, IComponentsProvider components,
            ContentEditCoordinate coordinate, LayoutKind kind, ContentSubject subject, bool undo, int writes) {
            // Consent is read once and applies to every retry in the loop.
            var consent = CompositionUndoConfirmation.Current;
            while (true) {
                var layer = await UnderCapturedSubject(subject, () => provider.GetEditableComponentLayoutAsync(kind, default));
                if (layer?.Snapshot == null)
                    throw new ContentWriteUnavailableException("The paired layout for this page is unavailable.");
                if (!layer.Snapshot.CanWrite)
                    throw new ContentReadOnlyException(layer.Snapshot.ReadOnlyReason);
                if (!coordinate.Equals(layer.Snapshot.Coordinate))
                    throw new ContentWriteUnavailableException("The paired layout resolved to a different coordinate.");
                var revision = layer.Snapshot.Revision;
                var read = UnderCapturedSubject(subject, () => PairedRead(layer, components));
                // The note is judged against the fresh read in the direction being replayed,
                // taking the current consent into account.
                var verdict = ConcurrentCompositionEdit.JudgeHistory(read, note, undo, consent);
                if (verdict.Refused)
                    throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, verdict.Refusal);
                // Discarding others' changes is never done silently; the confirmation request is
                // thrown back to the caller.
                if (verdict.NeedsConfirmation) throw CompositionUndoConfirmation.Answer(verdict.Discards!, note, undo);
                // Nothing left to do returns no result, only the read revision that fences the
                // acknowledgement.
                if (verdict.Nothing) return (null, revision);
                // The count carries on from the caller, so a stale undo restore that came in as
                // one write leaves two more attempts.
                writes++;
                try {
                    var restored = await WriteDirectionAsync(operation, note, verdict, provider, coordinate, kind,
                        revision, subject, undo, consent);
                    // The note is updated only after the write has succeeded.
                    ConcurrentCompositionEdit.NoteDirectionWritten(note, read, verdict, undo);
                    return (restored, revision);
                } catch (ContentRevisionConflictException conflict) when (conflict.Kind == ContentRevisionConflictKind.ContentChanged) {
                    // A value changed under the write: confirmation is asked for the discards
                    // plus each removed component with a recorded content revision that the
                    // consent does not already cover.
                    var shown = verdict.Discards!.Concat(verdict.Remove!
                        .Where(id => consent == null || !DiscardConsents.CoversContentOf(consent, id))
                        .Where(id => !string.IsNullOrWhiteSpace(note.Steps.FirstOrDefault(step => CompositionRead.SameComponent(step.Id, id))?.ContentRevision))
                        .Select(id => new DiscardedChange(DiscardedChangeKind.ContentChanged, id, null))).ToList();
                    // This is not retried; the caller must confirm the listed discards first.
                    throw CompositionUndoConfirmation.Answer(shown, note, undo);
                } catch (ContentRevisionConflictException conflict) when (conflict.Kind == ContentRevisionConflictKind.Changed) {
                    // Page changes are retried until the shared count reaches three writes, then
                    // refused with the note's direction-specific message.
                    if (writes >= 3)
                        throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed,
                            ConcurrentCompositionEdit.HistoryKeptChangingRefusal(undo));
                }
            }
        }
    }
}
