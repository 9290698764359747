using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Operations {
    /// <summary>
    /// Answers and saves strictly on the contract stores (Reconciliation plan, Phase 5 pilot;
    /// Phase 7 widens the set of operations it answers). The dispatcher lets a request through
    /// only when both its store and its operation are on the closed path-4.7 §5 list; anything
    /// else is refused with a reason, so the legacy path can never be silently used by an
    /// on-set request against the wrong kind of store.
    /// </summary>
    public sealed partial class ContractEditDispatcher {

        /// <summary>
        /// Maps one composition operation onto the store's composition surface. The caller picks
        /// member and operation together: each case casts operation to the matching type, and a
        /// mismatched pair throws InvalidCastException rather than being refused. Any member not
        /// named in a case, not only a compound create, falls to the default branch and is treated
        /// as an AddComponentOperation.
        /// </summary>
        static Task<MutationOutcome> Dispatch(IContentComposition composition, ContentOperation member, EditOperation operation, ContentRef page, RevisionToken expected, string layer, string datasourceTypeKey, int? position = null, IReadOnlyDictionary<string, RevisionToken> contentRevisions = null, IReadOnlyList<string> removing = null, IReadOnlyList<CompositionPasteSource> pasteSources = null, MadeItemRevision reuse = null) {
            switch (member) {
                case ContentOperation.CompositionPaste: {
                    var paste = (PasteComponentsOperation)operation;
                    // An explicit position wins over the index carried in the operation, so a
                    // caller can re-place the paste without rebuilding it. The paste sources are
                    // passed through as given.
                    return composition.PasteComponentsAsync(new CompositionPaste(page, expected, paste.PlaceholderKey, position ?? paste.PlaceholderIndex, pasteSources, layer));
                }

                case ContentOperation.CompositionAdd: {
                    var add = (AddComponentOperation)operation;
                    // A blank or whitespace component name becomes null, so the store gets no name
                    // rather than an empty one.
                    return composition.AddComponentAsync(new CompositionAdd(page, expected, add.PlaceholderKey, add.ComponentTypeId.ToString("D"), position ?? add.PlaceholderIndex, layer, string.IsNullOrWhiteSpace(add.ComponentName) ? null : add.ComponentName, reuse));
                }

                case ContentOperation.CompositionMove: {
                    var move = (MoveComponentsOperation)operation;
                    // Only the first listed component id is moved. An empty ComponentIds list
                    // throws here instead of producing a refusal.
                    return composition.MoveComponentAsync(new CompositionMove(page, expected, move.ComponentIds[0], move.PlaceholderKey, position ?? move.PlaceholderIndex, layer));
                }

                case ContentOperation.CompositionRemove: {
                    var remove = (RemoveComponentsOperation)operation;
                    // Any datasource delete carried by the operation counts as deleting an owned
                    // target. A null list and an empty list both count as zero.
                    var deletesOwnedTarget = (remove.DatasourceDeletes?.Count ?? 0) > 0;
                    // The caller's removing list wins over the operation's own ids. When both are
                    // null the remove goes ahead with an empty id list.
                    var ids = removing ?? remove.ComponentIds?.ToList() ?? new List<string>();
                    // The operation's own content fences are read only when it deletes owned
                    // targets. Otherwise only the caller's contentRevisions are merged.
                    var own = deletesOwnedTarget ? ContentFencesOf(remove) : null;
                    var fences = MergeContentFences(ids, contentRevisions, own, out var error);
                    // A fence merge error is returned as an Inapplicable rejection before any
                    // store call, so nothing is removed.
                    if (error != null) {
                        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, error, null));
                    }
                    // Shared datasources are deleted when the request asks for it, and also
                    // whenever an owned target delete is present.
                    return composition.RemoveComponentsAsync(new CompositionRemove(page, expected, ids, remove.DeleteSharedDatasources || deletesOwnedTarget, layer, fences));
                }

                default: {
                    var compound = (AddComponentOperation)operation;
                    // The datasource is named from the creation intent. Creation must be non-null
                    // for any operation that reaches this branch, or this line throws.
                    return composition.CreateCompoundComponentAsync(new CompositionCompoundCreate(page, expected, compound.PlaceholderKey, compound.ComponentTypeId.ToString("D"), position ?? compound.PlaceholderIndex, datasourceTypeKey, compound.DatasourceCreationIntent.Creation.Name, null, layer, reuse));
                }
            }
        }

        /// <summary>
        /// Answers a save request that carries its own coordinate, without resolving a legacy
        /// session value first. The adapter advances no revision tables and keeps no revision
        /// gate (Conflict Management 1.5.6 C-6); the request's revision fence is enforced by the
        /// store inside the edit transaction, and its own refusal — conflict, empty field, read
        /// only, missing field or item — is translated by the contract dispatch entries below, so
        /// it reaches the caller as the same outcome status that store would have answered.
        /// </summary>
        async Task<ContractDispatchResult> TrySessionlessSaveAsync(
            EditFieldOperation field, ContentRef reference, RevisionToken expected) {
            // Without a resolvable store the save is refused before any view is read.
            var backend = _stores.Resolve(reference);
            if (backend == null) {
                return ContractDispatchResult.Failed(NoStoreRefusal(reference.StoreId, "saved"));
            }

            // Only a store whose routing decision puts FieldSaved on the contract path goes on;
            // the refusal carries the decision's reason.
            var decision = ContractEditingRoute.Decide(backend, ContentOperation.Save);
            if (!decision.IsContract) {
                return ContractDispatchResult.Failed(NotOnContractRefusal(decision.Reason));
            }

            // Judge and write against one revision of the exact requested version when the store
            // lets reference edits check their revision. A newer-revision-only scalar keeps its
            // 12.3.3 edit, while composition-shaped or binding fields retain their old meaning.
            var (view, judgeRefusal) = await ViewForSaveAsync(backend, reference, expected).ConfigureAwait(false);
            // A null view means the judge refused, and that refusal is returned as it stands.
            if (view == null) {
                return ContractDispatchResult.Failed(judgeRefusal);
            }
            // A view with no revision cannot fence a save, so it is refused with the store's
            // read-only reason when one is given.
            if (view.Revision == null) {
                return ContractDispatchResult.Failed(view.ReadOnlyReason ?? NoViewRefusal(reference.StoreId, "saved"));
            }
            // A mismatched value hash names its own freshness conflict; without it, a view revision
            // newer than `expected` is the 12.3.3 conflict — compare_old_revision_without_hash.
            if (view.IsSaveChecked && string.IsNullOrWhiteSpace(field.BaseValueHash)
                && !string.Equals(view.Revision.Value, expected.Value, StringComparison.Ordinal)) {
                // This conflict is thrown, not returned as a failed result. It is raised only for
                // save-checked views where no base value hash was sent and the revisions differ
                // ordinally, so "r1" and "R1" count as different.
                throw new ContentRevisionConflictException(view.Revision.Value);
            }

            // A null field name means the save targets a system member, not a field.
            var name = FieldNameOf(field, view);
            if (name == null) {
                // Phase 7.4: a save may name a system member (12.6.4) rather than a field.
                return await TrySystemFieldSaveAsync(field, backend, view, view.Reference, expected, () => LabelOf(backend, view), schemaMoved: false).ConfigureAwait(false);
            }

            // The store set (Archive 16.8.1; path-4.7 §4) writes through one path or not at
            // all: a set link present in the edit's carried snapshot is owned column state the
            // store neither projects nor applies, so a save command receives a refusal and
            // the carried value is never projected into the revision.
            var ownedSetLinkRefusal = StoreSetLinkSaveRefusal(backend, view, name);
            if (ownedSetLinkRefusal != null) {
                // The set-link refusal gets " Nothing was written." appended, so the caller knows
                // the store was not touched.
                return ContractDispatchResult.Failed(ownedSetLinkRefusal + " Nothing was written.");
            }
            var patch = FieldPatch.Set(name, field.Value);
            // The carried-value check runs before the editability check. A carried refusal
            // therefore wins over a read-only reason.
            var carriedRefusal = FieldCarried(backend, view, name, patch);
            if (carriedRefusal != null) {
                return ContractDispatchResult.Failed(carriedRefusal);
            }

            var itemName = LabelOf(backend, view);

            // Read-only is checked after the name and carried checks, so those refusals take
            // precedence.
            if (!view.CanEdit) {
                return ContractDispatchResult.Failed(view.ReadOnlyReason);
            }

            var existing = view.Field(name);
            // A new value that does not fit the declared kind, or that states no date the
            // caller may write under offset arithmetic, is refused and never reaches the
            // value projection (path-4.7 §4.1.6, path-4.7 §4.1.8; Conflict Management 1.2.6
            // C-6). A store refusal stays a failed save and never the value-unsaved page.
            var wireRefusal = CanonicalFieldWire.Refusal(field, existing);
            // Wire refusals are returned as failed saves, before the media check and before any
            // write.
            if (wireRefusal != null) {
                return ContractDispatchResult.Failed(wireRefusal);
            }
            // A forbidden media supersession is refused before anything is written, on the same
            // store update as every other field on the item (Conflict Management 1.2.9 C-6;
            // Convergence 1.3.9).
            var mediaRefusal = ContractMediaFieldCheck.Refusal(backend, view.Reference, existing, name, field.Value);
            if (mediaRefusal != null) {
                return ContractDispatchResult.Failed(mediaRefusal);
            }

            // The callback re-judges a fresh view inside the rule. A view that can no longer be
            // edited returns its read-only reason. Otherwise the carried check runs, then the wire
            // check, and the first non-null refusal wins.
            var receipt = await SaveFieldUnderRuleAsync(backend, view.Reference, name, field, patch, expected, view, itemName, again =>
                again.CanEdit
                    ? FieldCarried(backend, again, name, patch) ?? CanonicalFieldWire.Refusal(field, again.Field(name))
                    : again.ReadOnlyReason).ConfigureAwait(false);
            // A refusal found inside the rule is returned as a failed save and skips Complete and
            // the state update.
            if (receipt.Refusal != null) {
                return ContractDispatchResult.Failed(receipt.Refusal);
            }

            // The reported kind and canonical value come from the view after the write, not from
            // the view read before it.
            var existingAfter = receipt.View.Field(name);
            var channel = Complete(
                receipt.Outcome, field, field, receipt.WrittenAt,
                backend.BackendId, existingAfter?.Kind, name, itemName,
                existingAfter?.CanonicalValue, fencedOn: receipt.FencedOn ?? expected);
            // Client state is updated only after a successful completion is built.
            StateJudgedSave(field, receipt, expected);
            return channel;
        }

        public async Task<ContractDispatchResult> TryStructuralAsync(EditOperation operation, bool undo, bool redo, bool targetHasDescendants = false) {
            // A contract store does not answer the stepwise history (Conflict Management 6.1
            // C-5 — the client's undo follows its journal and no store protocol builds one);
            // the legacy path's stack leads and this adapter will not replay a command into
            // the store a second time. The identified exception list (path-1.1.16 §--path-24;
            // 60.3.4 C-6) binds here: retrying or reapplying under a changed revision would
            // repeat a store-mutating command with no proof the earlier one was denied — the
            // same duplicate-command leak path-4.7 §6.10 refuses. Replay is entered above this
            // handler and, when ported, resumes the journal its prior settlement left.
            if (undo || redo) {
                // Undo and redo return NotHandled rather than Failed, so another handler can still
                // take them.
                return ContractDispatchResult.NotHandled;
            }

            // Rename, move, copy, delete and create share this pilot, pinned to one store and
            // carrying the exact revision the caller saw. A copy is a create that names a parent
            // and the source revision its receipt covers; it has no expected revision of its own,
            // so it is judged (and its store work is fenced) under the store's truth — which
            // `Mutating` records as the touched item's new truth.
            var member = ContractEditingRoute.PilotOperationOf(operation);
            // An operation outside the pilot set is not refused; it is handed back as NotHandled.
            if (member == null || !MutationOperations.Contains(member.Value)) {
                return ContractDispatchResult.NotHandled;
            }

            var isCreation = member.Value == ContentOperation.Create
                || member.Value == ContentOperation.AddVersion
                || member.Value == ContentOperation.Copy;
            // A creation or copy is addressed through its parent. Every other operation is
            // addressed through its own expected coordinate.
            var coordinate = isCreation ? ParentCoordinateOf(operation) : operation.ExpectedCoordinate;
            if (isCreation && coordinate == null) {
                // A creation with no parent coordinate is left to another handler.
                return ContractDispatchResult.NotHandled; // no top-level creation is recorded.
            }
            var participle = ParticipleOf(member.Value);

            ContentRef reference;
            try {
                // An ArgumentException while mapping the coordinate is treated the same as an
                // unresolvable reference, and becomes a no-store refusal.
                reference = ContractCoordinates.ToReference(_stores, coordinate);
            } catch (ArgumentException) {
                reference = null;
            }
            if (reference == null) {
                return ContractDispatchResult.Failed(NoStoreRefusal(coordinate?.Item.StoreId, participle));
            }

            RevisionToken expected = null;
            // A recorded structural coordinate may name a branch while its shell carries the
            // canonical version-zero selector (hidden from previous-version queries, Phase 9.3).
            // Judge and write against the exact backend/item/language branch the browse model
            // already identified; the request coordinate remains proof of intent and supplies the
            // optimistic revision (Conflict Concurrency Appendix G row 9.3).
            if (!isCreation) {
                if (string.IsNullOrWhiteSpace(operation.ExpectedRevision)) {
                    // Every non-creation must carry the revision the author saw. A blank revision
                    // throws instead of returning a refusal.
                    throw new ContentRevisionRequiredException();
                }
                expected = RevisionToken.From(operation.ExpectedRevision);
                // A recorded binding replaces the reference with the exact branch, but keeps the
                // request's expected revision. A binding that is off the contract path refuses the
                // operation.
                var binding = _bindings.Find(reference, expected);
                if (binding != null) {
                    if (!binding.Decision.IsContract) {
                        return ContractDispatchResult.Failed(NotOnContractRefusal(binding.Decision.Reason));
                    }
                    reference = binding.Reference;
                }
            }

            // The backend may be null here. The media check below allows for that, and the route
            // decision receives the null.
            var backend = _stores.Resolve(reference);

            // A media item is a store-owned stream, not committed version state behind the rule
            // (path-29 C-6; Convergence 1.3.9): deleting it
            // destroys its single stream. Its store has no such pipeline (IContentDeletion = null),
            // so deleting one of its media items is answered HERE — the store's `declines`, proved
            // on the media store and provable no wider (convergence-media-deletion.pm.json). It
            // precedes the store declining a delete at all, which answers the media item's own
            // 96015, so the 98009 wording owns every media member's standing. Non-media deletes —
            // whatever the declining store — continue downward.
            if (backend != null && member.Value == ContentOperation.Delete && operation is DeleteItemsOperation mediaCandidate) {
                // An unreadable store's delete keeps the store's own refusal; only media
                // membership decides here, and only the media store is declared this way.
                var medium = IsMedium(backend, reference);
                // When membership is unknown (null), the delete is refused instead of guessed. The
                // item label falls back to the "D" form of the id.
                if (medium == null) {
                    return ContractDispatchResult.Failed(MediumUnknownRefusal(backend, backend.Browse?.Describe(reference)?.Name ?? reference.ItemId.ToString("D")));
                }
                if (medium.Value) {
                    // A media delete never reaches the structural route decision or the generic
                    // Dispatch.
                    return await DeleteMediumAsync(backend, mediaCandidate, reference, expected).ConfigureAwait(false);
                }
            }

            var decision = ContractEditingRoute.DecideStructural(backend, member.Value, targetHasDescendants);
            if (!decision.IsContract) {
                // The refusal names the store, the route's reason and the past participle, such as
                // "moved".
                return ContractDispatchResult.Failed("The store '" + reference.StoreId + "' does not take this change (" + decision.Reason + "); nothing was " + participle + ".");
            }

            // A store that declines this operation's admissibility on the exact target carries the
            // typed refusal to the wire; the store stays untouched (path-4.7 §6.18; prefixed-element
            // admissibility row). True versions are declared whatever
            // their prefix, so a bare child keeps the ordinary create/copy/add-version surface.
            if (member.Value == ContentOperation.Delete) {
                // Only deletes are checked for placed content. The refusal is returned before any
                // store command.
                var item = backend.Browse?.Describe(reference)?.Name ?? reference.ItemId.ToString("D");
                var placed = await PlacedContentRefusalAsync(backend, reference, item, null).ConfigureAwait(false);
                if (placed != null) {
                    return ContractDispatchResult.Failed(placed);
                }
            }

            // An explicit identity request honours exactly an empty declaration: only stores that
            // promise both creation surfaces receive a non-nil id. Silence remains "store's choice";
            // every other store refuses before any create command, while source-derived copy ids
            // and compound identities stay outside this request (Archive 3.7.3).
            if (RequestedIdentityOf(operation, out var requested)) {
                // Guid.Empty is refused even on stores that honour requested ids. Either refusal
                // comes before any create command.
                if (requested == Guid.Empty || !MutationOperations.HonoursRequestedIdentity(backend.Capabilities, member.Value)) {
                    return ContractDispatchResult.Failed(requested == Guid.Empty
                        ? "The request names the empty item id; nothing was created."
                        : "The store '" + reference.StoreId + "' does not create an item under a requested id; nothing was created.");
                }
            }

            // A create request that may state first-save field values (Archive 3.7.5) on a
            // store that declares the stateable capability writes them once, inside the
            // commit, so a value that does not fit releases nothing. Every other store keeps
            // the existing create-then-update path: the capability is the store's promise.
            if ((member.Value == ContentOperation.Create
                    || member.Value == ContentOperation.AddVersion)
                && operation is CreateItemOperation creationWithValues
                && creationWithValues.InitialFields is { Count: > 0 }) {
                // The last argument tells the initial-values path whether this is a
                // language-version create or a plain create.
                return await CreateWithInitialValuesAsync(backend, creationWithValues, reference, member.Value == ContentOperation.AddVersion).ConfigureAwait(false);
            }

            // The pre-change description is read only for existing items. A creation has nothing
            // before it to record.
            var before = isCreation ? null : backend.Browse?.Describe(reference);
            EditingView judged = null;
            MutationOutcome outcomeResult = null;
            try {
                var rule = isCreation ? null : StructuralBaseOf(member.Value, operation);
                if (rule != null) {
                    // A null outcome from the rule path leaves outcomeResult null, so the plain
                    // Dispatch below runs.
                    var outcome = await DispatchStructuralUnderRuleAsync(backend, member.Value, operation, reference, expected, rule).ConfigureAwait(false);
                    if (outcome != null) {
                        (outcomeResult, judged) = outcome.Value;
                    }
                }
                // A mutation value produced inside a commit closure can still be observed after
                // the store lease has returned. Await before leaving delivery's catch frame so a
                // closure fault reaches the immediate-copy conversion rather than this awaiter.
                outcomeResult ??= await Dispatch(backend, member.Value, operation, reference, expected).ConfigureAwait(false);
            } catch (Exception ex) when (operation is CopyItemsOperation immediateCopy && ex is not ContentRevisionConflictException) {
                // Past the commit's failover (path-1.1.16 §--path-24; 60.3.4): the store may
                // have created the copy already, so the unknown outcome must not be translated
                // as no copy — that would let another attempt duplicate the page.
                immediateCopy.OutcomeUncertain = true;
                return ContractDispatchResult.Failed("The store did not acknowledge the copy (" + ex.Message + "). The outcome is uncertain: do not retry automatically; refresh and inspect the target parent.");
            }

            // The first touched item of a success becomes the result's subject. A rejection falls
            // back to the request reference.
            var touched = (outcomeResult as MutationOutcome.Succeeded)?.Receipt.Touched[0] ?? reference;
            // The revision a save may produce is exactly the result's recorded revision;
            // an immediate copy creates a new item, so it has no prior revision.
            var newToken = isCreation ? null : judged?.Revision ?? expected;
            var decided = Complete(outcomeResult, operation, null, touched, backend.BackendId, null, null, null, null, fencedOn: newToken);
            // A fenced store update judged under the rule above just established the touched
            // item's truth — its revision carried away and its committed fields applied. State
            // them in the client, so the page's undo then steps to this save's pre-save truth
            // (Phase 10 parity, Conflict Concurrency Appendix J row 4.8.3).
            if (outcomeResult is MutationOutcome.Succeeded succeeded) {
                StampStructuralResult(operation, succeeded.Receipt, before, judged);
                // Results are stamped and state recorded only on success. A rejection leaves
                // client state as it was.
                StateFencedWrite(operation, newToken?.Value, expected?.Value);
            }
            return decided;
        }

        /// <summary>
        /// Answers an add version request: the request names the exact store, item, language and
        /// numbered version to add from. A store that does not declare the operation refuses it
        /// with nothing written, and an answer that names a version existing before the request,
        /// or one in another language, is refused as uncertain.
        /// </summary>
        public async Task<ContractDispatchResult> TryAddVersionAsync(AddVersionOperation operation, bool undo, bool redo) {
            if (operation == null) {
                // A null operation is a caller error and throws, unlike the refusals below.
                throw new ArgumentNullException(nameof(operation));
            }

            // A contract store does not answer the stepwise history (Conflict Management 6.1
            // C-5 — the client's undo follows its journal and no store protocol builds one);
            // the legacy path's stack leads and this adapter will not replay a command into
            // the store a second time — bound here exactly as TryStructuralAsync binds it.
            if (undo || redo) {
                return ContractDispatchResult.NotHandled;
            }

            var item = operation.Item;
            // Every part of the source coordinate must be present: store, language, a version of 1
            // or more, and a non-empty item id. Otherwise the add is refused before any store
            // lookup.
            if (item == null
                || string.IsNullOrWhiteSpace(item.Database)
                || string.IsNullOrWhiteSpace(item.Language)
                || item.Version <= 0
                || !Guid.TryParse(item.Id, out var itemId) || itemId == Guid.Empty) {
                return ContractDispatchResult.Failed("The version to add from names no exact store, item, language and numbered version; nothing was added.");
            }

            string storeId;
            try {
                // A store name is tried first. A host id that resolves directly is then taken as
                // the store id.
                storeId = _stores.StoreNamed(item.Database)?.Id;
                if (string.IsNullOrWhiteSpace(storeId)) {
                    // A resolvable host id names its own store: hosts are themselves storeIds.
                    storeId = _stores.Resolve(item.Database) != null ? item.Database : null;
                }
            } catch (Exception) {
                // Any lookup failure counts as no store, and is refused with the database name
                // from the request.
                storeId = null;
            }
            if (storeId == null) {
                return ContractDispatchResult.Failed(NoStoreRefusal(item.Database, "added"));
            }

            var reference = ContractCoordinates.ToReference(_stores, new ContentEditCoordinate(
                new ContentItemAddress(storeId, itemId), item.Language, item.Version));
            if (reference == null) {
                return ContractDispatchResult.Failed(NoStoreRefusal(storeId, "added"));
            }

            var backend = _stores.Resolve(reference);
            // A store with no mutation surface, or one that does not declare VersionAdded, refuses
            // with nothing written.
            if (backend?.Mutations == null || !backend.Capabilities.Supports(ContentOperation.AddVersion)) {
                return ContractDispatchResult.Failed(UndeclaredRefusal(storeId, ContentOperation.AddVersion, "added"));
            }

            // The exact item must resolve through the store's own editing seam before the command
            // is sent.
            try {
                // A null editing view and a read failure are both refused before the add command
                // is sent.
                if ((await backend.Editable.LoadForEditingAsync(reference).ConfigureAwait(false)) == null) {
                    return ContractDispatchResult.Failed(NoViewRefusal(storeId, "added"));
                }
            } catch (Exception ex) {
                return ContractDispatchResult.Failed("The store '" + storeId + "' could not read the version for editing (" + ex.Message + "); nothing was added.");
            }

            // The version is created under the request's language when it asks for another one,
            // otherwise under the addressed version's own language.
            var locale = operation.AddsInAnotherLanguage() ? operation.Language.Trim() : reference.Locale;
            // Record the versions already under the language before the command.
            var before = VersionsBefore(backend, reference, locale);
            var creation = new ContentVersionCreation(reference, locale, null);
            var outcome = await backend.Mutations.AddVersionAsync(creation).ConfigureAwait(false);
            // The store itself reported an existing version as the one it added; refusing here
            // keeps the outcome from being applied to the wrong version.
            if (outcome is MutationOutcome.Succeeded claimed
                && before != null && before.Contains(claimed.Receipt.Touched[0].Version)) {
                return ContractDispatchResult.Failed("The store answered version " + claimed.Receipt.Touched[0].Version.Value
                    + ", which existed before this request, as the version it added."
                    + " The outcome is uncertain: do not retry; refresh the item and inspect its versions.");
            }

            // A served version whose language is not the one the command added is refused,
            // with nothing applied. Locale case does not decide identity.
            if (outcome is MutationOutcome.Succeeded verified
                && !string.Equals(verified.Receipt.Touched[0].Locale, locale, StringComparison.OrdinalIgnoreCase)) {
                return ContractDispatchResult.Failed("The store answered a version in "
                    + verified.Receipt.Touched[0].Locale + " as the version it added in " + locale
                    + ". The outcome is uncertain: do not retry; refresh the item and inspect its versions.");
            }

            // Complete receives the first touched version on success, and the request reference
            // otherwise.
            var touched = (outcome as MutationOutcome.Succeeded)?.Receipt.Touched[0] ?? reference;
            return Complete(outcome, operation, null, touched, backend.BackendId);
        }

        /// <summary>
        /// The versions the target item carries in the language before an add. Null when the
        /// reading fails — the check is then omitted rather than guessed.
        /// </summary>
        static HashSet<VersionSelector> VersionsBefore(ContentBackend backend, ContentRef reference, string locale) {
            try {
                // A store with no browse surface also yields null, so the duplicate-version check
                // is skipped.
                return backend.Browse?.VersionsOf(reference, locale)?
                    .Select(version => version.Selector).ToHashSet();
            } catch (Exception) {
                // Any failed read yields null, never an empty set, which would wrongly claim no
                // versions existed.
                return null;
            }
        }

        /// <summary>
        /// Whether a create names its requested item id explicitly (Archive 3.7.3), and that id;
        /// without it the store keeps its own identity choice. The callers vet each store's
        /// declaration again before any command runs.
        /// </summary>
        static bool RequestedIdentityOf(EditOperation operation, out Guid requested) {
            // An id is requested only when the create marks it explicit. An unmarked Guid.Empty
            // means the store chooses the id.
            if (operation is CreateItemOperation create && create.RequestedItemIdWasExplicit) {
                requested = create.RequestedItemId;
                return true;
            }
            requested = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Only creates and copies carry a parent coordinate. Every other operation yields null.
        /// </summary>
        static ContentEditCoordinate ParentCoordinateOf(EditOperation operation) {
            return operation is CreateItemOperation create ? create.RequestedParentCoordinate
                : operation is CopyItemsOperation copy ? copy.TargetParentCoordinate
                : null;
        }

        /// <summary>
        /// Each case casts to the operation type that matches member. Any member not listed, not
        /// only deletes, reaches the default branch as a DeleteItemsOperation.
        /// </summary>
        Task<MutationOutcome> Dispatch(ContentBackend backend, ContentOperation member, EditOperation operation, ContentRef reference, RevisionToken expected) {
            var mutations = backend.Mutations;
            switch (member) {
                case ContentOperation.Create: {
                    var create = (CreateItemOperation)operation;
                    var typeKey = CreationTypeKeyOf(backend, reference.StoreId, create);
                    // An unknown creation type is returned as an Inapplicable rejection without
                    // calling the store.
                    if (typeKey == null) {
                        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
                            MutationOutcome.RejectionKind.Applicability, TypeNotFoundReason, null));
                    }
                    return mutations.CreateAsync(new ContentCreation(reference, typeKey, create.Name, null,
                        RequestedIdentityOf(create, out var requestedId) ? requestedId : (Guid?)null));
                }

                case ContentOperation.AddVersion: {
                    var create = (CreateItemOperation)operation;
                    // BranchId must be set for a language-version create, or this line throws.
                    var typeKey = StoreTypeKeyOf(backend, reference.StoreId, create.BranchId!.Value);
                    if (typeKey == null) {
                        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
                            MutationOutcome.RejectionKind.Applicability, "Branch template not found in the exact parent store.", null));
                    }
                    return mutations.CreateFromBranchAsync(new ContentBranchCreation(reference, typeKey, create.Name,
                        RequestedIdentityOf(create, out var requestedId) ? requestedId : (Guid?)null));
                }

                case ContentOperation.Copy: {
                    var copy = (CopyItemsOperation)operation;
                    // The copy's source is resolved here. The reference passed in is the target
                    // parent.
                    var source = ContractCoordinates.ToReference(_stores, copy.SourceCoordinate);
                    if (source == null) {
                        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
                            MutationOutcome.RejectionKind.Structural,
                            "This copy names no exact source coordinate.", null));
                    }
                    // The copy carries no expected revision; it is judged against the store's
                    // current state.
                    return backend.Mutations.CopyAsync(new ContentCopy(source, reference,
                        copy.Name, copy.CopyChildren));
                }

                case ContentOperation.Move: {
                    // A move names the target parent's exact coordinate, which must resolve
                    // before any command.
                    var move = (MoveItemsOperation)operation;
                    var destination = ContractCoordinates.ToReference(_stores, move.TargetParentCoordinate);
                    // An unresolvable destination is a Malformed rejection and sends no command.
                    if (destination == null) {
                        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
                            MutationOutcome.RejectionKind.Structural,
                            "This move names no exact target parent coordinate.", null));
                    }
                    // No requested name: the item keeps its own name.
                    return mutations.MoveAsync(new ContentMove(reference, expected, destination));
                }

                case ContentOperation.Rename:
                    return mutations.RenameAsync(new ContentRename(reference, expected, ((RenameItemOperation)operation).NewName));

                default:
                    // The operation's HardDelete flag is passed straight through to the store.
                    return mutations.DeleteAsync(new ContentDeletion(reference, expected, ((DeleteItemsOperation)operation).HardDelete));
            }
        }

        /// <summary>
        /// The store-internal type key for a native template identifier, looked up by identifier
        /// in the exact store. Null when the identifier is empty or names no type there.
        /// </summary>
        static string StoreTypeKeyOf(ContentBackend backend, string storeId, Guid nativeTypeId) {
            // An empty id, or a store with no type surface, yields null and never calls the
            // lookup.
            if (nativeTypeId == Guid.Empty || backend.Types == null) {
                return null;
            }
            var key = backend.Types.TypeKeyOf(storeId, nativeTypeId);
            // A blank key from the store counts as not found.
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }
    }
}
