/*
 * Runs component edits on a page's composition (add, paste, move, remove, duplicate) as a loop:
 * load the current composition, judge the edit against the writer's base, then write fenced on the
 * revision just read. A Changed conflict starts another round, and three writes is the limit. Undo
 * and redo history rows (composition steps, field values, names, parents) are replayed the same
 * way: reload the target, check the row against what is there now, and replay the fenced receipt
 * on the fresh revision. Each outcome is recorded on the EditOperation: its receipt, fenced
 * revision and composition history note, which the replay methods read back later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Layout;

namespace Ixrovik.Operations;

/// <summary>
/// Routes one live <see cref="EditOperation"/> to its fenced content operation.
/// </summary>
public sealed partial class ContractEditDispatcher
{
    /// <summary>The one sentence the arm REFUSES with when a content row is replayed with no revision.</summary>
    internal const string ConditionalRowNoRevisionRefusal =
        "No acknowledged revision is available for this history direction.";

    /// <summary>
    /// The move arm's refusal when the receipt did not capture the item's ORIGINAL parent (a row
    /// written before the receipt carried the map). Replaying without it would place the item with
    /// no parent at all rather than undoing the move, so the arm refuses instead.
    /// </summary>
    internal const string ConditionalMoveNoParentRefusal =
        "The original parent was not captured for this move.";

    /// <summary>
    /// The conditional delete's refusal when no root backup and collision-safe restore service are
    /// available.
    /// </summary>
    internal const string ConditionalDeleteNoBackupRefusal =
        "No acknowledged root backup and collision-safe restore service are available.";

    /// <summary>
    /// The revision in the conditional receipt names a DIFFERENT item than the edit target.
    /// </summary>
    internal const string ConditionalTargetMismatchRefusal =
        "The captured revision belongs to a different edit target.";
    const string TypeNotFoundReason = "Template not found in the exact parent store.";

    /// <summary>
    /// Turns a page reference into a store-qualified coordinate when a result that wrote nothing
    /// still needs a receipt.
    /// </summary>
    readonly IContentStores _stores;
    readonly ContractRouteBindings _bindings;

    readonly IContentChanges _changes;

    readonly ContractReplayChain? _chain;

    internal const string PasteFromAnotherStoreRefusal =
        "The copied components belong to another content store than this page, and a paste copies " +
        "components within one store. Nothing was pasted.";

    /// <summary>The field-did-not-resolve refusal.</summary>
    internal const string FieldNotFoundRefusal = "Field not found on the edit target.";

    /// <summary>The sentence a partial-copy refusal opens with.</summary>
    internal const string PartialCopyPrefix =
        "The store created part of the subtree but did not complete it.";

    internal const string LegacyFieldUnnamedRefusal =
        "This change was recorded by the old editing route without naming the field it wrote, so " +
        "its store cannot put it back.";

    internal const string LegacyRowShapeRefusal =
        "This change was recorded by the old editing route in a shape its store cannot replay.";

    internal const string AddVersionTargetRefusal =
        "The add-version history target has no exact store-qualified identity.";

    internal const string AddVersionOtherLanguageRefusal =
        "This add-version row made its version in another language than its source and holds no " +
        "receipt to replay; it is not replayed as a version of its source's language.";

    internal const string LegacyTargetUnreadRefusal =
        "The item this change was recorded for is not there with a version its store can fence the " +
        "change on, so nothing was written.";

    /// <summary>The sentence a negative-position refusal turns into.</summary>
    internal const string NegativePositionRefusal =
        "A position cannot be negative; nothing was moved.";

    internal const string OwnedContentRemovalIncompleteRefusal =
        "A removal that deletes its components' content names the content of every component it " +
        "removes, and only theirs. Nothing was removed.";

    internal const string StoppedTitleSuffix = " (stopped part-way)";

    const int PlacingPagesLimit = 50;

    internal const string NoBookingNamedRefusal =
        "The request names no booking; nothing was cancelled.";

    internal const string NoRestrictionNamedRefusal =
        "The request names no publishing restriction; nothing was written.";

    readonly IContentExtensions _extensions;

    internal const string SchemaMovedRefusal =
        "The item's schema changed since it was opened. Reload the item; the route is decided again on reload.";

    internal const string NotACloneRefusal =
        "This item is not a clone: no version of it names a source item; nothing was unlinked.";

    internal const string NoLongerReadableRefusal =
        "The item is no longer readable at that coordinate. Reload before editing.";

    /// <summary>
    /// Only component inserts and removals carry a composition base. Every other operation yields
    /// null.
    /// </summary>
    internal static CompositionBase? CompositionBaseOf(EditOperation operation) => operation switch
    {
        ComponentInsertOperation insert => insert.CompositionBase,
        RemoveComponentsOperation remove => remove.CompositionBase,
        _ => null,
    };

    /// <summary>
    /// Validates the named components against the writer's base once, before any read, so a
    /// malformed request is refused without touching the store. The loop reloads the composition
    /// each round and judges again on the fresh read, so a retry never writes on a stale layout.
    /// Content made by an earlier write in this call is carried into later writes. Once content
    /// exists, any later refusal or failure returns the made content's stopped result rather than a
    /// plain refusal.
    /// </summary>
    async Task<ComposedUnderRule> ComposeUnderRuleAsync(ContentBackend backend, ContentOperation member,
        EditOperation operation, ContractRouteBinding binding, CompositionBase writerBase, string datasourceTypeKey,
        IReadOnlyList<CompositionPasteSource>? pasteSources = null)
    {
        // Remove names every listed component and move names only the first. For add and paste the
        // list is null.
        var named = NamedComponents(member, operation);
        var malformed = ConcurrentCompositionEdit.Malformed(writerBase, named,
            member == ContentOperation.CompositionMove ? named![0] : null);
        if (malformed != null)
            return ComposedUnderRule.Refused(malformed);

        var writes = 0;
        MadeContent? made = null;
        while (true)
        {
            // A refusal here covers an unreadable page, a read-only composition, or a layer other
            // than the one bound.
            var (view, refusal) = await CurrentCompositionAsync(backend, binding).ConfigureAwait(false);
            if (refusal != null)
                return made == null ? ComposedUnderRule.Refused(refusal) : made.Stopped(binding.Reference);

            var read = CompositionRead.Of(view);
            IReadOnlyList<string>? removing = null;
            CompositionVerdict verdict;
            if (member == ContentOperation.CompositionRemove)
            {
                // A removal is re-judged against what is still on the page. If everything named is
                // already gone, the call ends without writing.
                var removal = ConcurrentCompositionEdit.JudgeRemove(read, named, writerBase);
                if (removal.Refused)
                    throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, removal.Refusal);
                if (removal.NothingLeft)
                    return ComposedUnderRule.NothingLeft(view.Reference, view.Revision);
                removing = removal.Remaining;
                // The write takes only the components still present, and position 0 stands in
                // because a removal places nothing.
                verdict = CompositionVerdict.At(0);
            }
            else
            {
                verdict = Judge(member, operation, read, writerBase, named);
            }

            if (verdict.Refused)
            {
                if (made != null)
                    return await made.RemoveThenRefuseAsync(backend, view, verdict.Refusal).ConfigureAwait(false);
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, verdict.Refusal);
            }

            // Each removed component carries the content revision the writer saw, so the store can
            // detect a later change to that content.
            var outcome = await Dispatch(backend.Composition, member, operation, view.Reference, view.Revision,
                view.Layer, datasourceTypeKey, verdict.Position,
                removing == null ? null : ContentRevisionsOf(writerBase, removing), removing, pasteSources,
                made?.Content).ConfigureAwait(false);
            writes++;

            // A write that made content sends the loop round again, passing that content to the
            // next Dispatch. If three writes are already spent, the loop stops and returns the
            // stopped result instead.
            var madeNow = MadeContent.Of(member, outcome);
            if (madeNow != null)
            {
                made = madeNow;
                if (writes < 3)
                    continue;
                return made.Stopped(view.Reference);
            }

            // WouldDiscard means a removal would delete someone else's newer change. This case is
            // never retried.
            if (outcome is MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.WouldDiscard })
            {
                if (made != null)
                    return made.Stopped(view.Reference);
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.WouldDiscard,
                    "A component you removed was changed by someone else after you read it, and removing it " +
                    "would delete that change, so nothing was removed. Read the page again to see the change " +
                    "before you remove it.");
            }

            // Any outcome other than a Changed conflict ends the loop. A history note is built
            // only when the write succeeded.
            if (outcome is not MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.Changed })
            {
                if (made != null && outcome is MutationOutcome.Rejected)
                    return made.Stopped(view.Reference);
                return ComposedUnderRule.Written(outcome, view.Reference, view.Revision,
                    outcome is MutationOutcome.Succeeded succeeded
                        ? NoteOf(member, operation, read, writerBase, named, removing, succeeded.Receipt)
                        : null);
            }

            // The count covers all writes in this call. For example, Changed on write 1 rereads
            // and writes 2, Changed again rereads and writes 3, and Changed a third time lands
            // here.
            if (writes >= 3)
            {
                if (made != null)
                    return made.Stopped(view.Reference);
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed,
                    "The page kept changing while your change was being saved, so it was not saved. Try again in a moment.");
            }
        }
    }

    /// <summary>
    /// Does the same as ComposeUnderRuleAsync for a single duplicated component: validate, then
    /// reload, judge and write up to three times. Only the first source id is used. No content is
    /// carried between rounds, and no history note is kept.
    /// </summary>
    async Task<ComposedUnderRule> DuplicateUnderRuleAsync(ContentBackend backend,
        IComponentDuplicationExtension duplication, DuplicateComponentsOperation duplicate,
        ContractRouteBinding binding, CompositionBase writerBase)
    {
        var source = duplicate.SourceComponentIds[0];
        var malformed = ConcurrentCompositionEdit.Malformed(writerBase, new[] { source }, null);
        if (malformed != null)
            return ComposedUnderRule.Refused(malformed);

        var writes = 0;
        do
        {
            var (view, refusal) = await CurrentCompositionAsync(backend, binding).ConfigureAwait(false);
            if (refusal != null)
                return ComposedUnderRule.Refused(refusal);

            // A non-null refusal means the source no longer matches the writer's base on this
            // read, so the write is refused as Changed.
            var duplicateRefusal = ConcurrentCompositionEdit.JudgeDuplicate(CompositionRead.Of(view), source, writerBase);
            if (duplicateRefusal != null)
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, duplicateRefusal);

            var outcome = await duplication.DuplicateAsync(
                new ComponentDuplication(view.Reference, view.Revision, source, view.Layer),
                CancellationToken.None).ConfigureAwait(false);
            writes++;
            // Only a Changed conflict retries. Every other outcome, including WouldDiscard, is
            // returned as written.
            if (outcome is not MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.Changed })
                return ComposedUnderRule.Written(outcome, view.Reference, view.Revision, null);
        } while (writes < 3);

        throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed,
            "The page kept changing while your change was being saved, so it was not saved. Try again in a moment.");
    }

    /// <summary>
    /// Clears FencedRevision first, so a value left over from an earlier call never survives. Both
    /// revisions are set only when fencedOn is non-blank, the receipt exists, is not a deletion and
    /// has a revision, and fencedOn differs from quoted. For example, if quoted is "r1" and
    /// fencedOn is "r2", both become "r2". If both are "r1", FencedRevision stays null and
    /// ExpectedRevision keeps its value.
    /// </summary>
    internal static void StateFencedWrite(EditOperation operation, string fencedOn, string quoted)
    {
        operation.FencedRevision = null;
        var receipt = operation.ContentWriteReceipt;
        if (string.IsNullOrWhiteSpace(fencedOn) || receipt is null || receipt.Deleted
            || string.IsNullOrWhiteSpace(receipt.Revision) || string.Equals(fencedOn, quoted, StringComparison.Ordinal))
            return;
        operation.ExpectedRevision = fencedOn;
        operation.FencedRevision = fencedOn;
    }

    /// <summary>
    /// Records a removal that found nothing left. The receipt is at the page's current revision, is
    /// not marked deleted, and has no other details. The history note says nothing was removed, and
    /// the fenced revision is stated against the quoted one.
    /// </summary>
    ContractDispatchResult CompleteNothingLeft(EditOperation operation, ContentRef page, RevisionToken current, string quoted)
    {
        operation.ContentWriteReceipt = new ContentConditionalWriteReceipt(
            ContractCoordinates.ToCoordinate(_stores, page), current.Value, false, null, null, null, null);
        operation.CompositionHistory = ConcurrentCompositionEdit.NoteNothingRemoved();
        StateFencedWrite(operation, current.Value, quoted);
        return ContractDispatchResult.Ok();
    }

    /// <summary>
    /// Builds the history note that a later undo or redo judges against. A move or add stores the
    /// slot key as resolved on this read, falling back to the raw placeholder key when the read has
    /// no match. A paste gets no note.
    /// </summary>
    static CompositionHistory? NoteOf(ContentOperation member, EditOperation operation, CompositionRead read,
        CompositionBase writerBase, IReadOnlyList<string>? named, IReadOnlyList<string>? removed, MutationReceipt receipt)
    {
        switch (member)
        {
            case ContentOperation.CompositionMove:
                var move = (MoveComponentsOperation)operation;
                return ConcurrentCompositionEdit.NoteMove(read, named![0],
                    read.SlotKey(move.PlaceholderKey) ?? move.PlaceholderKey, writerBase.After);
            case ContentOperation.CompositionRemove:
                return ConcurrentCompositionEdit.NoteRemove(read, removed!.ToList(),
                    id => ConcurrentCompositionEdit.ContentRevisionOf(writerBase, id));
            case ContentOperation.CompositionPaste:
                return null;
            default:
                var add = (AddComponentOperation)operation;
                // An add can only be noted when the store reported where the new component was
                // placed. Without an instance key the note is null.
                var instanceKey = receipt.Placement?.InstanceKey;
                if (string.IsNullOrWhiteSpace(instanceKey))
                    return null;
                return ConcurrentCompositionEdit.NoteAdd(instanceKey,
                    read.SlotKey(add.PlaceholderKey) ?? add.PlaceholderKey, writerBase.After,
                    MadeRevisionOf(receipt, instanceKey), receipt.Placement?.SettingsRevision);
        }
    }

    /// <summary>
    /// The instance key must parse as a Guid. The result is the revision of the first made item
    /// with that id, or null when the key does not parse or no item matches.
    /// </summary>
    internal static string? MadeRevisionOf(MutationReceipt receipt, string instanceKey)
    {
        if (!Guid.TryParse(instanceKey, out var id))
            return null;
        return receipt.Made.FirstOrDefault(made => made.Item.ItemId == id)?.Revision.Value;
    }

    static IReadOnlyList<string>? NamedComponents(ContentOperation member, EditOperation operation) => member switch
    {
        ContentOperation.CompositionRemove => ((RemoveComponentsOperation)operation).ComponentIds?.ToList(),
        ContentOperation.CompositionMove => ((MoveComponentsOperation)operation).ComponentIds?.Take(1).ToList(),
        _ => null,
    };

    /// <summary>
    /// Paste and add share the add judgment and differ only in the phrase their refusal ends with.
    /// Every member other than move and paste is treated as an add.
    /// </summary>
    static CompositionVerdict Judge(ContentOperation member, EditOperation operation, CompositionRead read,
        CompositionBase writerBase, IReadOnlyList<string>? named)
    {
        switch (member)
        {
            case ContentOperation.CompositionMove:
                var move = (MoveComponentsOperation)operation;
                return ConcurrentCompositionEdit.JudgeMove(read, named![0], move.PlaceholderKey, writerBase);
            case ContentOperation.CompositionPaste:
                return ConcurrentCompositionEdit.JudgeAdd(read, ((PasteComponentsOperation)operation).PlaceholderKey,
                    writerBase, "nothing was pasted");
            default:
                var add = (AddComponentOperation)operation;
                return ConcurrentCompositionEdit.JudgeAdd(read, add.PlaceholderKey, writerBase, "nothing was added");
        }
    }

    /// <summary>
    /// Maps each removed component id, case-insensitively, to the content revision recorded in the
    /// writer's base, and skips ids with none. For example, with removed ["a","b"] and only "a"
    /// recorded at "7", the result is {a: 7}. If none is recorded, the result is null rather than
    /// an empty map.
    /// </summary>
    static IReadOnlyDictionary<string, RevisionToken>? ContentRevisionsOf(CompositionBase writerBase,
        IReadOnlyList<string> removed)
    {
        var revisions = new Dictionary<string, RevisionToken>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in removed)
        {
            var revision = ConcurrentCompositionEdit.ContentRevisionOf(writerBase, id);
            if (revision != null)
                revisions[id] = RevisionToken.From(revision);
        }
        return revisions.Count != 0 ? revisions : null;
    }

    static async Task<(CompositionView? View, string? Refusal)> CurrentCompositionAsync(ContentBackend backend,
        ContractRouteBinding binding) =>
        await CurrentCompositionAsync(backend, binding.Reference, binding.Layer).ConfigureAwait(false);

    /// <summary>
    /// Returns either a writable view or a refusal, never both. A missing view refuses with the
    /// store's refusal for the serving person, falling back to a generic sentence. A view with no
    /// revision is read-only. The layer check is ordinal, so a null layer only matches null.
    /// </summary>
    static async Task<(CompositionView? View, string? Refusal)> CurrentCompositionAsync(ContentBackend backend,
        ContentRef page, string? layer)
    {
        var view = await backend.Composition.LoadCompositionAsync(page, CancellationToken.None).ConfigureAwait(false);
        if (view is null)
            return (null, PersonReadRoute.StoreRefusalFor(page.StoreId, PersonReadRoute.ServingPerson())
                ?? "The page is no longer readable at that coordinate, so nothing was changed. Reload it.");
        if (view.Revision is null)
            return (null, (view.ReadOnlyReason ?? "The page's composition cannot be changed.") + " Nothing was changed.");
        if (!string.Equals(view.Layer, layer, StringComparison.Ordinal))
            return (null, "The page's composition is no longer read on the layer you read it from, so nothing was changed. Reload the page.");
        return (view, null);
    }

    /// <summary>
    /// A composition row is replayed under the rule only if the envelope is not a legacy replay and
    /// the note wrote at least one step. The receipt's operation must also be a composition
    /// operation. Otherwise the result is null.
    /// </summary>
    static CompositionHistory? CompositionRowUnderRule(EditOperation operation, MutationReceipt receipt,
        ContractHistoryEnvelope envelope)
    {
        if (envelope.LegacyReplay)
            return null;
        var note = operation.CompositionHistory;
        if (note == null || CompositionHistory.WroteNothing(note) || note.Steps == null || note.Steps.Count == 0)
            return null;
        if (!CompositionOperations.Contains(receipt.Operation))
            return null;
        return note;
    }

    /// <summary>
    /// The count starts at 1 for the fenced write that already failed, so this loop writes at most
    /// twice: after one write the count is 2 and the loop goes on, after a second it is 3 and the
    /// loop throws. The confirmation consent is read once, so every round judges with the same
    /// answer.
    /// </summary>
    async Task<JudgedCompositionReplay> ReplayCompositionRowUnderRuleAsync(ContentBackend backend,
        MutationReceipt fenced, CompositionHistory note, bool undo)
    {
        // The page is the first reference the fenced receipt touched.
        var page = fenced.Touched[0];
        var writes = 1;
        var consent = CompositionUndoConfirmation.Current;
        do
        {
            var view = await backend.Composition.LoadCompositionAsync(page, CancellationToken.None).ConfigureAwait(false);
            if (view is null)
                return JudgedCompositionReplay.Refused(
                    PersonReadRoute.StoreRefusalFor(page.StoreId, PersonReadRoute.ServingPerson())
                    ?? "The page is no longer readable at that coordinate, so nothing was changed. Reload it.");
            if (view.Revision is null)
                return JudgedCompositionReplay.Refused(
                    (view.ReadOnlyReason ?? "The page's composition cannot be changed.") + " Nothing was changed.");

            var read = CompositionRead.Of(view);
            var verdict = ConcurrentCompositionEdit.JudgeHistory(read, note, undo, consent);
            if (verdict.Refused)
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, verdict.Refusal);
            // Throws an answer listing the changes the direction would discard, so the caller can
            // ask for consent before anything is written.
            if (verdict.NeedsConfirmation)
                throw CompositionUndoConfirmation.Answer(verdict.Discards, note, undo);
            if (verdict.Nothing)
                return JudgedCompositionReplay.NothingToDo(page, view.Revision);

            var (outcome, changed) = await CompositionDirectionWrite.WriteAsync(backend.Composition, page, view,
                fenced, note, verdict, consent).ConfigureAwait(false);
            writes++;

            // The store's discard report adds one ContentChanged entry per id it lists on top of
            // the judged discards, and the combined list goes back for confirmation.
            if (outcome is MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.WouldDiscard })
                throw CompositionUndoConfirmation.Answer(
                    verdict.Discards
                        .Concat(changed.Select(id => new DiscardedChange(DiscardedChangeKind.ContentChanged, id, null)))
                        .ToList(),
                    note, undo);

            if (outcome is not MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.Changed })
            {
                // The content revisions are updated before the note records the direction, so the
                // next replay fences on the revisions this write made.
                if (outcome is MutationOutcome.Succeeded succeeded)
                {
                    KeepContentRevisions(note, succeeded.Receipt);
                    ConcurrentCompositionEdit.NoteDirectionWritten(note, read, verdict, undo);
                }
                return JudgedCompositionReplay.Replayed(outcome, view.Revision);
            }
        } while (writes < 3);

        throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed,
            ConcurrentCompositionEdit.HistoryKeptChangingRefusal(undo));
    }

    /// <summary>
    /// For each step whose id parses as a Guid and matches a made item, stores that item's new
    /// revision. Other steps keep theirs, and null Steps is treated as empty.
    /// </summary>
    internal static void KeepContentRevisions(CompositionHistory note, MutationReceipt receipt)
    {
        foreach (var step in note.Steps ?? new List<CompositionHistoryStep>())
        {
            var revision = MadeRevisionOf(receipt, step.Id);
            if (revision != null)
                step.ContentRevision = revision;
        }
    }

    /// <summary>
    /// Records a replay that found nothing to do. The receipt is at the page's current revision,
    /// and the fenced revision is set directly to that value without comparing it to a quoted one.
    /// The note's NothingWritten sentence is chosen by direction.
    /// </summary>
    ContractDispatchResult CompleteNothingToReplay(EditOperation operation, ContentRef page, RevisionToken current, bool undo)
    {
        operation.ContentWriteReceipt = new ContentConditionalWriteReceipt(
            ContractCoordinates.ToCoordinate(_stores, page), current.Value, false, null, null, null, null);
        operation.FencedRevision = current.Value;
        operation.CompositionHistory.NothingWritten = undo
            ? "Nothing to redo: when this change was undone, the page was already as the undo would have left it, so nothing was written."
            : "Nothing to undo: when this change was redone, everything it removes had already been removed by someone else, so nothing was written.";
        return ContractDispatchResult.Ok();
    }

    /// <summary>
    /// Builds a typed row only for receipts that are not legacy and touch exactly one item. Field,
    /// rename and move edits qualify, and each needs enough recorded data to state both sides.
    /// Every other case returns null, and the caller then gets no judged row.
    /// </summary>
    static HistoryRow? HistoryRowUnderRule(EditOperation operation, MutationReceipt receipt,
        ContractHistoryEnvelope envelope, bool undo)
    {
        if (envelope.LegacyReplay)
            return null;
        if (receipt.Touched.Count != 1)
            return null;

        switch (operation)
        {
            case EditFieldOperation field:
                if (string.IsNullOrWhiteSpace(field.FieldName) && field.FieldId == Guid.Empty)
                    return null;
                if (receipt.Operation != ContentOperation.Save && receipt.Operation != ContentOperation.Save)
                    return null;
                // The value pair swaps with direction. On undo the edit's new value comes first
                // and its old value second, and on redo the order is reversed. The stored field
                // hash is passed through.
                return new FieldRow(field, undo ? field.Value : field.OldValue, undo ? field.OldValue : field.Value,
                    undo, field.ContentWriteReceipt?.FieldValueHash);

            // The operation check sits in the when clause, so a rename whose receipt is not Rename
            // falls to the default and returns null.
            case RenameItemOperation rename when receipt.Operation == ContentOperation.Rename:
                if (string.IsNullOrEmpty(rename.NewName) || string.IsNullOrEmpty(rename.OldName))
                    return null;
                return new NameRow(undo ? rename.NewName : rename.OldName, undo ? rename.OldName : rename.NewName, undo);

            case MoveItemsOperation move when receipt.Operation == ContentOperation.Move:
                if (move.ItemIds == null || move.ItemIds.Count != 1)
                    return null;
                // The target parent's coordinate item id takes priority over TargetParentId. An
                // empty result on both means no row.
                var target = move.TargetParentCoordinate?.Item.ItemId ?? move.TargetParentId;
                if (target == Guid.Empty)
                    return null;
                // The original parent is looked up for the single moved item in the captured map.
                // It is null when the map is absent or lacks the item.
                Guid? original = move.OriginalParentIds != null
                    && move.OriginalParentIds.TryGetValue(move.ItemIds[0], out var parent)
                    ? parent
                    : null;
                // Redo must know the original parent. Undo can still build a row when the original
                // parent is null.
                if (!undo && !original.HasValue)
                    return null;
                return new ParentRow(undo ? target : original!.Value, undo ? original : target, undo);

            default:
                return null;
        }
    }

    /// <summary>
    /// Starts from the conflict that already moved the target. The count is 1 for that failed
    /// attempt, so at most two more replays run before KeptChanging is thrown. The row is resolved
    /// against the first view only. A row that cannot resolve returns NotJudged rather than a
    /// refusal.
    /// </summary>
    async Task<JudgedReplay> ReplayHistoryRowUnderRuleAsync(ContentBackend backend, MutationReceipt fenced,
        MutationOutcome.Conflict moved, HistoryRow row)
    {
        var reference = fenced.Touched[0];
        var replays = 1;
        var conflict = moved;
        var resolved = false;
        while (true)
        {
            // When the conflict reports the revision it found, that exact revision is loaded for a
            // save. Otherwise the current view is read.
            var (view, refusal) = conflict.CurrentRevision is not null
                ? await ViewForSaveAsync(backend, reference, conflict.CurrentRevision).ConfigureAwait(false)
                : await CurrentViewAsync(backend, reference).ConfigureAwait(false);
            if (refusal != null)
                return JudgedReplay.Refused(refusal);
            if (view.Revision is null)
                return JudgedReplay.Refused(view.ReadOnlyReason ?? NoViewRefusal(reference.StoreId, "undone"));

            if (!resolved)
            {
                if (!row.Resolve(view))
                    return JudgedReplay.NotJudged;
                resolved = true;
            }

            // The label from the backend is preferred to the view's item name in refusal
            // sentences.
            var itemName = LabelOf(backend, view) ?? view.ItemName;
            var rowRefusal = row.RefusalOn(view, itemName);
            if (rowRefusal != null)
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, rowRefusal);

            // Replays the fenced receipt on the revision just read.
            var outcome = await backend.Undo.ReplayAsync(FencedOn(fenced, view.Revision), CancellationToken.None)
                .ConfigureAwait(false);
            replays++;
            // Any outcome other than a Changed conflict is final. A Changed conflict carries its
            // own current revision into the next round's read.
            if (outcome is not MutationOutcome.Conflict { Kind: ContentRevisionConflictKind.Changed } again)
                return JudgedReplay.Replayed(outcome, view.Revision);
            if (replays >= 3)
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, row.KeptChanging(itemName));
            conflict = again;
        }
    }

    /// <summary>
    /// Adds a hash of the stored field value to a receipt that lacks one, so later replay can
    /// compare against what was actually stored. Nothing is done for a missing, deleted or
    /// revisionless receipt, or one already stamped. Refused or conflicting loads leave the receipt
    /// as it is.
    /// </summary>
    static async Task StampStoredFingerprintAsync(ContentBackend backend, EditFieldOperation field, ContentRef writtenAt)
    {
        var receipt = field.ContentWriteReceipt;
        if (receipt is null || receipt.Deleted || string.IsNullOrWhiteSpace(receipt.Revision) || receipt.FieldValueHash != null)
            return;

        EditingView? view;
        try
        {
            view = await backend.Editable.LoadForEditingAsync(writtenAt,
                EditingViewOptions.ForSave(RevisionToken.From(receipt.Revision)), CancellationToken.None).ConfigureAwait(false);
        }
        catch (ContentOperationRefusedException)
        {
            return;
        }
        catch (ContentRevisionConflictException)
        {
            return;
        }

        // The view must be at exactly the receipt's revision. A later revision could hold someone
        // else's value.
        if (view?.Revision is null || !string.Equals(view.Revision.Value, receipt.Revision, StringComparison.Ordinal))
            return;
        var fieldName = FieldNameOf(field, view);
        var value = fieldName == null ? null : view.Field(fieldName);
        if (value is null)
            return;
        // The receipt is replaced by a copy with every field kept and the hash of the canonical
        // value added.
        field.ContentWriteReceipt = new ContentConditionalWriteReceipt(receipt.Coordinate, receipt.Revision,
            receipt.Deleted, receipt.RevisionUnavailableReason, receipt.Warning, receipt.OwnerMove,
            FieldValueHash.Of(value.CanonicalValue));
    }
}
