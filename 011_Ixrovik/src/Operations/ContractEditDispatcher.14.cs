using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>
/// The content editor's write path, dispatched by its contract member.
/// </summary>
public sealed partial class ContractEditDispatcher
{
    /// <summary>
    /// Maps the contract's restriction field names to their restriction kinds.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PublishingRestrictionKinds> RestrictionNames =
        new Dictionary<string, PublishingRestrictionKinds>(StringComparer.Ordinal)
        {
            ["neverPublish"] = PublishingRestrictionKinds.NeverPublish,
            ["publish"] = PublishingRestrictionKinds.PublishAt,
            ["unpublish"] = PublishingRestrictionKinds.UnpublishAt,
            ["hideVersion"] = PublishingRestrictionKinds.HideVersion,
            ["validFrom"] = PublishingRestrictionKinds.ValidFrom,
            ["validTo"] = PublishingRestrictionKinds.ValidTo,
        };

    private static void Add(ContentRef item, ref ContractEditDispatcher.AliasArgs a)
    {
        // Skipped: null items, the target itself, items in another store (compared ordinally) and
        // items already listed by id, so the list holds no duplicates.
        if (item == null
            || item.ItemId == a.target.ItemId
            || !string.Equals(item.StoreId, a.target.StoreId, StringComparison.Ordinal)
            || a.pages.Any(page => page.ItemId == item.ItemId))
        {
            return;
        }

        // The added reference keeps the item's store and id but takes the target's locale and
        // always selects the current version.
        a.pages.Add(new ContentRef(item.StoreId, item.ItemId, a.target.Locale, VersionSelector.Current));
    }

    private static bool Holds(PublishingRestrictionKinds kind, ref ContractEditDispatcher.RestrictionBase a)
    {
        // Kinds are treated as flags: true when any bit of the given kind is set in the held
        // kinds, so a combined kind matches if any of its parts is held.
        return (a.kinds & kind) != 0;
    }

    /// <summary>
    /// One made revision and the settled contract outcome that carries its receipt.
    /// </summary>
    private sealed class MadeContent
    {
        private MadeContent(MadeItemRevision content, MutationReceipt receipt, MutationOutcome.Partial partial)
        {
            Content = content;
            Receipt = receipt;
            Partial = partial;
        }

        /// <summary>
        /// The single revision a version add or save made before its partial outcome was stopped by a
        /// revision mismatch; null for any other member or outcome.
        /// </summary>
        public static MadeContent Of(ContentOperation member, MutationOutcome outcome)
        {
            // Only version adds and saves can leave a single made revision worth undoing; every
            // other member answers null at once.
            if (member != ContentOperation.AddVersion && member != ContentOperation.Save)
            {
                return null;
            }

            var partial = outcome as MutationOutcome.Partial;
            // Only a partial stopped by a revision mismatch qualifies; other conflict kinds or a
            // partial with no stop answer null.
            if (partial == null || partial.StoppedBy == null
                || partial.StoppedBy.Kind != ContentRevisionConflictKind.RevisionMismatch)
            {
                return null;
            }

            // Only a step that made exactly one revision counts, and exactly one such step must exist.
            List<MutationReceipt> made = partial.Completed
                .Where(step => step.Receipt != null && step.Receipt.Made.Count == 1)
                .Select(step => step.Receipt)
                .ToList();
            // Zero or several single-revision steps make the made revision ambiguous; both cases
            // answer null rather than picking one.
            if (made.Count != 1)
            {
                return null;
            }

            // The single qualifying receipt is also the one later handed to the restore, so the
            // revision and the receipt always come from the same completed step.
            return new MadeContent(made[0].Made[0], made[0], partial);
        }

        public MadeItemRevision Content { get; }

        public MutationReceipt Receipt { get; }

        public MutationOutcome.Partial Partial { get; }

        /// <summary>
        /// The stopped answer for this move: its partial, written at the page, with no fence and no note.
        /// </summary>
        public ComposedUnderRule Stopped(ContentRef page)
        {
            // Stopped always reuses the captured partial as the outcome, with no fence and no
            // composition note.
            return ComposedUnderRule.Written(Partial, page, null, null);
        }

