/*
 * Routes editor operations to a content backend's contract ports: creating an item with its first
 * field values, saving a field value, and changing a page's composition. Each operation returns a
 * ContractDispatchResult that says whether it was done, refused or not handled. Saves and
 * composition edits look up a route binding that BindRoute or BindCompositionRouteAsync stored
 * earlier in the shared _bindings. They then resolve the backend that issued that route and check
 * the freshly loaded view before writing. Successful writes restate the operation (history,
 * receipts, title, focus), and some record the new revision in _chain, which UndoExpectationFor
 * reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    // The editor's seam into the store contracts. It decides, per operation, whether an edit is
    // dispatched through a port or left to the component's legacy save path, and it runs the
    // ports that exist.
    public sealed partial class ContractEditDispatcher
    {
        /// <summary>
        /// Creates a child of parent and writes its first field values in two mutations. The first
        /// is a create, from a branch template when branch is true and otherwise from the
        /// creation's type. The second is one save on the new item's editing view. All validation
        /// runs before the create. After the create, a failed write leads to an undo replay of the
        /// creation so that, where the store allows, nothing remains.
        /// </summary>
        private async Task<ContractDispatchResult> CreateWithInitialValuesAsync(
            ContentBackend backend, CreateItemOperation create, ContentRef parent,
            bool branch = false)
        {
            // typeKey is the key the create is issued with; describedTypeKey names the type whose
            // fields are described and validated. For a branch these differ: the create uses the
            // branch's store type key, while the fields come from the branch root's type. A
            // missing BranchId is passed on as Guid.Empty.
            var typeKey = branch
                ? StoreTypeKeyOf(backend, parent.StoreId, create.BranchId ?? Guid.Empty)
                : CreationTypeKeyOf(backend, parent.StoreId, create);
            var describedTypeKey = branch
                ? await BranchRootTypeKeyAsync(backend, parent, create.BranchId ?? Guid.Empty)
                : typeKey;
            // A backend without a Types port yields a null type, which fails below before anything
            // is created.
            ContentTypeView type = describedTypeKey == null
                ? null
                : backend.Types?.DescribeType(parent.StoreId, describedTypeKey);
            // Both are required: the create needs typeKey, and resolving and validating the values
            // needs the described type.
            if (typeKey == null || type == null)
            {
                return ContractDispatchResult.Failed(branch
                    ? "Branch template not found in the exact parent store."
                    : TypeNotFoundReason);
            }

            Dictionary<Guid, string> values;
            try
            {
                // Each initial-field key matches a field of the described type either by name,
                // ignoring case, or by FieldId when the key parses as a Guid. For example, "title"
                // matches a field named "Title". Resolve builds the field-id-to-value map from
                // these matches, and a rejection it raises as ArgumentException is returned as the
                // failure text.
                values = CreateItemInitialFields.Resolve(create.InitialFields,
                    key => type.Fields.Where(field =>
                            string.Equals(field.Name, key, StringComparison.OrdinalIgnoreCase)
                            || (Guid.TryParse(key, out Guid id) && field.FieldId == id))
                        .Select(field => field.FieldId));
            }
            catch (ArgumentException rejected)
            {
                return ContractDispatchResult.Failed(rejected.Message);
            }

            // Three refusals run in order before the create: link fields carried in the values,
            // value validation against the type, and the editing route. Each returns early, so a
            // refusal here never leaves an item behind.
            var carryingLink = StoreSetLinkInitialFieldRefusal(type, values.Keys);
            if (carryingLink != null)
            {
                return ContractDispatchResult.Failed(carryingLink + " Nothing was created.");
            }

            string refusalMessage = EditService.ValidateInitialFieldValues(
                parent.StoreId, type, values);
            if (refusalMessage != null)
            {
                return ContractDispatchResult.Failed(refusalMessage);
            }

            // The route is decided for a Save over the kinds of the fields that carry values. A
            // non-contract answer refuses before creating, rather than creating an item whose
            // values could not then be written.
            EditingRouteDecision writesRoute = ContractEditingRoute.Decide(
                backend, ContentOperation.Save, values.Keys.Select(id => type.Field(id).Kind));
            if (!writesRoute.IsContract)
            {
                return ContractDispatchResult.Failed("This store cannot write these first values on its editing contract ("
                                                     + writesRoute.Reason + "); nothing was created.");
            }

            // A specific identity is passed only when RequestedIdentityOf reports one was asked
            // for; otherwise null goes to the store.
            Guid? identity = RequestedIdentityOf(create, out Guid askedForIdentity)
                ? askedForIdentity
                : (Guid?)null;
            MutationOutcome outcome = branch
                ? await backend.Mutations.CreateFromBranchAsync(
                    new ContentBranchCreation(parent, typeKey, create.Name, identity)).ConfigureAwait(false)
                : await backend.Mutations.CreateAsync(
                    new ContentCreation(parent, typeKey, create.Name, null, identity)).ConfigureAwait(false);
            // A create that did not succeed is completed with its own outcome; no write or
            // rollback is attempted.
            if (outcome is not MutationOutcome.Succeeded success)
            {
                return Complete(outcome, create, null, parent, backend.BackendId);
            }

            MutationReceipt creation = success.Receipt;
            // The first touched reference is taken as the created item and is the one loaded,
            // notified and rolled back.
            ContentRef created = creation.Touched[0];
            string refused = null;
            MutationReceipt saving = null;
            try
            {
                // The values are written through a freshly loaded editing view. A missing view, a
                // missing revision or a non-editable view sets refused instead of throwing, so the
                // rollback path below still runs.
                EditingView recreated = await backend.Editable.LoadForEditingAsync(created)
                    .ConfigureAwait(false);
                if (recreated == null || recreated.Revision == null || !recreated.CanEdit)
                {
                    refused = recreated?.ReadOnlyReason
                        ?? "the store answered no editable view of the created item";
                }
                else
                {
                    var writes = new List<KeyValuePair<string, string>>();
                    foreach (KeyValuePair<Guid, string> entry in values)
                    {
                        // A field is looked up in the editing view by id first, then by the
                        // described type's field name. The first field found neither way stops the
                        // loop, and then no values are written at all.
                        string fieldName = recreated.Field(entry.Key)?.Name
                            ?? recreated.Field(type.Field(entry.Key).Name)?.Name;
                        if (fieldName == null)
                        {
                            refused = "the created item's editing view does not list the field "
                                      + type.Field(entry.Key).Name;
                            break;
                        }
                        writes.Add(new KeyValuePair<string, string>(fieldName, entry.Value));
                    }
                    if (refused == null)
                    {
                        // All values go in one FieldPatch against the view's revision. The save
                        // therefore either yields a receipt for all of them or sets refused from
                        // the outcome text.
                        MutationOutcome valuesOutcome = await backend.Editable.SaveAsync(
                            recreated.Reference, new FieldPatch(writes),
                            recreated.Revision).ConfigureAwait(false);
                        if (valuesOutcome is MutationOutcome.Succeeded written)
                        {
                            saving = written.Receipt;
                        }
                        else
                        {
                            refused = OutcomeText(valuesOutcome);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Any exception during loading or saving becomes refused text, so the rollback
                // path runs instead of the exception propagating.
                refused = error.Message;
            }

            // On success, both history steps (the creation and the save) are paired with the
            // save's new revision. The write receipt, replay chain and change notice all follow
            // the save rather than the creation.
            if (saving != null)
            {
                RevisionToken written = saving.NewRevision;
                ContractHistory.StampMany(create, new[]
                {
                    new ContractHistoryStep(creation, written),
                    new ContractHistoryStep(saving, written)
                }, backend.BackendId, ContentOperation.Create);
                create.ContentWriteReceipt = ToWriteReceipt(saving, saving.Touched[0], false);
                // Records the saved revision for the touched item in the shared replay chain,
                // which UndoExpectationFor later reads.
                _chain.Record(saving.Touched[0], saving.NewRevision, null);
                _changes?.Notify(new ChangeNotice(
                    created, ContentChangeKind.Saved, backend.BackendId));
                StampStructuralResult(create, creation, null, null);
                return ContractDispatchResult.Ok();
            }

            // The item exists without its first values. Removing it restores the editor to its
            // opened state; when the removal itself is refused the operation stands as what
            // partially happened, with its real receipt.
            MutationOutcome rolledBack = null;
            // Rollback replays the creation receipt through the Undo port. With no Undo port, or
            // when the replay throws, rolledBack stays null and counts as not rolled back.
            try
            {
                if (backend.Undo != null)
                {
                    rolledBack = await backend.Undo.ReplayAsync(creation).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                rolledBack = null;
            }

            // Only a Succeeded replay counts as a rollback; the failure then reports that nothing
            // remains.
            if (rolledBack is MutationOutcome.Succeeded)
            {
                return ContractDispatchResult.Failed(
                    "The item's first values could not be written (" + refused
                    + "); the created item was removed again and nothing remains.");
            }

            // When rollback fails, the operation is stamped with the creation alone and its
            // receipt points at the created item, so its history matches what exists. The failure
            // text adds the replay's outcome only when a replay actually answered.
            create.HistoryUnavailableReason =
                "The item was created but its first values were not written, and removing it "
                + "again failed. Review the item; do not repeat this operation.";
            ContractHistory.Stamp(create, creation, backend.BackendId, null);
            create.ContentWriteReceipt = ToWriteReceipt(creation, created, false);
            StampStructuralResult(create, creation, null, null);
            return ContractDispatchResult.Failed(
                "The item was created, but its first values could not be written (" + refused
                + ") and removing it again failed"
                + (rolledBack == null ? "" : " (" + OutcomeText(rolledBack) + ")")
                + ". Review the item before retrying.");
        }

        /// <summary>
        /// stores and bindings are required; changes and extensions may be null. A new
        /// ContractReplayChain is built when no chain is supplied.
        /// </summary>
        public ContractEditDispatcher(IContentStores stores, ContractRouteBindings bindings,
            IContentChanges changes = null, ContractReplayChain chain = null,
            IContentExtensions extensions = null)
        {
            _stores = stores ?? throw new ArgumentNullException(nameof(stores));
            _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
            _changes = changes;
            _extensions = extensions;
            _chain = chain ?? new ContractReplayChain(4096, null, null, null);
        }

        // The Undo verb that was issued against this item keeps the answer it carries unless a
        // successor applied here to the same page since the issue moved the agreement past it —
        // then the remembered successor answer is the one that applies.
        internal string UndoExpectationFor(ContentEditCoordinate coordinate, string issued)
        {
            // A blank issued revision is returned unchanged. So is any revision whose page cannot
            // be resolved, and any case where resolving or reading the chain throws: the issued
            // value is always the fallback.
            if (string.IsNullOrWhiteSpace(issued))
            {
                return issued;
            }

            try
            {
                // When the page resolves, the answer is whatever the chain's expectation holds for
                // that page and the issued token.
                ContentRef page = ContractCoordinates.ToReference(_stores, coordinate);
                return page == null
                    ? issued
                    : _chain.Expectation(page, RevisionToken.From(issued)).Value;
            }
            catch
            {
                return issued;
            }
        }

        // Runs when the editing view of an item is produced, routed or not: the dispatcher
        // decides, per save and per apply, which door the write went through.
        public EditingRouteDecision BindRoute(EditingView view, string itemName = null)
        {
            // The decision is made for Save on the store resolved from the view's reference. It is
            // stored in _bindings with the view, so that TrySaveFieldAsync can later find it by
            // page and revision, and it is also returned to the caller.
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            EditingRouteDecision decision =
                ContractEditingRoute.Decide(_stores.Resolve(view.Reference),
                    ContentOperation.Save);
            _bindings.Bind(view, decision, itemName);
            return decision;
        }

        /// <summary>
        /// Public entry point for field saves; it forwards unchanged to TrySaveFieldAsync.
        /// </summary>
        public Task<ContractDispatchResult> TrySaveAsync(EditOperation operation, bool undo, bool redo)
            => TrySaveFieldAsync(operation, undo, redo);

        // Saving a field value against a store's editing port. A save bound to a route goes
        // through the item's addressed version and the agreement; a save on a route that is not
        // on its contract is refused rather than executed on the legacy save path.
        private async Task<ContractDispatchResult> TrySaveFieldAsync(
            EditOperation operation, bool undo, bool redo)
        {
            // Only field edits are handled, and only when they are not undo or redo; everything
            // else returns NotHandled.
            if (operation is not EditFieldOperation field)
            {
                return ContractDispatchResult.NotHandled;
            }

            if (undo || redo)
            {
                // Undo and redo do not value-save.
                return ContractDispatchResult.NotHandled;
            }

            // A field save without an expected revision throws instead of returning a failure.
            if (string.IsNullOrWhiteSpace(operation.ExpectedRevision))
            {
                throw new ContentRevisionRequiredException();
            }

            ContentRef page;
            try
            {
                // A coordinate conversion that throws ArgumentException is treated like an
                // unresolved page and refused, naming the store from the coordinate when one is
                // present.
                page = ContractCoordinates.ToReference(_stores, operation.ExpectedCoordinate);
            }
            catch (ArgumentException)
            {
                page = null;
            }

            if (page == null)
            {
                return ContractDispatchResult.Failed(
                    NoStoreRefusal(operation.ExpectedCoordinate?.Item.StoreId, "saved"));
            }

            var requestedRevision = RevisionToken.From(operation.ExpectedRevision);

            // The binding is found by page and requested revision. With no binding, the save goes
            // down the sessionless path. A binding that is off contract is refused rather than
            // returned as NotHandled.
            ContractRouteBinding binding = _bindings.Find(page, requestedRevision);
            if (binding == null)
            {
                return await TrySessionlessSaveAsync(field, page, requestedRevision)
                    .ConfigureAwait(false);
            }
            if (!binding.Decision.IsContract)
            {
                return ContractDispatchResult.Failed(NotOnContractRefusal(binding.Decision.Reason));
            }

            // From here on, the binding's own reference replaces the resolved page, and the
            // backend is the one that issued the route, not one resolved anew.
            page = binding.Reference;
            ContentBackend backend = _stores.FindIssuer(binding.Route.BackendId);
            if (backend == null)
            {
                return ContractDispatchResult.Failed(
                    "The backend that answered this item is no longer available. Reload the item before editing it again.");
            }

            (EditingView view, string failure) =
                await ViewForSaveAsync(backend, page, requestedRevision).ConfigureAwait(false);
            // The view is loaded for the requested revision; when it is null, the failure text
            // that came with it is returned.
            if (view == null)
            {
                return ContractDispatchResult.Failed(failure);
            }

            // A name the view does not list routes to the system-field save. That path receives
            // the binding's item name lazily, plus whether the view's schema fingerprint differs
            // from the one the route was bound with.
            var fieldName = FieldNameOf(field, view);
            if (fieldName == null)
            {
                // A field the editing view does not list by name is saved as a system field.
                return await TrySystemFieldSaveAsync(
                    field, backend, view, page, requestedRevision,
                    () => binding.ItemName,
                    schemaMoved: !string.Equals(view.Route.SchemaFingerprint,
                        binding.Route.SchemaFingerprint, StringComparison.Ordinal))
                    .ConfigureAwait(false);
            }

            // The checks before writing run in this order: link-field refusal, the carried-field
            // check on the patch, editability, schema fingerprint, canonical form and media. Each
            // returns a failure with nothing written.
            string linkRefusal = StoreSetLinkSaveRefusal(backend, view, fieldName);
            if (linkRefusal != null)
            {
                return ContractDispatchResult.Failed(linkRefusal + " Nothing was written.");
            }

            var patch = FieldPatch.Set(fieldName, field.Value);
            string carriedRefusal = FieldCarried(backend, view, fieldName, patch);
            if (carriedRefusal != null)
            {
                return ContractDispatchResult.Failed(carriedRefusal);
            }
            if (!view.CanEdit)
            {
                return ContractDispatchResult.Failed(view.ReadOnlyReason);
            }

            // The fingerprints are compared ordinally, so any difference at all between the bound
            // route and the current view refuses the save.
            if (!string.Equals(view.Route.SchemaFingerprint, binding.Route.SchemaFingerprint,
                    StringComparison.Ordinal))
            {
                return ContractDispatchResult.Failed(SchemaMovedRefusal);
            }

            FieldValue writtenField = view.Field(fieldName);
            {
                // The field value's form is checked against the field as the view lists it; a
                // non-null text is the refusal.
                string carriedForm = CanonicalFieldWire.Refusal(field, writtenField);
                if (carriedForm != null)
                {
                    return ContractDispatchResult.Failed(carriedForm);
                }

                // A media field names media that lives outside the store: a kind the field does
                // not configure, or a selection the store was not authorized to name, is refused
                // here.
                string mediaRefusal = ContractMediaFieldCheck.Refusal(
                    backend, page, writtenField, fieldName, field.Value);
                if (mediaRefusal != null)
                {
                    return ContractDispatchResult.Failed(mediaRefusal);
                }

                // A save is checked again on every view it is retried against: the item must
                // still be editable, its schema unchanged and the field carried.
                FieldSaveUnderRule ruled = await SaveFieldUnderRuleAsync(
                    backend, page, fieldName, field, patch,
                    requestedRevision, view, binding.ItemName,
                    again => !again.CanEdit
                        ? again.ReadOnlyReason
                        : !string.Equals(again.Route.SchemaFingerprint, binding.Route.SchemaFingerprint,
                            StringComparison.Ordinal)
                            ? SchemaMovedRefusal
                            : FieldCarried(backend, again, fieldName, patch))
                    .ConfigureAwait(false);
                // A refusal from any attempt ends the save as a failure.
                if (ruled.Refusal != null)
                {
                    return ContractDispatchResult.Failed(ruled.Refusal);
                }

                // The field is re-read from the view the save ended on, so Complete gets its
                // current kind and canonical value. The fence falls back to the requested revision
                // when the save reports none.
                FieldValue rereadField = ruled.View.Field(fieldName);
                ContractDispatchResult conversation = Complete(
                    ruled.Outcome, operation, field, ruled.WrittenAt, backend.BackendId,
                    rereadField?.Kind, fieldName, binding.ItemName,
                    rereadField?.CanonicalValue, fencedOn: ruled.FencedOn ?? requestedRevision);
                // The judged save state is recorded after the result is built, and the result is
                // returned unchanged.
                StateJudgedSave(field, ruled, requestedRevision);
                return conversation;
            }
        }

        // Binds the composition route of a page at a persisted version; a page the store
        // answers no composition for stays on the legacy route.
        public async Task<EditingRouteDecision> BindCompositionRouteAsync(
            string storeId, Guid itemId, string locale, int version,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A store not on the composition contract gets its decision back without any load or
            // binding.
            ContentBackend backend = _stores.Resolve(storeId);
            EditingRouteDecision decision = ContractEditingRoute.DecideComposition(backend);
            if (!decision.IsContract)
            {
                return decision;
            }

            // The page is read at the selector the store gives for the persisted version, not at a
            // draft.
            var readRef = new ContentRef(storeId, itemId, locale, backend.Editable.SelectorForPersistedVersion(version));
            CompositionView composition =
                await backend.Composition.LoadCompositionAsync(readRef, cancellationToken)
                    .ConfigureAwait(false);
            // Without a revision the page stays legacy. The reason is the load's absence when no
            // composition came back, and otherwise the composition's read-only reason.
            if (composition?.Revision == null)
            {
                return EditingRouteDecision.Legacy(composition == null
                    ? "the backend answered no composition for this page"
                    : composition.ReadOnlyReason);
            }

            // The binding records the reference, revision and layer that the store answered, which
            // FindComposition later matches by page and revision.
            _bindings.BindComposition(composition.Reference, composition.Revision,
                composition.Layer, decision, backend.BackendId);
            return decision;
        }

        // The composition contract's editor port.
        public async Task<ContractDispatchResult> TryCompositionAsync(
            EditOperation operation, bool undo, bool redo)
        {
            // Undo and redo are not handled here. Duplicates take their own path; otherwise only
            // verbs listed in CompositionOperations continue.
            if (undo || redo)
            {
                return ContractDispatchResult.NotHandled;
            }

            // Duplicate is dispatched on its own.
            if (operation is DuplicateComponentsOperation duplicate)
            {
                return await TryDuplicateAsync(duplicate).ConfigureAwait(false);
            }

            ContentOperation? verb = ContractEditingRoute.PilotOperationOf(operation)
                                     ?? OwnedContentRemovalOf(operation);
            if (verb == null || !CompositionOperations.Contains(verb.Value))
            {
                return ContractDispatchResult.NotHandled;
            }

            // Unlike field saves, an unresolvable page or a missing revision returns NotHandled
            // rather than a failure or an exception.
            ContentRef page = ContractCoordinates.ToReference(_stores, operation.ExpectedCoordinate);
            if (page == null || string.IsNullOrWhiteSpace(operation.ExpectedRevision))
            {
                return ContractDispatchResult.NotHandled;
            }

            var requestedRevision = RevisionToken.From(operation.ExpectedRevision);

            ContractRouteBinding binding = _bindings.FindComposition(page, requestedRevision);
            // When no binding exists, add, remove, move and paste try to obtain a route through
            // ContentMakingAddRouteAsync. Its refusal ends with a verb-specific suffix, for
            // example "Nothing was removed." for a remove.
            bool remade = binding == null &&
                          verb.Value is ContentOperation.CompositionAdd
                              or ContentOperation.CompositionRemove
                              or ContentOperation.CompositionMove
                              or ContentOperation.CompositionPaste;
            if (remade)
            {
                (binding, string makingAdd) = await ContentMakingAddRouteAsync(page,
                    verb.Value == ContentOperation.CompositionRemove
                        ? "Nothing was removed."
                        : verb.Value == ContentOperation.CompositionPaste
                            ? "Nothing was pasted."
                            : verb.Value == ContentOperation.CompositionMove
                                ? "Nothing was moved."
                                : "Nothing was added.").ConfigureAwait(false);
                if (makingAdd != null)
                {
                    return ContractDispatchResult.Failed(makingAdd);
                }
            }

            // Still no binding, or a binding off contract, leaves the operation unhandled.
            if (binding == null || !binding.Decision.IsContract)
            {
                return ContractDispatchResult.NotHandled;
            }

            ContentBackend backend = _stores.FindIssuer(binding.Route.BackendId);
            // A backend with no Composition port, or one whose capabilities do not support the
            // verb, is also left unhandled.
            if (backend?.Composition == null || !backend.Capabilities.Supports(verb.Value))
            {
                return ContractDispatchResult.NotHandled;
            }

            // The template of an added component's datasource must belong to the page's store,
            // addressed by type key.
            string datasourceTypeKey = null;
            if (verb.Value == ContentOperation.CompositionAdd)
            {
                // The datasource template id is resolved to a type key in the binding's store; an
                // add with no creation intent passes Guid.Empty.
                datasourceTypeKey = StoreTypeKeyOf(backend, binding.Reference.StoreId,
                    ((AddComponentOperation)operation).DatasourceCreationIntent?.Creation.TemplateId ?? Guid.Empty);
            }
            // An add whose template gives no key is completed as a validation rejection rather
            // than dispatched.
            if (verb.Value == ContentOperation.CompositionAdd && datasourceTypeKey == null)
            {
                return Complete(new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation, TypeNotFoundReason), operation,
                    null, binding.Reference, backend.BackendId);
            }

            // A paste names its sources by store: every distinct one is resolved to a contract
            // reference up front, and a set that spans more than one store is refused before
            // anything is written.
            IReadOnlyList<CompositionPasteSource> pasteSources = null;
            if (verb.Value == ContentOperation.CompositionPaste)
            {
                // Null from PasteSourcesOf means the clipboard is on another store or cannot be
                // resolved; the paste is refused with nothing written.
                pasteSources = PasteSourcesOf((PasteComponentsOperation)operation, binding.Reference);
                if (pasteSources == null)
                {
                    return ContractDispatchResult.Failed(PasteFromAnotherStoreRefusal);
                }
            }

            // Component removal carries the page's source datasources as deletion expectations;
            // each must name the item the page still mounts.
            if (operation is RemoveComponentsOperation removal &&
                removal.DatasourceDeletes is { Count: > 0 })
            {
                // This check runs only when the removal lists at least one datasource delete; a
                // refusal stops the removal.
                string refusal = await OwnedContentRemovalRefusalAsync(backend, binding.Reference, removal).ConfigureAwait(false);
                if (refusal != null)
                {
                    return ContractDispatchResult.Failed(refusal);
                }
            }

            MutationOutcome outcome;
            ContentRef writtenAt = binding.Reference;
            string fencedOn = null;
            CompositionHistory note = null;
            // When the operation carries a composition base, the write goes through
            // ComposeUnderRuleAsync. That call can refuse, report that nothing is left, or return
            // an outcome along with the written-at reference, fence and history note. Otherwise
            // the write is dispatched directly at the binding's reference and layer, fenced on the
            // requested revision.
            CompositionBase pageOrder = CompositionBaseOf(operation);
            if (pageOrder != null)
            {
                ComposedUnderRule composed = await ComposeUnderRuleAsync(
                    backend, verb.Value, operation, binding,
                    pageOrder, datasourceTypeKey, pasteSources).ConfigureAwait(false);
                if (composed.Refusal != null)
                {
                    return ContractDispatchResult.Failed(composed.Refusal);
                }
                if (composed.IsNothingLeft)
                {
                    // A composition with nothing left to apply is completed on its own path with
                    // the requested revision, not as a mutation outcome.
                    return CompleteNothingLeft(operation, composed.WrittenAt,
                        composed.FencedOn, requestedRevision.Value);
                }
                outcome = composed.Outcome;
                writtenAt = composed.WrittenAt;
                fencedOn = composed.FencedOn?.Value;
                note = composed.Note;
            }
            else
            {
                outcome = await Dispatch(backend.Composition, verb.Value, operation, binding.Reference,
                        requestedRevision, binding.Layer, datasourceTypeKey, null, null, null,
                        pasteSources)
                    .ConfigureAwait(false);
            }

            // Every outcome passes through Complete; the fence is the one the compose step
            // reported, when present, and otherwise the requested revision.
            ContractDispatchResult dispatched =
                Complete(outcome, operation, null, writtenAt, backend.BackendId,
                    null, null, null, null, fencedOn: fencedOn != null
                        ? RevisionToken.From(fencedOn)
                        : requestedRevision);

            if (outcome is MutationOutcome.Succeeded succeeded)
            {
                // Set only on success. On the direct-dispatch path note is still null, so
                // CompositionHistory is cleared.
                operation.CompositionHistory = note;
                // A page making a component saves the placement it was made at; a paste
                // additionally reselects what it pasted.
                StampCreatedPlacement(operation, succeeded.Receipt.Placement);
                if (operation is PasteComponentsOperation pasted)
                {
                    StampPasted(pasted, succeeded.Receipt.Placements);
                }
                // The fenced-write state is recorded after the placements are stamped, with the
                // compose fence when present and the requested revision.
                StateFencedWrite(operation, fencedOn, requestedRevision.Value);
            }

            return dispatched;
        }

        // The ordered sources a paste copies from: the copied components are addressed within
        // the store their clipboard page lives on, which is the page itself unless the clipboard
        // names another page in the same store. A clipboard on another store, or one that cannot
        // be resolved, is refused: a paste copies within a store.
        private IReadOnlyList<CompositionPasteSource> PasteSourcesOf(PasteComponentsOperation paste,
            ContentRef page)
        {
            // The sources default to the page itself. A clipboard is consulted only when its id
            // parses, is not Guid.Empty and differs from the page's item.
            ContentRef sourcePage = page;
            ItemDescriptor clipboard = paste.SourcePageItem;
            if (clipboard != null
                && Guid.TryParse(clipboard.Id, out Guid clipboardId)
                && clipboardId != Guid.Empty
                && clipboardId != page.ItemId)
            {
                // A clipboard naming a database other than the page's store returns null; a blank
                // database is accepted as the page's store.
                if (!string.IsNullOrWhiteSpace(clipboard.Database)
                    && !string.Equals(clipboard.Database, page.StoreId, StringComparison.Ordinal))
                {
                    return null;
                }

                // The clipboard page is addressed in the page's store, using the clipboard's
                // language or, when that is blank, the page's locale. Example: a clipboard with
                // blank Language on a page in locale "en" resolves in "en".
                var reference = new ContentEditCoordinate(new ContentItemAddress(page.StoreId, clipboardId),
                    string.IsNullOrWhiteSpace(clipboard.Language) ? page.Locale : clipboard.Language,
                    clipboard.Version);
                ContentRef referenced = ContractCoordinates.ToReference(_stores, reference);
                if (referenced == null)
                {
                    return null;
                }
                sourcePage = referenced;
            }

            // Blank ids are dropped and duplicates are removed ignoring case, keeping the first
            // one seen and the original order. For example, ids "a", "A", "" and "b" give the
            // sources "a" and "b".
            return paste.SourceComponentIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => new CompositionPasteSource(sourcePage, id))
                .ToList();
        }

        // A paste's operation carries the pasted components: their instance keys, the first
        // one as focus, and a title restated from the pasted components' own names.
        internal static void StampPasted(PasteComponentsOperation paste,
            IReadOnlyList<PlacedComponent> placements)
        {
            // With no placements the paste keeps its existing ids, focus and title.
            if (placements == null || placements.Count == 0)
            {
                return;
            }
            paste.ComponentIds = placements.Select(placed => placed.InstanceKey).ToList();
            paste.Focus = placements[0].InstanceKey;
            // A placement without a display name is listed as "component"; for example, "Hero" and
            // an unnamed one give "Paste Hero, component".
            paste.Title = "Paste " + string.Join(", ", placements.Select(placed =>
                string.IsNullOrWhiteSpace(placed.DisplayName) ? "component" : placed.DisplayName));
        }

        // An added component is restated under the placement's instance key, the key every
        // later order addresses the component by.
        internal static void StampCreatedPlacement(EditOperation operation, PlacedComponent placement)
        {
            // Only an add with a placement is restated; every other operation is left as it is.
            if (placement == null || operation is not AddComponentOperation add)
            {
                return;
            }
            add.ComponentId = placement.InstanceKey;
            // A blank display name keeps the component name the add already had.
            if (!string.IsNullOrWhiteSpace(placement.DisplayName))
            {
                add.ComponentName = placement.DisplayName;
            }

            // The title falls back to "Create component" when no name is known, and focus moves to
            // the new instance key.
            operation.Title = "Create " + (add.ComponentName ?? "component");
            operation.Focus = placement.InstanceKey;
        }
    }
}
