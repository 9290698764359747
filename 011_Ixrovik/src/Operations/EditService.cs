using Ixrovik.ComponentProviders;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Providers;
using Ixrovik.Security;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Provides editing capabilities for items in the database
    /// </summary>
    public partial class EditService
    {
        #region Fields

        /// <summary>
        /// Cache invalidator, resolved lazily from the unified service locator.
        /// </summary>
        Ixrovik.Changes.IContentCacheInvalidator _cacheInvalidator;

        internal const string DatasourceAddUndoUnavailableReason =
            "Undo is unavailable without provider-owned proof of the exact restored layout preimage and created-leaf deletion under its declared guarantee.";
        internal const string DatasourceAddRedoUnavailableReason =
            "Redo is unavailable for a datasource-bearing component add because no native absence or ABA fence was captured.";
        internal const string DatasourceAddUncertainReason =
            "Component and datasource creation is incomplete or uncertain. Do not retry; inspect the exact page and datasource coordinates.";
        internal const string DatasourceAddStoreVersioningMismatchReason =
            "The datasource creation intent's store versioning claim contradicts the owning store's capability set; nothing was dispatched.";
        const string PositionedMoveReason =
            "Positioned moves also change sibling sort order and require per-item expectations.";
        internal const string PasteOnContentCopyingStoreReason =
            "This page's store makes the content of a copied component itself, so a pasted copy could not be taken back completely on undo, and the store declares no paste of its own. Nothing was pasted.";

        /// <summary>
        /// Contract dispatcher (resolved from the unified service locator),
        /// with the DI pin for a dispatcher received wholesale.
        /// </summary>
        ContractEditDispatcher _contractDispatcher;
        ContractDispatcherPin _contractDispatcherPin;

        const string ChildrenUnavailable =
            "The parent's children could not be listed by its store, so the name could not be checked.";
        const string IdUncheckable =
            "The parent store could not be asked whether the requested item ID is taken.";

        internal const string CreatedGraphRedoUnavailableReason =
            "Redo is unavailable for receipt-backed graph creation: repeating the copy or branch expansion would create a new graph with new identities and a new receipt, not restore the undone one.";
        internal const string CreatedGraphUncertainCopyReason =
            "Not undoable: the graph copy was dispatched without a complete provider receipt, so the created nodes cannot be identified exactly.";
        internal const string CreatedGraphUncertainCreateReason =
            "Not undoable: the branch creation was dispatched without a complete provider receipt, so the created nodes cannot be identified exactly.";
        internal const string CreatedGraphIdentityMismatchReason =
            "Not undoable: the persisted operation identities do not agree with its graph receipt.";
        internal const string CreatedGraphUndoUndeclaredReason =
            "Undo is unavailable because the creation store no longer publishes the created-graph writer.";

        private readonly EditSessions _editSessions;
        private readonly EditOperationSqlStore _store;
        private readonly Ixrovik.ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;
        private readonly Ixrovik.Agents.AgentOrchestrator _agentOrchestrator;
        private readonly Ixrovik.ITraceLog _traceLog;
        private readonly Ixrovik.IxrovikSettings _ixrovikSettings;
        private readonly IEnumerable<Ixrovik.Export.IItemExportFilter> _exportFilters;
        private readonly LongRunningOperationExecutor _longRunningExecutor;
        private readonly LinkDatabaseQueryService _linkDatabaseQueryService;
        private readonly Ixrovik.Content.IPublishEditor _publishEditor;
        private readonly Ixrovik.Users.IActingSubjectAccessor _actingSubjects;
        private readonly Ixrovik.Services.AgentOperationGate _agentOperationGate;
        private readonly IContentStoreRegistry _contentStores;
        private readonly Ixrovik.Content.Contracts.IContentStores _contentRegistry;
        private readonly Ixrovik.Content.Contracts.IContentExtensions _extensions;
        private readonly LookupSourceResolver _lookupSourceResolver;
        private readonly Ixrovik.ComponentConversion.ComponentConversionExecutor _conversionExecutor;

        private const string DisplacedValueUnreported =
            "The store did not report the value this edit replaced, so the edit cannot be undone.";
        private const string CreateTargetNotFound = "Template not found";
        internal const string LegacyRowNotReplayedReason =
            "This change was recorded by the old editing route and its store does not replay it, so it is available for audit only.";
        private const string Members13RedoUnavailable =
            "Redo is unavailable: the store that made this change no longer serves it on the route that made it.";
        private const string Members14RedoUnavailable =
            "Redo is unavailable: the store that made this copy no longer serves it on the route that made it.";
        private const string PositionedCloneRedoUnavailable =
            "Redo is unavailable: the store that made these clones no longer serves them on the route that made them.";
        internal const string DeleteUndoNotRequestedReason =
            "Not undoable: undo was not enabled for this delete.";
        internal const string ReceiptRowUndoUnavailableReason =
            "Undo is unavailable because the creation store does not delete through its editing contract; nothing was changed.";
        internal const string UploadRedoUnavailableReason =
            "Redo is unavailable: the medium was deleted by the undo, and a new upload would be a new medium.";
        internal const string UploadUnfencedReason =
            "Not undoable: the store named no revision for the medium when it was made, so a change made to it since cannot be told apart; delete the medium instead. Nothing was deleted.";

        /// <summary>
        /// Invalidates an item's cached entries, so a cache does not serve its old record
        /// or location.
        /// </summary>
        private void InvalidateCachedItem(string storeId, Guid itemId)
        {
            CacheInvalidator.InvalidateItem(storeId, itemId);
        }

        internal Ixrovik.Changes.IContentCacheInvalidator CacheInvalidator
        {
            get
            {
                return _cacheInvalidator ?? (_cacheInvalidator =
                    Content.NativeAdapterAccess.Resolve<Ixrovik.Changes.IContentCacheInvalidator>(null, "Content cache invalidation"));
            }
            set
            {
                _cacheInvalidator = value;
            }
        }

        /// <summary>
        /// Content Tree's commands send what the presentation object named without saying
        /// which kind it was, and the path under a branch is asserted too — and either
        /// bundled-in assertion is over the same wire text a forgery could use to make an
        /// ordinary template or item parent persist over a branch's markers. Infer the meaning
        /// from the store's own answer instead, so only a branch item that really is one is
        /// expanded, recorded and number-linked. An explicitly stated branch id is kept, as is
        /// a template the store itself confirms is a template.
        /// </summary>
        private void InferInsertOptionBranch(CreateItemOperation operation, string storeId)
        {
            // Nothing is inferred when a branch id is already stated, when there is no template id
            // to test, or when no store is named. In each of these cases the create keeps exactly
            // what it was sent.
            if (operation == null
                || operation.BranchId.GetValueOrDefault() != Guid.Empty
                || operation.TemplateId == Guid.Empty
                || string.IsNullOrWhiteSpace(storeId))
            {
                return;
            }

            // A template the store itself confirms stays a template.
            if (CreateTypeOf(storeId, operation.TemplateId) != null)
            {
                return;
            }

            // The id is only moved into BranchId when the store itself answers that it is a branch
            // item. Wire text alone never turns a create into a branch expansion.
            if (this.IsStoreBranchItem(storeId, operation.TemplateId))
            {
                operation.BranchId = operation.TemplateId;
            }
        }

        /// <summary>
        /// Whether creates into <paramref name="storeId"/> are delegated through the contract
        /// dispatcher and a branch expansion may travel that route; false keeps the native
        /// expansion, so an unconfigured store loses nothing. A store whose own backend gives
        /// no <see cref="ContentOperation.CreateFromBranch"/> is left on its native expansion too,
        /// so the label can never claim a capability the store did not itself name.
        /// </summary>
        private bool QualifiesBranchCreate(string storeId)
        {
            // Without a dispatcher no create can be delegated, so the native expansion is kept.
            if (ContractDispatcher == null)
            {
                return false;
            }

            var owner = OwnBackendOf(storeId);
            // Both conditions must hold: the store's own backend accepts mutations, and it names
            // CreateBranch among its capabilities. A backend with mutations but without that
            // capability stays native.
            return owner?.Mutations != null
                && owner.Capabilities.Supports(ContentOperation.CreateFromBranch);
        }

        /// <summary>
        /// Whether a create has to be re-attempted as a branch expansion when its row is
        /// replayed: receipt-backed (never the native replay path) with its own parent in hand
        /// and a non-empty root identity to restate. False for every other create, on any
        /// unconfigured store, and for rows from a release that never recorded a parent: those
        /// keep the native replay, whose parent was recorded for them.
        /// </summary>
        internal static bool RedoesAsABranchReExpansion(CreateItemOperation create)
        {
            // The root identity checked here is the one a redo must restate. When the caller
            // supplied an id explicitly, that id is used; otherwise the id the create produced is
            // used. If the chosen one is empty there is nothing to restate, so the row keeps the
            // native replay.
            return create != null
                && create.BranchId.GetValueOrDefault() != Guid.Empty
                && create.RequestedParentCoordinate != null
                && ContractHistory.IsContractRow(create)
                && (create.RequestedItemIdWasExplicit ? create.RequestedItemId : create.ItemId) != Guid.Empty;
        }

        /// <summary>
        /// Restate the grant a branch expansion's receipt carries — the identity the created
        /// root had when its receipt was captured — so re-running the expansion provisions an
        /// identical tree rather than inventing one. A later fresh create turns the restated
        /// grant off (the change stands, or the row was re-homed); undoing the receipt'd row
        /// recaptures it anyway. A row whose receipt names no root grants nothing.
        /// </summary>
        private static void PrepareBranchRedo(EditOperation operation)
        {
            var create = operation as CreateItemOperation;
            // An explicit RequestedItemId is already a grant, so it is left untouched. This also
            // makes a second call a no-op.
            if (create == null || !RedoesAsABranchReExpansion(create)
                || create.RequestedItemIdWasExplicit)
            {
                return;
            }

            // The root's receipt identity becomes an explicit request. A re-expansion then
            // provisions the same root id instead of minting a new one.
            create.RequestedItemId = create.ItemId;
            create.RequestedItemIdWasExplicit = true;
        }

        #endregion

        // ---------------- datasource-bearing component additions ----------------

        /// <summary>
        /// The reverse request for a receipt-backed compound whose component layer still
        /// addresses its own recorded forward result. The original provider-native layout
        /// preimage, created root, and the root's revision returned by the forward creation
        /// are all mandatory. Editor persistence metadata never replaces those provider
        /// coordinates. <paramref name="fence"/> mints each reverse expectation from its
        /// coordinate and revision.
        /// </summary>
        internal static Ixrovik.ComponentProviders.ComponentDatasourceAddUndoRequest GetDatasourceAddUndoRequest(
            AddComponentOperation operation,
            Func<Content.ContentEditCoordinate, string, string> fence = null)
        {
            // Every forward receipt must be present and no partial or undo evidence may exist. The
            // row must not be undone or latched, and its layout kind must be exactly "shared" or
            // "final". Any other state means the restored preimage cannot be proven, so the
            // request is refused rather than built from guesses.
            if (operation == null
                || operation.DatasourceCreationIntent == null
                || operation.ExpectedCoordinate == null
                || operation.DatasourceAddLayoutReceipt == null
                || operation.DatasourceAddCreationReceipt == null
                || operation.DatasourceAddPartialEvidence != null
                || operation.DatasourceAddUndoReceipt != null
                || operation.ComponentDatasourcePartialEvidence != null
                || !string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason)
                || operation.Undone
                || (operation.ExpectedLayoutKind != "shared" && operation.ExpectedLayoutKind != "final"))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(DatasourceAddUndoUnavailableReason);
            }

            var layout = operation.DatasourceAddLayoutReceipt.Layout;
            // The stored row has to agree with the layout receipt on four points: the component
            // id, the previous layout payload, a live (not deleted) page receipt at the same
            // coordinate, and the same revision. If any of them differ, the row no longer
            // addresses its own recorded forward result.
            if (!string.Equals(operation.ComponentId, layout.After?.Id, StringComparison.Ordinal)
                || !string.Equals(
                    operation.PreviousConditionalLayoutPayload,
                    layout.PreviousLayoutPayload,
                    StringComparison.Ordinal)
                || operation.ContentWriteReceipt == null
                || operation.ContentWriteReceipt.Deleted
                || !operation.ContentWriteReceipt.Coordinate.Equals(layout.Receipt.Coordinate)
                || !string.Equals(
                    operation.ContentWriteReceipt.Revision,
                    layout.Receipt.Revision,
                    StringComparison.Ordinal))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(DatasourceAddUndoUnavailableReason);
            }

            // The earlier guard admits only "shared" or "final", so every value other than
            // "shared" here is "final".
            var kind = operation.ExpectedLayoutKind == "shared"
                ? LayoutKind.Shared
                : LayoutKind.Final;
            var addRequest = new Ixrovik.ComponentProviders.ComponentDatasourceAddRequest(
                operation.ExpectedCoordinate,
                kind,
                operation.ExpectedRevision,
                operation.ComponentTypeId,
                null,
                operation.PlaceholderKey,
                operation.PlaceholderIndex,
                operation.DatasourceCreationIntent);
            // Both reverse expectations are minted from the same fence, so they stay paired.
            var created = operation.DatasourceAddCreationReceipt.Creation;
            // Each fence is given the revision the forward write returned. For the page, that is
            // the layout receipt's revision, not ExpectedRevision, which was the revision before
            // the add. Without a fence both expectations are null.
            return new Ixrovik.ComponentProviders.ComponentDatasourceAddUndoRequest(
                addRequest,
                operation.DatasourceAddLayoutReceipt,
                operation.DatasourceAddCreationReceipt,
                fence != null
                    ? fence(operation.ExpectedCoordinate, layout.Receipt.Revision)
                    : null,
                fence != null
                    ? fence(created.CreatedCoordinate, created.ExpectedRevision)
                    : null);
        }

        /// <summary>
        /// This is true exactly when GetDatasourceAddUndoRequest would build a request with no
        /// fence. Any exception it throws counts as "no authority".
        /// </summary>
        internal static bool HasDatasourceAddUndoAuthority(AddComponentOperation operation)
        {
            try
            {
                GetDatasourceAddUndoRequest(operation);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task UndoComponentDatasourceAddAsync(
            AddComponentOperation operation,
            IEditableComponentLayoutProvider provider,
            ContentSubject subject)
        {
            var contract = ContractDispatcher;
            // The request is validated before the provider check. A row without undo authority
            // therefore fails with the unavailable reason even when the provider could not undo
            // anyway.
            var request = GetDatasourceAddUndoRequest(
                operation,
                contract == null
                    ? null
                    : new Func<Content.ContentEditCoordinate, string, string>(
                        (coordinate, issued) => contract.UndoExpectationFor(coordinate, issued)));
            if (!(provider is Ixrovik.ComponentProviders.IComponentDatasourceAddUndoProvider compound))
            {
                throw new Ixrovik.Content.ContentOperationRefusedException(
                    Ixrovik.Content.ContentOperationRefusalReason.ProviderUnsupported,
                    "This component provider cannot undo the acknowledged datasource add under its receipt guarantee");
            }

            try
            {
                var result = await UnderCapturedSubject(
                    subject,
                    () => compound.UndoComponentDatasourceAddAsync(request));
                // The acknowledgement must match the request point for point. The page must still
                // exist at the same coordinate with a revision, and the datasource must be deleted
                // at the created child's coordinate. The restored layer must also have the same
                // page, kind, opaque preimage and definition flag. Anything less is treated as
                // unverified.
                if (result == null
                    || result.PageReceipt.Deleted
                    || !request.PageCoordinate.Equals(result.PageReceipt.Coordinate)
                    || string.IsNullOrWhiteSpace(result.PageReceipt.Revision)
                    || !result.DatasourceDeleteReceipt.WriteReceipt.Deleted
                    || !request.ChildCoordinate.Equals(
                        result.DatasourceDeleteReceipt.WriteReceipt.Coordinate)
                    || !request.PageCoordinate.Equals(result.RestoredLayer.Coordinate)
                    || result.RestoredLayer.Kind != request.Kind
                    || result.RestoredLayer.OpaquePreimage !=
                        request.OwnLayerPreimage
                    || result.RestoredLayer.HasDefinition !=
                        request.PreviousLayoutHasDefinition)
                {
                    throw new InvalidOperationException(
                        "The compound undo acknowledgement does not match its original forward receipt");
                }

                // The post-undo page receipt replaces the forward one, and the delete receipt is
                // recorded. Both flags are then cleared, so this compound can be neither undone
                // again nor redone.
                operation.ContentWriteReceipt = result.PageReceipt;
                operation.DatasourceAddUndoReceipt = result.DatasourceDeleteReceipt.WriteReceipt;
                operation.CanUndo = false;
                operation.CanRedo = false;
            }
            catch (Ixrovik.Content.Layout.ContentLayoutLeafDeleteIncompleteException incomplete)
            {
                // A leaf delete that stopped part-way is latched before rethrowing. This keeps the
                // row from being retried, undone or redone.
                LatchIncompleteDatasourceMutation(operation, incomplete.Evidence);
                throw new Ixrovik.Content.ContentRestoreIncompleteException(
                    request.PageCoordinate,
                    "undo-component-datasource-add",
                    incomplete.Evidence.PageReceipt?.Revision,
                    outcomeUnknown: true,
                    incomplete);
            }
            catch (Exception ex) when (
                !(ex is Ixrovik.Content.ContentRevisionConflictException)
                && !(ex is Ixrovik.Content.ContentOperationRefusedException)
                && !(ex is Ixrovik.Content.ContentReadOnlyException)
                && !(ex is Ixrovik.Content.ContentWriteUnavailableException)
                && !(ex is Ixrovik.Content.ContentRevisionRequiredException))
            {
                throw new Ixrovik.Content.ContentRestoreIncompleteException(
                    request.PageCoordinate,
                    "undo-component-datasource-add",
                    null,
                    outcomeUnknown: true,
                    ex);
            }
        }

        private static void LatchUncertainDatasourceAdd(
            AddComponentOperation operation,
            string reason,
            ContentCreationPartialEvidence creationEvidence = null,
            ContentConditionalWriteReceipt pageEvidence = null)
        {
            // All forward coordinates are cleared so that nothing can later build an undo from a
            // result that may not exist. Only the partial evidence remains.
            operation.ContentWriteReceipt = null;
            operation.PreviousConditionalLayoutPayload = null;
            operation.ComponentId = null;
            operation.DatasourceAddLayoutReceipt = null;
            operation.DatasourceAddCreationReceipt = null;
            operation.DatasourceAddPartialEvidence =
                new ComponentDatasourceAddPartialEvidence(
                    string.IsNullOrWhiteSpace(reason)
                        ? DatasourceAddUncertainReason
                        : reason,
                    creationEvidence,
                    pageEvidence);
            operation.HistoryUnavailableReason = DatasourceAddUncertainReason;
            operation.CanUndo = false;
            operation.CanRedo = false;
        }

        private static bool DatasourceCreationIntentEquals(
            Ixrovik.ComponentProviders.ComponentDatasourceCreateParticipant left,
            Ixrovik.ComponentProviders.ComponentDatasourceCreateParticipant right)
        {
            // Two nulls count as equal here. A single null on either side compares unequal.
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null
                || right == null
                || !string.Equals(
                    left.ParentExpectedRevision,
                    right.ParentExpectedRevision,
                    StringComparison.Ordinal))
            {
                return false;
            }

            var leftCreation = left.Creation;
            var rightCreation = right.Creation;
            // InitialFields are compared by count first. The per-key check that follows then
            // proves both sides hold the same keys with ordinally equal values, whatever order
            // they were added in.
            if (leftCreation == null
                || rightCreation == null
                || !leftCreation.Parent.Equals(rightCreation.Parent)
                || leftCreation.TemplateId != rightCreation.TemplateId
                || leftCreation.ItemId != rightCreation.ItemId
                || !string.Equals(leftCreation.Name, rightCreation.Name, StringComparison.Ordinal)
                || leftCreation.InitialFields.Count != rightCreation.InitialFields.Count)
            {
                return false;
            }

            return leftCreation.InitialFields.All(pair =>
                rightCreation.InitialFields.TryGetValue(pair.Key, out var fieldValue)
                && string.Equals(pair.Value, fieldValue, StringComparison.Ordinal));
        }

        private static string DatasourceAddTerminalError(EditOperation operation)
        {
            // Only an add that carries a datasource intent and has been latched with partial
            // evidence reports a terminal error. Every other operation returns null.
            if (!(operation is AddComponentOperation add)
                || !add.HasDatasourceCreationIntent
                || add.DatasourceAddPartialEvidence == null)
            {
                return null;
            }

            return operation.HistoryUnavailableReason ?? DatasourceAddUncertainReason;
        }

        /// <summary>
        /// Records the partial evidence of an incomplete datasource mutation on its page's
        /// operation and latches the operation against retry, undo and redo.
        /// </summary>
        private static void LatchIncompleteDatasourceMutation(
            EditOperation operation,
            Ixrovik.Content.Layout.ContentLayoutLeafDeletePartialEvidence evidence)
        {
            // Evidence for a different page is rejected, so one page's operation never records
            // another page's participants.
            if (operation.ExpectedCoordinate == null || !operation.ExpectedCoordinate.Equals(evidence.PageCoordinate))
            {
                throw new InvalidOperationException("Recovery evidence belongs to another page.");
            }

            operation.ComponentDatasourcePartialEvidence = evidence;
            // A payload that is already recorded is kept. The evidence's preimage only fills in a
            // missing one.
            if (operation.PreviousConditionalLayoutPayload == null && evidence.PreviousLayout != null)
            {
                operation.PreviousConditionalLayoutPayload = evidence.PreviousLayout.OpaquePreimage;
            }

            operation.HistoryUnavailableReason =
                "Component datasource mutation is incomplete or uncertain. Do not retry, undo or redo; inspect the recorded participants.";
            operation.CanUndo = false;
            operation.CanRedo = false;
        }

        /// <summary>
        /// Cleanup inputs compare in order by component, coordinate and expected revision.
        /// </summary>
        private static bool DatasourceDeleteInputsEqual(
            IList<Ixrovik.ComponentProviders.ComponentDatasourceDeleteExpectation> left,
            IList<Ixrovik.ComponentProviders.ComponentDatasourceDeleteExpectation> right)
        {
            // A null list is treated as empty, so null and an empty list compare equal. A null
            // element inside a list never compares equal, not even to another null.
            var a = left ?? Array.Empty<Ixrovik.ComponentProviders.ComponentDatasourceDeleteExpectation>();
            var b = right ?? Array.Empty<Ixrovik.ComponentProviders.ComponentDatasourceDeleteExpectation>();
            return a.Count == b.Count &&
                   a.Zip(b, (x, y) =>
                       x != null &&
                       y != null &&
                       string.Equals(x.ComponentId, y.ComponentId, StringComparison.Ordinal) &&
                       Equals(x.Coordinate, y.Coordinate) &&
                       string.Equals(x.ExpectedRevision, y.ExpectedRevision, StringComparison.Ordinal)).All(x => x);
        }

        #region Create Version

        /// <summary>
        /// Creates a new version of an existing content item
        /// </summary>
        /// <param name="itemDescriptor">The source item, locale and resolved version</param>
        /// <param name="language">Optional language for the new version (null to use current)</param>
        /// <returns>The created version's fully qualified result</returns>
        public async Task<Content.ContentItemDescriptor> CreateVersionAsync(
            ItemDescriptor itemDescriptor,
            string language = null)
        {
            ContentItemDescriptor item;
            // The item is read inside an edit session context switch, and the same context is used
            // when the result is reloaded below.
            using (new EditSessionContextSwitcher(EditSessionContextSwitcher.CurrentValue))
            {
                item = GetContentItem(itemDescriptor);
            }
            if (item == null)
                throw new Exception("Failed to create version: Item not found");

            var contract = ContractDispatcher;
            if (contract == null)
                throw new Exception("Failed to create version: " + NoContractRegistry("added"));

            var subject = ResolveExecutionAccount(EditSessionContextSwitcher.CurrentValue);
            var operation = new AddVersionOperation
            {
                Id = Guid.NewGuid().ToString(),
                Type = "add-version",
                Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version)
                    { Database = item.StoreId },
                Language = string.IsNullOrWhiteSpace(language) ? null : language.Trim()
            };
            // An outcome without an error is still not trusted by itself. The receipt's coordinate
            // is checked next.
            var outcome = await contract.TryAddVersionAsync(operation, false, false);
            if (outcome.Error != null)
            {
                throw new Exception("Failed to create version: " + outcome.Error);
            }

            var created = operation.ContentWriteReceipt?.Coordinate;
            // The receipt must name the same item with a positive version. Otherwise the version
            // may exist without being identifiable, so the caller is told not to retry.
            if (created == null || created.Item.ItemId != item.Id || created.Version <= 0)
            {
                throw new AddVersionOutcomeUncertainException(
                    "Version creation may have completed, but its exact result could not be verified. " +
                    "Do not retry; refresh the item and inspect its versions.");
            }

            // The created version is read back by the receipt's locale and version, not the
            // requested ones, under the account captured before dispatch.
            return UnderCapturedSubject(subject, () =>
            {
                using (new EditSessionContextSwitcher(EditSessionContextSwitcher.CurrentValue))
                {
                    return ReadStoreItemById(item.StoreId, item.Id, created.Locale, created.Version);
                }
            });
        }

        /// <summary>
        /// Route a version add through the receipt's own coordinates: the creation
        /// receipt is the authority for where the version landed, not whatever the
        /// request recorded beforehand. Also learns whether the version is in another
        /// language, to label and focus the edit accordingly.
        /// </summary>
        private void StampRoutedVersionAdd(AddVersionOperation operation, ContentSubject subject)
        {
            var created = operation.ContentWriteReceipt?.Coordinate;
            var requested = operation.Item;
            // Without a receipt for this same item there is nothing authoritative to stamp, so the
            // operation is left as recorded.
            if (created == null || requested == null || !Guid.TryParse(requested.Id, out var itemId)
                || created.Item.ItemId != itemId)
            {
                return;
            }

            // This is the source coordinate: the receipt's item with the requested locale and
            // version. The created coordinate differs from it at least in version.
            var baseCoordinate = new Content.ContentEditCoordinate(
                created.Item, requested.Language, requested.Version);

            StampMainItemPath(operation, subject);

            operation.NewVersion = created.Version;
            operation.ItemId = itemId;
            // An already recorded target is kept. CreateContentVersionAsync later compares it
            // against the caller's source coordinate.
            operation.RecordedTargetCoordinate ??= baseCoordinate;
            ContentItemDescriptor addedItem = null;
            ContentItemDescriptor sourceItem = null;
            try
            {
                // If either read fails, both descriptors may stay null. The title and main item
                // then fall back to the requested name and the receipt's coordinate.
                sourceItem = UnderCapturedSubject(subject, () =>
                    ReadExactCoordinate(baseCoordinate));
                addedItem = UnderCapturedSubject(subject, () =>
                    ReadExactCoordinate(created));
            }
            catch (Exception)
            {
                // The mutation already succeeded; descriptor fidelity remains a best effort.
            }

            var sourceName = sourceItem?.Name ?? requested.Name;
            operation.Title = operation.AddsInAnotherLanguage()
                ? $"Add {created.Locale} version {created.Version} to {sourceName}"
                : $"Add version {created.Version} to {sourceName}";
            if (sourceItem != null)
            {
                operation.Description = DisplayPathOf(sourceItem);
            }
            operation.Focus = itemId.ToString();
            operation.MainItem = addedItem == null
                ? new ItemDescriptor(itemId, created.Locale, created.Version)
                    { Database = created.Item.StoreId, Name = sourceName }
                : ItemDescriptors.From(addedItem);
        }

        public async Task<Content.ContentItemDescriptor> CreateContentVersionAsync(
            Content.ContentEditCoordinate coordinate,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            if (coordinate == null) throw new ArgumentNullException(nameof(coordinate));
            if (coordinate.Item.ItemId == Guid.Empty)
                throw new ArgumentException("A non-empty item ID is required", nameof(coordinate));
            if (string.IsNullOrWhiteSpace(coordinate.Item.StoreId))
                throw new ArgumentException("An exact store is required", nameof(coordinate));
            if (string.IsNullOrWhiteSpace(coordinate.Locale))
                throw new ArgumentException("An exact language is required", nameof(coordinate));
            if (coordinate.Version <= 0)
                throw new ArgumentException("A resolved positive source version is required", nameof(coordinate));
            if (session == null) throw new ArgumentNullException(nameof(session));

            var target = new ItemDescriptor(coordinate.Item.ItemId, coordinate.Locale, coordinate.Version)
            {
                Database = coordinate.Item.StoreId,
                Name = mainItem?.Name,
                Path = mainItem?.Path
            };
            var operation = new AddVersionOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "add-version",
                User = user ?? session.User,
                MainItem = mainItem ?? target,
                Item = target,
                ToolCallId = toolCallId
            };
            // The result item is reloaded under the captured acting account — never
            // the call thread's account, which this edit can run on for another caller.
            var executionAccount = ResolveExecutionAccount(session);

            // Do not wait for server-only persistence work that has nothing to do with the caller's
            // mutation.
            var executeError = await Execute(operation, session, false, true, false);
            // A version number of zero or less means no result identity was confirmed. This is the
            // only path on which an error still permits a retry.
            if (operation.NewVersion <= 0)
            {
                if (!string.IsNullOrEmpty(executeError))
                {
                    throw new Exception($"Failed to create version: {executeError}");
                }
                // The result descriptor must only be loaded from this operation's confirmed
                // exact identity, never from a successful-looking older query.
                throw new Content.ContentWriteUnavailableException(
                    "Version creation completed without an exact result identity.");
            }
            var addedCoordinate = new Content.ContentEditCoordinate(
                coordinate.Item, coordinate.Locale, operation.NewVersion);
            // Verify the exact typed coordinate recorded by the edit dispatcher, not just
            // a row id. A same-number or same-store row in another locale must not be
            // mistaken for the source.
            if (operation.RecordedTargetCoordinate == null ||
                !operation.RecordedTargetCoordinate.Equals(coordinate))
            {
                throw new Content.ContentWriteUnavailableException(
                    "The completed add-version history belongs to a different source coordinate.");
            }

            // Reload the exact store, item, locale and new version under the acting
            // account, so no other row is acknowledged as the result.
            ContentItemDescriptor item;
            try
            {
                item = UnderCapturedSubject(executionAccount, () =>
                    ReadStoreItemById(
                        coordinate.Item.StoreId,
                        coordinate.Item.ItemId,
                        coordinate.Locale,
                        operation.NewVersion));
            }
            catch (Exception ex)
            {
                throw new AddVersionOutcomeUncertainException(
                    "Version creation may have completed, but its exact result could not be verified. " +
                    "Do not retry; refresh the item and inspect its versions.", ex);
            }
            // Store and locale are compared ordinally, and id and version exactly. A row from
            // another locale or store with the same number must not be acknowledged as the result.
            if (item == null
                || item.Id != coordinate.Item.ItemId
                || item.Version != operation.NewVersion
                || !string.Equals(item.StoreId, coordinate.Item.StoreId, StringComparison.Ordinal)
                || !string.Equals(item.LanguageName, coordinate.Locale, StringComparison.Ordinal))
            {
                throw new AddVersionOutcomeUncertainException(
                    "Version creation may have completed, but its exact result could not be verified. " +
                    "Do not retry; refresh the item and inspect its versions.");
            }

            // A post-mutation fault must not be turned into a new attempt: report the
            // verified result together with the fault.
            if (!string.IsNullOrEmpty(executeError) || !string.IsNullOrWhiteSpace(operation.HistoryUnavailableReason))
            {
                throw new AddVersionCommittedException(
                    coordinate,
                    addedCoordinate,
                    item,
                    operation.HistoryUnavailableReason ?? executeError ??
                        "The version was created, but follow-up completion could not be confirmed. Do not retry; refresh the item instead.");
            }

            return item;
        }
        #endregion

        /// <summary>
        /// Fixes the copy's target beside its sources — the place they are listed,
        /// never the content root.
        /// </summary>
        /// <returns>Null when a place was fixed, otherwise why the copy could not be
        /// fixed beside its sources and so must not be dispatched.</returns>
        async Task<string> PlaceBesideSourcesAsync(CopyItemsOperation operation)
        {
            // The store comes from MainItem. Every source is read in that store and language, and
            // version 0 is passed for each read.
            var storeId = operation.MainItem?.Database;
            if (string.IsNullOrWhiteSpace(storeId))
            {
                return "The copy names neither a target parent nor a store, so there is " +
                       "no place to put it; nothing was copied.";
            }

            var language = operation.MainItem?.Language;
            ContentStub place = null;
            foreach (var sourceId in operation.SourceItemIds)
            {
                var source = ReadStoreItemById(storeId, sourceId, language, 0);
                if (source == null)
                {
                    return "Source item not found: " + sourceId;
                }

                // Item1 is the listing place the store reports, and a null place refuses the copy.
                // The whole loop completes before the target is set, so a refusal leaves
                // TargetParentId unchanged.
                var listing = (await ContractListingPlaceOfAsync(source));

                // A copy with no place of its own is refused, never sent.
                var sourcePlace = listing.Item1;
                if (sourcePlace == null)
                {
                    return "The store does not say where '" + source.Name + "' is " +
                           "listed, so the copy has no place beside it; nothing was copied.";
                }

                // One place at a time: two sources from different parents have
                // no shared place to put the copies of both.
                if (place != null && place.Reference.ItemId != sourcePlace.Reference.ItemId)
                {
                    return "The items are listed in different places, so a copy beside " +
                           "them has no one place to go; choose where to copy them. " +
                           "Nothing was copied.";
                }

                place = sourcePlace;
            }

            // The place can only still be null here if SourceItemIds was empty.
            if (place == null)
            {
                return "At least one source item ID is required";
            }

            operation.TargetParentId = place.Reference.ItemId;

            // Without a supplied parent identity, describe the copy by the exact parent
            // just found.
            if (!Guid.TryParse(operation.MainItem?.Id, out var suppliedParentId)
                || suppliedParentId == Guid.Empty)
            {
                var authoritativeParent = ReadStoreItemById(
                    storeId, place.Reference.ItemId, language);
                if (authoritativeParent != null)
                {
                    operation.MainItem = ItemDescriptors.From(authoritativeParent);
                    operation.MainItemPath = DisplayPathOf(authoritativeParent);
                }
            }
            return null;
        }

        /// <summary>
        /// Whether an item without a native parent is listed under
        /// <paramref name="parent"/>, by its owning store's listing place.
        /// </summary>
        private async Task<bool> IsListedUnderAsync(
            Content.ContentItemDescriptor source,
            Content.ContentItemDescriptor parent)
        {
            // An item with a native parent is placed by that parent, so the listing check applies
            // only to items whose ParentId is empty.
            if (source.ParentId != Guid.Empty)
            {
                return false;
            }

            // An item with no native ParentId is placed by its owning contract store's listing.
            var place = (await ContractListingPlaceOfAsync(source)).Item1;
            return place?.Reference.ItemId == parent.Id;
        }

        /// <summary>
        /// Whether the contract dispatcher reports that this store keeps no sibling order;
        /// false when there is no dispatcher.
        /// </summary>
        private bool KeepsNoSiblingOrder(string storeId)
        {
            // A null dispatcher or a null answer both give false, meaning sibling order is treated
            // as kept.
            return ContractDispatcher?.KeepsNoSiblingOrder(storeId) == true;
        }
    }
}