        /// <summary>
        /// Restores the captured composition through the receipt.  A restore that succeeds is refused with a
        /// revision conflict carrying the refusal; any other answer is reported as stopped.
        /// </summary>
        public async Task<ComposedUnderRule> RemoveThenRefuseAsync(
            ContentBackend backend,
            CompositionView view,
            string refusal)
        {
            // The restore passes the receipt of the made step so only that step's revision is
            // undone; the last argument is always null here.
            MutationOutcome outcome;
            try
            {
                outcome = await backend.Composition.RestoreCompositionAsync(
                    new CompositionRestore(view.Reference, view.Revision, Receipt, view.Layer, null)).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // The captured composition does not fit: the move is reported as stopped.
                return Stopped(view.Reference);
            }

            // A succeeded restore means the made revision was removed again, so the move still
            // ends as a refusal, raised as a revision mismatch carrying the given text.
            if (outcome is MutationOutcome.Succeeded)
            {
                throw new ContentRevisionConflictException(
                    null,
                    ContentRevisionConflictKind.RevisionMismatch,
                    refusal);
            }

            // Partial, refused or any other non-success outcome leaves the made revision in place,
            // so the original partial is reported as stopped at the view's reference.
            return Stopped(view.Reference);
        }
    }

    /// <summary>
    /// An answer about the version an edit targeted: a written outcome, a removal that found nothing
    /// left, or a refusal.
    /// </summary>
    private sealed class ComposedUnderRule
    {
        private ComposedUnderRule(
            MutationOutcome outcome,
            ContentRef writtenAt,
            string refusal,
            RevisionToken fencedOn = null,
            CompositionHistory note = null,
            bool nothingLeft = false)
        {
            Outcome = outcome;
            WrittenAt = writtenAt;
            Refusal = refusal;
            FencedOn = fencedOn;
            Note = note;
            IsNothingLeft = nothingLeft;
        }

        /// <summary>
        /// The revision a following operation fences on; null where none was read.
        /// </summary>
        public RevisionToken FencedOn { get; }

        /// <summary>
        /// The outcome of the write, when one happened.
        /// </summary>
        public MutationOutcome Outcome { get; }

        /// <summary>
        /// The coordinate the move wrote at or witnessed; null for a refusal.
        /// </summary>
        public ContentRef WrittenAt { get; }

        /// <summary>
        /// Why the move was refused; null otherwise.
        /// </summary>
        public string Refusal { get; }

        /// <summary>
        /// The settled composition history; null where none was settled.
        /// </summary>
        public CompositionHistory Note { get; }

        /// <summary>
        /// A removal found nothing to remove but still witnessed the version's head revision.
        /// </summary>
        public bool IsNothingLeft { get; }

        public static ComposedUnderRule Written(
            MutationOutcome outcome,
            ContentRef writtenAt,
            RevisionToken fencedOn,
            CompositionHistory note)
        {
            return new ComposedUnderRule(outcome, writtenAt, null, fencedOn, note);
        }

        public static ComposedUnderRule NothingLeft(ContentRef page, RevisionToken current)
        {
            // A nothing-left answer has no outcome but still fences on the witnessed current
            // revision.
            return new ComposedUnderRule(null, page, null, current, null, true);
        }

        public static ComposedUnderRule Refused(string refusal)
        {
            // A refusal carries no outcome, coordinate or fence, so a caller must check Refusal
            // before using WrittenAt.
            return new ComposedUnderRule(null, null, refusal);
        }
    }

    /// <summary>
    /// What a composition replay found: a settled outcome, a refusal, or nothing to do.
    /// </summary>
    private sealed class JudgedCompositionReplay
    {
        private JudgedCompositionReplay(
            MutationOutcome outcome,
            RevisionToken fencedOn,
            string refusal,
            ContentRef page = null)
        {
            Outcome = outcome;
            FencedOn = fencedOn;
            Refusal = refusal;
            Page = page;
        }

        /// <summary>
        /// The settled step's outcome.
        /// </summary>
        public MutationOutcome Outcome { get; }

        /// <summary>
        /// The revision the replay ran against, what a following read fences on.
        /// </summary>
        public RevisionToken FencedOn { get; }

        /// <summary>
        /// The refusal the replay answers with.
        /// </summary>
        public string Refusal { get; }

        /// <summary>
        /// The page witnessed when there was nothing to do.
        /// </summary>
        public ContentRef Page { get; }

