using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// The page's composed view over a composed store, beside
    /// <see cref="ContentComponentsProvider"/> over a fragment store.
    ///
    /// A composed store keeps one composition per page per language. The things a user can
    /// rearrange there are changed through the composition's own fenced operations. This provider
    /// is those operations, handed to the editor.
    ///
    /// Every operation carries the <see cref="RevisionToken"/> the provider's current view was read
    /// at. Each answer replaces the view and the expectation in turn. A store that cannot confirm a
    /// result ends the job, so the next operation is refused; a later load of the page reads the
    /// stored composition again and starts a new fence.
    /// </summary>
    internal sealed class CompositionComponentsProvider : IComposedComponentWrites, IComponentsProvider, IPageComponentCollectionProvider, IEditableComponentLayoutProvider
    {
        // The page's most recent revision, as this provider's operations left it. Null once no
        // answer established one, or after the job has ended.
        private RevisionToken _expected;
        private ContentRef _exactPage;
        private string _layer;
        private string _ended;
        // The refusals a history step says instead of the operation's own: the note does not say
        // where this step's components are, or what another editor did since is not the store's own
        // operation over a page the note still mirrors.
        internal const string UnnotedStepRefusal =
            "This step of the conversion did not keep where its components were, so it cannot be undone " +
            "on a page that changed since. Nothing more was changed.";
        internal const string SomebodyElseRefusal =
            "Somebody else changed the page since the conversion, so it was not undone from here. " +
            "Nothing more was changed. Reload the page to see the change.";

        private readonly ComposedStore _store;
        private readonly ContentRef _page;
        private readonly ContentStub _stub;
        private readonly int _version;
        private Lazy<Composed> _composed;

        /// <param name="page">the page's exact reference: its id, store and locale</param>
        /// <param name="stub">the page as <see cref="PageItem"/> reports it</param>
        /// <param name="version">the page's persisted version</param>
        internal CompositionComponentsProvider(ComposedStore store, ContentRef page, ContentStub stub, int version)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _page = page ?? throw new ArgumentNullException(nameof(page));
            _stub = stub ?? throw new ArgumentNullException(nameof(stub));
            _version = version;
            _composed = NewView();
        }

        /// <summary>
        /// The page's revision the next operation will be fenced with; null once no load has been
        /// taken on this provider or the job's owner has ended.
        /// </summary>
        public RevisionToken Fence => _ended == null ? _expected : null;

        /// <summary>Why a job can no longer move the page; null while it can.</summary>
        public string EndedReason => _ended;

        /// <summary>
        /// The page's exact coordinate as the composition states it.
        /// Null until a load has stated one.
        /// </summary>
        public ContentRef Page => _exactPage;

        /// <summary>
        /// Follows a job typed by the store's own action: its operations will be fenced with
        /// <paramref name="revision"/>, which is what the store last reported. Used by conversion
        /// owners: the action's route writes the page's composition and the owner's operations that
        /// follow are fenced with the revision it wrote; without following, the next operation's
        /// fence would be the revision read before the route ran and its write would race the
        /// route's, which the store refuses.
        /// </summary>
        public void Resume(RevisionToken revision)
        {
            // Following a revision also lifts an ended job, so a conversion owner can carry on
            // from the revision the store reported after its own route. Nothing is checked against
            // the current expectation.
            _expected = revision ?? throw new ArgumentNullException(nameof(revision));
            // Without this, Fence would stay null and Fenced would keep refusing, even though a
            // known revision was just supplied.
            _ended = null;
        }

        /// <summary>
        /// Loads the composition, for a conversion owner's revision check. Null when the store
        /// states no composition for this page.
        /// </summary>
        public RevisionToken Current()
        {
            // This is a fresh read that is not tied to the fence. _expected is left as it was, so
            // the next fenced operation is still checked against what this provider's own
            // operations left, not against what was just read.
            var view = LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
            if (view == null)
            {
                return null;
            }

            // The stated reference and layer replace the ones taken at construction. Every later
            // write addresses the page as the composition states it.
            _exactPage = view.Reference;
            _layer = view.Layer;
            // The view is built from the read just taken, so a following lookup does not load the
            // page a second time.
            _composed = new Lazy<Composed>(() => Composed.Of(view));
            return view.Revision;
        }

        public ComposedComponentWrite Add(string slotKey, int position, Guid componentTypeId, string name)
        {
            // An empty type id cannot name a component definition, so it is refused before any
            // read or write.
            if (componentTypeId == Guid.Empty)
            {
                throw new ArgumentException("A component type is named.", nameof(componentTypeId));
            }

            // The fence comes first. On a page not read yet, it loads the view that ReadNow and
            // CountIn then use, so the note and the index describe the same read that the write is
            // fenced with.
            var at = Fenced();
            var before = ReadNow();
            // A negative position means the end of the slot, sent as an explicit index. For
            // example, with three components in the slot, -1 becomes 3. A slot missing from the
            // view counts as 0.
            var reach = position >= 0 ? position : CountIn(slotKey);
            var receipt = Write(() => _store.Composition.AddComponentAsync(new CompositionAdd(
                _exactPage,
                at,
                slotKey,
                componentTypeId.ToString("D"),
                reach,
                _layer,
                string.IsNullOrWhiteSpace(name) ? null : name)));
            // The fence is the revision the write was checked against, not the one it produced.
            // The receipt's new revision is already in _expected by now.
            return new ComposedComponentWrite(
                receipt.Placement,
                Envelope(receipt),
                at,
                NoteAdd(before, slotKey, reach, receipt));
        }

        /// <summary>
        /// Moves the component within the page's composition. A placement query treats an index below
        /// zero as the end of a list, so that is the meaning here without sending one.
        /// </summary>
        public ComposedComponentWrite Move(string instanceKey, string slotKey, int position)
        {
            var at = Fenced();
            var before = ReadNow();
            // The same end-of-slot rule as Add: a negative index becomes the slot's current count.
            var reach = position >= 0 ? position : CountIn(slotKey);
            var receipt = Write(() => _store.Composition.MoveComponentAsync(
                new CompositionMove(_exactPage, at, instanceKey, slotKey, reach, _layer)));
            return new ComposedComponentWrite(
                receipt.Placement,
                Envelope(receipt),
                at,
                NoteMove(before, instanceKey, slotKey, reach));
        }

        public ComposedComponentWrite Remove(string instanceKey)
        {
            var at = Fenced();
            var before = ReadNow();
            var receipt = Write(() => _store.Composition.RemoveComponentsAsync(
                new CompositionRemove(_exactPage, at, new[] { instanceKey }, false, _layer)));
            return new ComposedComponentWrite(
                null,
                Envelope(receipt),
                at,
                before?.SlotOf(instanceKey) == null
                    ? null
                    : ConcurrentCompositionEdit.NoteRemove(before, new[] { instanceKey }, null));
        }

        /// <summary>
        /// Runs a history step under the conversion's own rule: own steps of the conversion may be
        /// undone on top of each other until another editor's own operation reaches the page, and a
        /// step whose note discarded nothing is never taken back. History owns the gate; the raw
        /// operation's own refusals (mid-move, a different page) still refuse.
        ///
        /// The standing fence does not hold a conversion back: the conversion's own changes moved
        /// the page's revision within the gate's window. A step is taken back at whatever revision
        /// the editor last saw, but only when the page changed since the conversion and the change
        /// is still the store's own operation over a page the step's note still mirrors.
        /// </summary>
        public MutationReceipt RestoreUnderRule(ContractHistoryEnvelope receipt, CompositionHistory note,
            Func<RevisionToken, RevisionToken, bool> ownSteps)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            if (ownSteps == null)
            {
                throw new ArgumentNullException(nameof(ownSteps));
            }

            // An ended job refuses before any read, so a restore never runs on a revision the
            // provider no longer knows.
            if (_ended != null)
            {
                throw new ContentWriteUnavailableException(_ended + " Nothing more was changed.");
            }

            // A step with no recorded placements cannot be judged against a changed page. It is
            // refused as a stale revision rather than written blind.
            if (note?.Steps == null || note.Steps.Count == 0)
            {
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, UnnotedStepRefusal);
            }

            // The coordinate is decoded once, before the loop, so each retry writes the same
            // recorded step.
            var written = receipt.ToReceipt() ?? throw new InvalidOperationException(
                "The recorded composition step names a coordinate that can no longer be read.");
            // Without an expectation there is nothing to compare the page with, so the step gets
            // the same refusal as an unnoted one.
            var expected = _expected ?? throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, UnnotedStepRefusal);

            // A conflict found and a refusal are single facts; a stale revision re-reads and tries
            // again, at most three times in all.
            for (var tries = 0; tries < 3; tries++)
            {
                // Each try reads the page again. A retry therefore judges the note against what
                // the store states now, not against the view that conflicted.
                var view = LoadAsync(CancellationToken.None).GetAwaiter().GetResult()
                    ?? throw new ContentWriteUnavailableException(
                        "The store '" + _store.StoreId + "' answered no composition for this page; nothing more was changed.");
                // A composition without a revision cannot be fenced at all. The store's read-only
                // reason is passed on when it gives one.
                if (view.Revision == null)
                {
                    throw new ContentWriteUnavailableException(view.ReadOnlyReason ?? "This page's composition cannot be changed.");
                }

                _exactPage = view.Reference;
                _layer = view.Layer;
                // The cached view and the coordinates follow each read, so the lookups after a
                // failed try see the page the step was judged on.
                _composed = new Lazy<Composed>(() => Composed.Of(view));

                // A page still at the revision the last own step left it at is taken back at that
                // revision; a page changed since is taken back only when the caller counts the
                // change among the conversion's own steps.
                if (!string.Equals(view.Revision.Value, expected.Value, StringComparison.Ordinal)
                    && !ownSteps(expected, view.Revision))
                {
                    throw new ContentRevisionConflictException(
                        view.Revision.Value, ContentRevisionConflictKind.Changed,
                        SomebodyElseRefusal);
                }

                var before = CompositionRead.Of(view);
                // The final argument is passed as true on every call in this method, and also to
                // LossyRefusal and HistoryKeptChangingRefusal below.
                var judged = ConcurrentCompositionEdit.JudgeHistory(before, note, true);
                if (judged.Refused)
                {
                    throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.Changed, judged.Refusal);
                }

                // A step that would discard something needs confirmation, which cannot be asked
                // for here. Only the first discard is named in the refusal.
                if (judged.NeedsConfirmation)
                {
                    throw new ContentRevisionConflictException(
                        null, ContentRevisionConflictKind.Changed,
                        ConcurrentCompositionEdit.LossyRefusal(judged.Discards[0], ConcurrentCompositionEdit.NounOf(note), true));
                }

                // Nothing to write still moves the expectation to the revision read, because the
                // caller's rule accepted that revision as the conversion's own.
                if (judged.Nothing)
                {
                    // The placements are already where the step was taken to: there is no write.
                    _expected = view.Revision;
                    return null;
                }

                var outcome = CompositionDirectionWrite.WriteAsync(
                    _store.Composition, view.Reference, view, written, note, judged, null).GetAwaiter().GetResult().Item1;
                switch (outcome)
                {
                    case MutationOutcome.Succeeded succeeded:
                        // The expectation follows the store's answer before the view is dropped.
                        // If the answer names no revision, FollowAnswer ends the job, but this
                        // receipt is still returned.
                        FollowAnswer(succeeded.Receipt.NewRevision);
                        _composed = NewView();
                        return succeeded.Receipt;
                    // A stale revision means the page moved between the read and the write. The
                    // next try is fenced with the revision just read, which the comparison above
                    // then treats as unchanged.
                    case MutationOutcome.Conflict conflict when conflict.Kind == ContentRevisionConflictKind.Changed:
                        expected = view.Revision;
                        continue;
                    case MutationOutcome.Conflict conflict when conflict.Kind == ContentRevisionConflictKind.ContentChanged:
                        throw new ContentRevisionConflictException(
                            null, ContentRevisionConflictKind.Changed,
                            ConcurrentCompositionEdit.HistoryContentChangedRefusal(true, note.Kind == "add"));
                    case MutationOutcome.Conflict conflict:
                        throw new ContentRevisionConflictException(conflict.CurrentRevision?.Value, conflict.Kind);
                    case MutationOutcome.Rejected rejected:
                        throw new InvalidOperationException(rejected.Message);
                    case MutationOutcome.Partial partial:
                        // A partial write reports what was kept and what was not. It does not
                        // retry, because part of the step is already on the page.
                        throw Stopped(partial);
                    default:
                        // An outcome of no known kind, or no answer at all, leaves the revision
                        // unknown. The job ends, and every later fenced operation and restore
                        // refuses until Resume is called.
                        _ended = "The store could not confirm the last change of this page's composition (" +
                            (outcome?.GetType().Name ?? "no answer") + "), so the job cannot go on from a revision it knows.";
                        _composed = NewView();
                        throw new InvalidOperationException(_ended);
                }
            }

            // Reached only after three stale conflicts in a row. Nothing of this step was written
            // by then.
            throw new ContentRevisionConflictException(
                null, ContentRevisionConflictKind.Changed, ConcurrentCompositionEdit.HistoryKeptChangingRefusal(true));
        }

        public MutationReceipt Restore(ContractHistoryEnvelope receipt)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            var written = receipt.ToReceipt() ?? throw new InvalidOperationException(
                "The recorded composition step names a coordinate that can no longer be read.");
            // Restore goes through the ordinary fence, unlike RestoreUnderRule. A page changed by
            // anyone since the last own operation is refused by the store.
            var at = Fenced();
            return Write(() => _store.Composition.RestoreCompositionAsync(
                new CompositionRestore(_exactPage, at, written, _layer)));
        }

        /// <summary>
        /// Follows an owner-revision move another editor made this job's move to this page: the
        /// provider's expectation is whichever revision the store last reported, so without this
        /// every later operation of the job would be refused for the move's own change. A move to
        /// another page, or a move of a revision the provider does not expect, is not this page's
        /// change.
        /// </summary>
        public void Adopt(OwnerRevisionMove move)
        {
            // Without a known expectation, a known page, or a live job, there is nothing to carry
            // forward, so the move is ignored.
            if (move == null || _expected == null || _exactPage == null || _ended != null)
            {
                return;
            }

            // Item and store are compared exactly, while locale is compared without regard to
            // case.
            if (move.Owner.ItemId != _exactPage.ItemId
                || !string.Equals(move.Owner.StoreId, _exactPage.StoreId, StringComparison.Ordinal)
                || !string.Equals(move.Owner.Locale, _exactPage.Locale, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The move is adopted only when it starts from the revision this provider expects. A
            // move from any other revision leaves the fence alone, so the store still refuses it.
            if (string.Equals(move.Before.Value, _expected.Value, StringComparison.Ordinal))
            {
                _expected = move.After;
            }
        }

        /// <summary>
        /// The revision an operation is fenced with. A job can start on a brand new page whose load
        /// has not been taken yet; the fence is read first so the job carries what it read.
        /// </summary>
        private RevisionToken Fenced()
        {
            if (_ended != null)
            {
                throw new ContentWriteUnavailableException(_ended + " Nothing more was changed.");
            }

            // Both are needed. _expected alone, for example after Resume, still leaves the write
            // without the coordinate and layer that only a load states.
            if (_expected != null && _exactPage != null)
            {
                return _expected;
            }

            var view = LoadAsync(CancellationToken.None).GetAwaiter().GetResult()
                ?? throw new ContentWriteUnavailableException(
                    "The store '" + _store.StoreId + "' answered no composition for this page; nothing was changed.");
            if (view.Revision == null)
            {
                throw new ContentWriteUnavailableException(view.ReadOnlyReason ?? "This page's composition cannot be changed.");
            }

            _exactPage = view.Reference;
            _layer = view.Layer;
            // An expectation already set, such as by Resume, is kept over the revision just read.
            // The job then stays fenced with what its owner handed over.
            _expected = _expected ?? view.Revision;
            _composed = new Lazy<Composed>(() => Composed.Of(view));
            return _expected;
        }

        /// <summary>
        /// A slot missing from the view, or no view at all, counts as empty, which puts an
        /// end-of-slot write at index 0.
        /// </summary>
        private int CountIn(string slotKey) => View?.Slot(slotKey)?.Components.Count ?? 0;

        /// <summary>
        /// What the store stated, as the history gate reads it. Null while the job has not read the
        /// page: there is no note without a read.
        /// </summary>
        private CompositionRead ReadNow()
        {
            // The view is lazy, so this may load the page now if no operation has read it yet.
            var read = View?.Source;
            return read == null ? null : CompositionRead.Of(read);
        }

        /// <summary>
        /// The cancellation note of an add made from <paramref name="before"/>'s read, or null when
        /// the placement is nowhere the note could stand: the note tells the next job to take the
        /// layout back over this placement, so it must be the placement that was written.
        /// </summary>
        private static CompositionHistory NoteAdd(CompositionRead before, string slotKey, int at, MutationReceipt receipt)
        {
            // Without a read from before the write, or without the placed instance key, there is
            // no note.
            var instanceKey = receipt.Placement?.InstanceKey;
            if (before == null || string.IsNullOrWhiteSpace(instanceKey))
            {
                return null;
            }

            var slot = before.SlotKey(slotKey);
            if (slot == null)
            {
                return null;
            }

            var placements = before.Placements(slot);
            // The position is clamped to the slot as read, and the note anchors on the placement
            // just before it. For example, with three placements, position 5 anchors after the
            // third placement, and position 0 anchors on nothing, meaning first.
            var after = Math.Max(0, Math.Min(at, placements.Count));
            return ConcurrentCompositionEdit.NoteAdd(
                instanceKey, slot, after > 0 ? placements[after - 1] : null,
                ContractEditDispatcher.MadeRevisionOf(receipt, instanceKey),
                receipt.Placement?.SettingsRevision);
        }

        private static CompositionHistory NoteMove(
            CompositionRead before, string instanceKey, string slotKey, int at)
        {
            if (before?.SlotOf(instanceKey) == null)
            {
                return null;
            }

            var slot = before.SlotKey(slotKey);
            if (slot == null)
            {
                return null;
            }

            // The moved component is taken out before indexing, so a move within one slot counts
            // positions as the list is after removal. For example, in [A, B, C], moving A to
            // position 1 anchors after B.
            var without = before.Placements(slot).Where(placement => !CompositionRead.SameComponent(placement, instanceKey)).ToList();
            var after = Math.Max(0, Math.Min(at, without.Count));
            return ConcurrentCompositionEdit.NoteMove(before, instanceKey, slot, after > 0 ? without[after - 1] : null);
        }

        private MutationReceipt Write(Func<Task<MutationOutcome>> write)
        {
            var outcome = write().GetAwaiter().GetResult();
            switch (outcome)
            {
                case MutationOutcome.Succeeded succeeded:
                    FollowAnswer(succeeded.Receipt.NewRevision);
                    _composed = NewView();
                    return succeeded.Receipt;
                case MutationOutcome.Conflict conflict:
                    throw new ContentRevisionConflictException(conflict.CurrentRevision?.Value, conflict.Kind);
                case MutationOutcome.Rejected rejected:
                    throw new InvalidOperationException(rejected.Message);
                case MutationOutcome.Partial partial:
                    throw Stopped(partial);
                default:
                    _ended = "The store could not confirm the last change of this page's composition (" +
                        (outcome?.GetType().Name ?? "no answer") + "), so the job cannot go on from a revision it knows.";
                    _composed = NewView();
                    throw new InvalidOperationException(_ended);
            }
        }

        /// <summary>
        /// An answer that names no revision ends the job rather than keeping the old fence. Keeping
        /// it would make the next write race the change that was just made.
        /// </summary>
        private void FollowAnswer(RevisionToken answered)
        {
            if (answered != null)
            {
                _expected = answered;
                return;
            }

            _expected = null;
            _ended = "The store stated no revision for this page after the last step, so the job cannot go on without reading the page again.";
        }

        /// <summary>
        /// Composition steps leave no fragment receipts, so what the undo journal can keep of a
        /// partial write is what it can restore: the written placements whose undo is still
        /// available, by their own operations. The stopped-short message says what is neither.
        /// </summary>
        private ComposedStepStoppedException Stopped(MutationOutcome.Partial partial)
        {
            // The view is dropped first, so lookups after a partial write read what the store
            // actually holds.
            _composed = NewView();
            var kept = new List<ContractHistoryEnvelope>();
            var partOnly = new List<string>();
            foreach (var step in partial.Completed)
            {
                var made = step.Receipt;
                // A step is kept for undo only when it is confirmed, its undo is available, and
                // its operation is a composition operation. Every other completed step is named as
                // not undone.
                if (made != null && made.IsConfirmed && made.Undo is UndoAvailability.Available && CompositionOperations.Contains(made.Operation))
                {
                    kept.Add(Envelope(made));
                }
                else
                {
                    partOnly.Add(step.Description);
                }

                // Only steps whose first touched item is this page move the expectation. Other
                // items' revisions would fence this page wrongly.
                if (made != null && WritesThePage(made))
                {
                    FollowAnswer(made.NewRevision);
                }
            }

            var message = "The store made only part of a change of this page's composition. Done: " +
                string.Join("; ", partial.Completed.Select(step => step.Description)) + ". Not done: " +
                string.Join("; ", partial.Remaining.Select(step => step.Description)) + ".";
            if (partOnly.Count > 0)
            {
                message += " Not undone by the job: " + string.Join("; ", partOnly) + ".";
            }

            return new ComposedStepStoppedException(message, kept);
        }

        /// <summary>
        /// Only the first touched entry is checked, by item id and store. The locale is not
        /// compared.
        /// </summary>
        private bool WritesThePage(MutationReceipt receipt)
            => _exactPage != null && receipt.Touched.Count > 0
                && receipt.Touched[0].ItemId == _exactPage.ItemId
                && string.Equals(receipt.Touched[0].StoreId, _exactPage.StoreId, StringComparison.Ordinal);

        private ContractHistoryEnvelope Envelope(MutationReceipt receipt)
            => ContractHistoryEnvelope.FromReceipt(receipt, _store.StoreId);

        // The view is reloaded after every own operation.
        private Lazy<Composed> NewView() => new Lazy<Composed>(() => Composed.Of(LoadAsync(CancellationToken.None).GetAwaiter().GetResult()));

        private Task<CompositionView> LoadAsync(CancellationToken cancellationToken)
            => _store.Composition.LoadCompositionAsync(_page, cancellationToken);

        // What the store states about the page right now, indexed for the provider's lookups. A
        // component placed in more than one slot of the page is a single component with more than
        // one owning slot; the index keeps the first placement of each, because the instance key
        // is what every operation names.
        private Composed View => _composed.Value;

        #region IComponentsProvider

        /// <summary>
        /// Root placeholders are listed slots that no placed component owns. A slot whose owner key
        /// names no placement also counts as root.
        /// </summary>
        public List<string> GetRootPlaceholders() =>
            View?.Slots.Where(slot => View.Lists(slot) && View.OwnerOf(slot.Key) == null)
                .Select(slot => slot.Key).ToList() ?? new List<string>();

        public List<string> GetPlaceholders(string componentId)
        {
            var found = View?.Find(componentId);
            if (found == null)
            {
                return new List<string>();
            }

            // A component's placeholders are the listed slots owned by its first placement. The
            // tuple compare is by reference, so only the placement Find returned matches.
            return View.Slots.Where(slot => View.Lists(slot)
                    && View.OwnerOf(slot.Key) is { } owner
                    && owner.Placed == found.Value.Placed)
                .Select(slot => slot.Key).ToList();
        }

        public bool IsValidPlaceholder(string placeholderKey)
            => View?.Slot(placeholderKey) != null;

        public List<ComponentData> GetComponents(string placeholderKey)
        {
            var slot = View?.Slot(placeholderKey);
            return slot == null
                ? new List<ComponentData>()
                : slot.Components.Select(placed => ToComponentData(slot, placed)).ToList();
        }

        public List<ComponentData> GetPageComponents()
            => View?.Slots.SelectMany(slot => slot.Components.Select(placed => ToComponentData(slot, placed))).ToList()
               ?? new List<ComponentData>();

        public ComponentData GetComponent(string id)
            => View?.Find(id) is { } found ? ToComponentData(found.Slot, found.Placed) : null;

        public ComponentData GetParentComponent(string componentId)
        {
            var found = View?.Find(componentId);
            return found != null && View.OwnerOf(found.Value.Slot.Key) is { } owner
                ? ToComponentData(owner.Slot, owner.Placed)
                : null;
        }

        public ComponentData GetParentComponentFromPlaceholder(string placeholderKey)
        {
            var owner = View?.OwnerOf(placeholderKey);
            return owner == null ? null : ToComponentData(owner.Value.Slot, owner.Value.Placed);
        }

        public IList<ComponentType> GetInsertOptions(GetInsertOptionsRequest request)
        {
            var slot = View?.Slot(request?.PlaceholderKey);
            // A slot that is read-only, missing, or full offers nothing. For example, with
            // capacity 2 and 2 components, the list is empty.
            if (slot is not { CanEdit: true } || slot.Capacity is { } capacity && slot.Components.Count >= capacity)
            {
                return new List<ComponentType>();
            }

            var options = new List<ComponentType>();
            foreach (var offer in slot.Offers)
            {
                // Offers whose key is not a non-empty Guid are skipped, because a component type
                // is added by its Guid.
                if (!Guid.TryParse(offer.ComponentKey, out var typeId) || typeId == Guid.Empty)
                {
                    continue;
                }

                options.Add(new ComponentType
                {
                    Id = typeId,
                    Name = offer.DisplayName,
                    GroupName = offer.Group ?? DefaultGroup,
                    Thumbnail = _store.Thumbnails == null ? null : ThumbnailOf(typeId, PresentationOf(typeId)?.Thumbnail),
                });
            }

            return options;
        }

        public PlaceholderSettings GetPlaceholderSettings(string placeholderKey)
        {
            var slot = View?.Slot(placeholderKey);
            return slot == null
                ? new PlaceholderSettings { IsEditable = false }
                : new PlaceholderSettings
                {
                    IsEditable = slot.CanEdit,
                    MaxComponents = slot.Capacity,
                    ReferenceFieldItemId = slot.Field?.Item.ItemId,
                    ReferenceFieldId = slot.Field?.FieldId,
                    IsShared = slot.IsShared,
                    Origin = slot.Origin,
                    OriginLocale = slot.OriginLocale,
                };
        }

        public ComponentsProviderSettings GetComponentsProviderSettings()
            => new ComponentsProviderSettings
            {
                // A composed store states none of these, so the provider reports exactly that.
                SupportsPersonalization = false,
                SupportsLanguageSharedLayout = false,
                DistinguishesSharedComponents = false,
                WritesThroughComposition = true,
            };

        public SharedComponentTargetInfo GetSharedComponentTarget(string componentId) => null;

        public ContentItemReference GetRichTextProfile(string profile) => null;

        public async Task<EditableComponentLayout> GetEditableComponentLayoutAsync(LayoutKind kind, CancellationToken cancellationToken = default)
        {
            if (kind != LayoutKind.Final)
            {
                // Only the final layout exists in a composed store. Asking for any other kind is
                // refused, not answered as empty.
                throw new ContentWriteUnavailableException(OneLayerReason);
            }

            // This reads the store directly and leaves the cached view as it is, so the snapshot's
            // revision is what the store states at this call.
            var view = Composed.Of(await LoadAsync(cancellationToken).ConfigureAwait(false));
            if (view == null)
            {
                return null;
            }

            // The coordinate uses the reference and version given at construction, not the
            // reference the composition stated.
            var coordinate = new ContentEditCoordinate(new ContentItemAddress(_store.StoreId, _page.ItemId), _page.Locale, _version);
            var layout = new LayoutDocument(view.Slots.Any(slot => slot.Components.Count > 0)) { Kind = LayoutKind.Final };
            var all = view.Slots.SelectMany(slot => slot.Components.Select(placed => ToComponentData(slot, placed))).ToList();
            var snapshot = new ContentEditableLayoutSnapshot(coordinate, layout, view.Source.Revision?.Value, view.Source.ReadOnlyReason);
            return new EditableComponentLayout(snapshot, all);
        }

        public Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId, string id, string name, bool addToSharedLayout = false)
            => throw ThroughComposition();

        public Task<RestoreComponentData> DeleteComponent(string componentId, bool deleteSharedDatasources = false)
            => throw ThroughComposition();

        public Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData)
            => throw ThroughComposition();

        public Task<string> MoveComponent(string componentId, string targetPlaceholderKey, int targetIndex)
            => throw ThroughComposition();

        public Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string> idMap)
            => throw ThroughComposition();

        public Task<ComponentData> RenameComponent(string componentId, string newName)
            => throw NotStated();

        public Task<ComponentData> UpdateRenderingParameters(string componentId, Dictionary<string, string> parameters)
            => throw NotStated();

        public Task<ComponentData> UpdateRenderingRules(string componentId, string rulesJson, string rawRulesXml = null)
            => throw NotStated();

        public Task<ComponentData> LinkComponent(ContentItemReference component, string placeholderKey, int placeholderIndex)
            => throw NotStated();

        public Task<ComponentData> ConvertToShared(string componentId, string targetFolderId)
            => throw NotStated();

        public Task<ComponentLayoutWriteResult> UpdateRenderingParametersAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string componentId, IDictionary<string, string> parameters, CancellationToken cancellationToken = default)
            => throw NotStated();

        public Task<ComponentLayoutWriteResult> UpdateRenderingRulesAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string componentId, string rulesJson, string rawRulesXml = null, CancellationToken cancellationToken = default)
            => throw NotStated();

        public Task<ComponentLayoutWriteResult> MoveComponentAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string componentId, string placeholder, int index, CancellationToken cancellationToken = default)
            => throw ThroughComposition();

        public Task<ComponentLayoutWriteResult> AddComponentAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, Guid componentTypeId, string componentId, string placeholder, int index, string name = null, CancellationToken cancellationToken = default)
            => throw ThroughComposition();

        public Task<ComponentLayoutWriteResult> RemoveComponentsAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, IReadOnlyList<string> componentIds, IReadOnlyDictionary<string, string> contentRevisions = null, CancellationToken cancellationToken = default)
            => throw ThroughComposition();

        public Task<ComponentLayoutWriteResult> RestoreLayoutAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string opaquePreimage, CancellationToken cancellationToken = default)
            => throw ThroughComposition();

        public Task<ComponentLayoutWriteResult> PutBackComponentsAsync(ContentEditCoordinate coordinate, LayoutKind kind, string expectedRevision, string opaquePreimage, IReadOnlyList<ComponentPutBack> placements, CancellationToken cancellationToken = default)
            => throw ThroughComposition();

        private static ContentWriteUnavailableException ThroughComposition()
            => new ContentWriteUnavailableException(ChangedThroughCompositionReason);

        private static ContentOperationRefusedException NotStated()
            => new ContentOperationRefusedException(
                ContentOperationRefusalReason.ProviderUnsupported,
                NotStatedReason);

        #endregion

        #region reads

        internal const string DefaultGroup = "Components";
        internal const string ChangedThroughCompositionReason =
            "This page's components are changed through its store's composition, with the revision the editor read; " +
            "this request did not reach that route. Nothing was changed. Reload the page and try again.";
        internal const string NotStatedReason =
            "This page's store composes its pages without rendering parameters, personalization, a shared layout, " +
            "shared components or renamed placements. Nothing was changed.";
        internal const string OneLayerReason = "This page's store keeps one layout per page; it has no shared layout of its own.";

        private ComponentData ToComponentData(CompositionSlot slot, PlacedComponent placed)
        {
            // A component key that is not a Guid yields Guid.Empty, and the component is then
            // reported without a rendering item.
            var componentId = Guid.TryParse(placed.ComponentKey, out var typeId) ? typeId : Guid.Empty;
            var typeName = placed.TypeName ?? placed.DisplayName;
            return new ComponentData
            {
                Id = placed.InstanceKey,
                Name = placed.DisplayName,
                Type = typeName,
                Placeholder = slot.Key,
                DataSourceItem = DataSourceOf(placed),
                IsShared = false,
                HasPersonalization = false,
                LayoutItem = PageItem(),
                LayoutKind = LayoutKind.Final,
                RenderingItem = componentId == Guid.Empty ? null : new ContentItemReference
                {
                    // The component key is the component definition (template) the placement places.
                    Id = componentId,
                    StoreId = _store.StoreId,
                    Language = _page.Locale,
                    Version = 0,
                    Name = typeName,
                    TemplateId = componentId,
                },
                RenderingDefinition = new ComponentPresentationData
                {
                    // The instance key is the only thing the store addresses a placement by.
                    UniqueId = placed.InstanceKey,
                    ItemID = placed.ComponentKey,
                    Placeholder = slot.Key,
                    Datasource = placed.DataSource?.ItemId.ToString("B").ToUpperInvariant(),
                },
            };
        }

        private ContentItemReference DataSourceOf(PlacedComponent placed)
        {
            var data = placed.DataSource;
            if (data == null)
            {
                return null;
            }

            return new ContentItemReference
            {
                Id = data.ItemId,
                StoreId = data.StoreId,
                Language = data.Locale,
                Version = PersistedVersionOf(data.Version),
                Name = placed.DisplayName,
            };
        }

        private ContentItemReference PageItem() => new ContentItemReference
        {
            Id = _page.ItemId,
            StoreId = _store.StoreId,
            Language = _page.Locale,
            Version = _version,
            Name = _stub.Name,
            Path = _stub.PlaceIsAddress ? _stub.Place : null,
            ParentId = _stub.Parent?.ItemId ?? Guid.Empty,
        };

        // The component version a placement names is the store's to say, so a store that cannot
        // name it (its items carry no versions) places version 0 rather than failing the page.
        private int PersistedVersionOf(VersionSelector selector)
        {
            try
            {
                return _store.PersistedVersionOf(selector);
            }
            catch (Exception catchable) when (catchable is ArgumentException or InvalidOperationException or NotSupportedException)
            {
                return 0;
            }
        }

        // The catalogue answer degrades rather than failing.
        private ContentPresentation PresentationOf(Guid typeId)
        {
            try
            {
                return _store.Browse.PresentationOf(new ContentRef(_store.StoreId, typeId, _page.Locale, _page.Version));
            }
            catch (Exception catchable) when (catchable is not (OperationCanceledException or ObjectDisposedException or OutOfMemoryException))
            {
                return null;
            }
        }

        private string ThumbnailOf(Guid typeId, string token)
        {
            if (string.IsNullOrWhiteSpace(token) || _store.Thumbnails == null)
            {
                return null;
            }

            try
            {
                return _store.Thumbnails.ThumbnailAddressOf(
                    new ContentRef(_store.StoreId, typeId, _page.Locale, _page.Version), token);
            }
            catch (Exception catchable) when (catchable is not (OperationCanceledException or ObjectDisposedException or OutOfMemoryException))
            {
                return null;
            }
        }

        // The page's composition as the store states it, indexed for the provider's lookups.
        private sealed class Composed
        {
            private readonly Dictionary<string, (CompositionSlot Slot, PlacedComponent Placed)> _placements;
            private readonly Dictionary<string, (CompositionSlot Slot, PlacedComponent Placed)?> _owners;

            private Composed(CompositionView source)
            {
                Source = source;
                _placements = new Dictionary<string, (CompositionSlot Slot, PlacedComponent Placed)>(StringComparer.OrdinalIgnoreCase);
                foreach (var slot in source.Slots)
                {
                    foreach (var placed in slot.Components)
                    {
                        // The first placement of an instance key wins. Later placements of the
                        // same key, in any letter case, are not indexed.
                        if (!_placements.ContainsKey(placed.InstanceKey))
                        {
                            _placements[placed.InstanceKey] = (slot, placed);
                        }
                    }
                }

                _owners = new Dictionary<string, (CompositionSlot Slot, PlacedComponent Placed)?>(StringComparer.OrdinalIgnoreCase);
                foreach (var slot in source.Slots)
                {
                    // A slot whose owner key names no indexed placement gets a null owner, which
                    // makes it a root slot.
                    _owners[slot.Key] = slot.OwnerInstanceKey != null && _placements.TryGetValue(slot.OwnerInstanceKey, out var owner)
                        ? owner
                        : null;
                }
            }

            internal static Composed Of(CompositionView view) => view == null ? null : new Composed(view);

            internal CompositionView Source { get; }

            internal IReadOnlyList<CompositionSlot> Slots => Source.Slots;

            internal CompositionSlot Slot(string key)
                => string.IsNullOrWhiteSpace(key) ? null : Source.Slot(key);

            /// <summary>
            /// Whether a slot contributes placeholders of its own. A read placeholder exists only
            /// when the user may take hold of the component: in a library that is exactly the
            /// editable slots, and on an editable page it also takes back the slots a library
            /// fragment composes in, which the editor places into its own placeholders. A read-only
            /// page has no placeholders at all.
            /// </summary>
            internal bool Lists(CompositionSlot slot)
                => slot.PlacesComponents && (slot.CanEdit || !Source.CanEdit);

            internal (CompositionSlot Slot, PlacedComponent Placed)? Find(string instanceKey)
                => string.IsNullOrWhiteSpace(instanceKey) || !_placements.TryGetValue(Normalize(instanceKey), out var found)
                    ? null
                    : found;

            internal (CompositionSlot Slot, PlacedComponent Placed)? OwnerOf(string slotKey)
                => string.IsNullOrWhiteSpace(slotKey) || !_owners.TryGetValue(slotKey, out var owner)
                    ? null
                    : owner;

            /// <summary>
            /// An exact key, ignoring case, is used as given. Otherwise a Guid-shaped id matches
            /// any indexed key that parses to the same Guid. Anything else is returned unchanged
            /// and then fails the lookup.
            /// </summary>
            private string Normalize(string id)
            {
                if (_placements.ContainsKey(id))
                {
                    return id;
                }

                // The runtime may render an instance key differently (hyphenation); the lookup
                // still resolves it.
                return !Guid.TryParse(id, out var guid)
                    ? id
                    : _placements.Keys.FirstOrDefault(key => Guid.TryParse(key, out var other) && other == guid) ?? id;
            }
        }

        #endregion
    }
}