        /// <summary>
        /// True when there is neither an outcome nor a refusal.
        /// </summary>
        public bool IsNothingToDo => Outcome == null && Refusal == null;

        public static JudgedCompositionReplay Replayed(MutationOutcome outcome, RevisionToken fencedOn)
        {
            return new JudgedCompositionReplay(outcome, fencedOn, null);
        }

        public static JudgedCompositionReplay NothingToDo(ContentRef page, RevisionToken current)
        {
            // Nothing-to-do holds no outcome or refusal, which is exactly what IsNothingToDo
            // tests; the current revision still becomes the fence.
            return new JudgedCompositionReplay(null, current, null, page);
        }

        public static JudgedCompositionReplay Refused(string refusal)
        {
            // A refused replay also leaves the fence null, so no following read fences on it.
            return new JudgedCompositionReplay(null, null, refusal);
        }
    }

    private abstract class HistoryRow
    {
        protected HistoryRow(bool undo)
        {
            Undo = undo;
        }

        public abstract bool Resolve(EditingView view);

        public abstract string RefusalOn(EditingView view, string itemName);

        public abstract string KeptChanging(string itemName);

        public bool Undo { get; }
    }

    /// <summary>
    /// A text-field step a history walk can replay: the field resolved from the current read, the left
    /// value in its text and hash forms, and the value the step writes.
    /// </summary>
    private sealed class FieldRow : HistoryRow
    {
        private readonly EditFieldOperation _field;
        private readonly string _left;
        private readonly string _writes;
        private readonly string _leftHash;
        private string _name;
        public FieldRow(EditFieldOperation field, string left, string writes, bool undo, string leftHash)
            : base(undo)
        {
            _field = field;
            _left = left;
            _writes = writes;
            _leftHash = leftHash;
        }

        public override bool Resolve(EditingView view)
        {
            // Resolve caches the resolved field name for the later refusal and kept-changing
            // texts, so it must run before either of them on this row.
            return (_name = FieldNameOf(_field, view)) != null;
        }

        public override string RefusalOn(EditingView view, string itemName)
        {
            // Anything but ChangedByOthers leaves the step free to proceed.
            FieldValue current = view.Field(_name);
            // A missing field counts as changed by others and refuses. The stored hash is
            // preferred; the left text is hashed only when no hash was kept.
            if (current != null
                && ConcurrentFieldEdit.Judge(current, _leftHash ?? FieldValueHash.Of(_left), _writes)
                    != ConcurrentFieldVerdict.ChangedByOthers)
            {
                return null;
            }

            return ConcurrentItemEdit.HistoryFieldChangedRefusal(_name, itemName, Undo);
        }

        public override string KeptChanging(string itemName)
        {
            return ConcurrentItemEdit.HistoryKeptChangingRefusal(_name, itemName, Undo);
        }
    }

    /// <summary>
    /// A name step, left and writes by display name.
    /// </summary>
    private sealed class NameRow : HistoryRow
    {
        private readonly string _left;
        private readonly string _writes;
        public NameRow(string left, string writes, bool undo)
            : base(undo)
        {
            _left = left;
            _writes = writes;
        }

        public override bool Resolve(EditingView view)
        {
            return view.ItemName != null;
        }

        public override string RefusalOn(EditingView view, string itemName)
        {
            // A null current name always refuses, and the refusal text then carries that null as
            // the current name.
            if (view.ItemName != null
                && ConcurrentItemEdit.NameHolds(view.ItemName, _left, _writes))
            {
                return null;
            }

            return ConcurrentItemEdit.HistoryRenamedRefusal(_left, view.ItemName, Undo);
        }

        public override string KeptChanging(string itemName)
        {
            return ConcurrentItemEdit.HistoryItemKeptChangingRefusal(itemName, "rename", Undo);
        }
    }

    /// <summary>
    /// A parent step, left and writes by parent id.
    /// </summary>
    private sealed class ParentRow : HistoryRow
    {
        private readonly Guid _left;
        private readonly Guid? _writes;
        public ParentRow(Guid left, Guid? writes, bool undo)
            : base(undo)
        {
            _left = left;
            _writes = writes;
        }

        public override bool Resolve(EditingView view)
        {
            // A parent step resolves on the item's name, not its parent, since a root item may
            // have no parent id.
            return view.ItemName != null;
        }

        public override string RefusalOn(EditingView view, string itemName)
        {
            // A parent step with no written parent compares against the left parent on both sides,
            // so it holds only while the parent is still the left one.
            return ConcurrentItemEdit.ParentHolds(view.ItemParentId, _left, _writes ?? _left)
                ? null
                : ConcurrentItemEdit.HistoryMovedRefusal(itemName, Undo);
        }

        public override string KeptChanging(string itemName)
        {
            return ConcurrentItemEdit.HistoryItemKeptChangingRefusal(itemName, "move", Undo);
        }
    }

    /// <summary>
    /// One replay's standing on the freshly resolved state: a settled outcome, a refusal, or nothing
    /// judged.
    /// </summary>
    private sealed class JudgedReplay
    {
        private JudgedReplay(MutationOutcome outcome, RevisionToken fencedOn, string refusal)
        {
            Outcome = outcome;
            FencedOn = fencedOn;
            Refusal = refusal;
        }

        /// <summary>
        /// The settled outcome.
        /// </summary>
        public MutationOutcome Outcome { get; }

        /// <summary>
        /// The revision the replay's read resolved.
        /// </summary>
        public RevisionToken FencedOn { get; }

        /// <summary>
        /// The refusal this replay answers with.
        /// </summary>
        public string Refusal { get; }

        /// <summary>
        /// False when the replay has nothing to judge and proceeds exactly as it always did.
        /// </summary>
        public bool Judged => Outcome != null || Refusal != null;

        public static JudgedReplay Replayed(MutationOutcome outcome, RevisionToken fencedOn)
        {
            return new JudgedReplay(outcome, fencedOn, null);
        }

        public static JudgedReplay Refused(string refusal)
        {
            // A refusal has no outcome and no fence; Judged is still true through the refusal
            // alone.
            return new JudgedReplay(null, null, refusal);
        }

        /// <summary>
        /// The common case: proceed as though nothing had been judged.
        /// </summary>
        public static JudgedReplay NotJudged { get; } = new JudgedReplay(null, null, null);
    }

    private sealed class FieldSaveUnderRule
    {
        private FieldSaveUnderRule(
            MutationOutcome outcome,
            EditingView view,
            ContentRef writtenAt,
            string refusal,
            RevisionToken fencedOn = null,
            string storedValueHash = null)
        {
            Outcome = outcome;
            View = view;
            WrittenAt = writtenAt;
            Refusal = refusal;
            FencedOn = fencedOn;
            StoredValueHash = storedValueHash;
        }

        public MutationOutcome Outcome { get; }

        public EditingView View { get; }

        /// <summary>
        /// The coordinate the field landed on.  Null when there was no write.
        /// </summary>
        public ContentRef WrittenAt { get; }

        public string Refusal { get; }

        public RevisionToken FencedOn { get; }

        /// <summary>
        /// The hash of the stored value, recorded in place of the text.  Null when none was given.
        /// </summary>
        public string StoredValueHash { get; }

        /// <summary>
        /// A body that settled, with its view, coordinate and optional fence and stored value hash.
        /// </summary>
        public static FieldSaveUnderRule Written(
            MutationOutcome outcome,
            EditingView view,
            ContentRef writtenAt,
            RevisionToken fencedOn = null,
            string storedValueHash = null)
        {
            return new FieldSaveUnderRule(outcome, view, writtenAt, null, fencedOn, storedValueHash);
        }

        /// <summary>
        /// A move refused rather than written.
        /// </summary>
        public static FieldSaveUnderRule Refused(string refusal)
        {
            // A refused field save carries no view, coordinate, fence or stored hash.
            return new FieldSaveUnderRule(null, null, null, refusal);
        }
    }

    private sealed class StructuralBase
    {
        private StructuralBase(string name, string newName, Guid? parent, Guid? newParent)
        {
            Name = name;
            NewName = newName;
            Parent = parent;
            NewParent = newParent;
        }

        public string Name { get; }

        public string NewName { get; }

        public Guid? Parent { get; }

        public Guid? NewParent { get; }

        /// <summary>
        /// A name base leaves both parent values null; a parent base leaves both names null, so
        /// only one pair is ever set.
        /// </summary>
        public static StructuralBase OfName(string name, string newName) =>
            new(name, newName, null, null);

        public static StructuralBase OfParent(Guid parent, Guid newParent) =>
            new(null, null, parent, newParent);
    }
}
