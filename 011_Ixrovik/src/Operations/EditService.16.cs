/*
 * Pastes an item-backed component from another page, and adds a component together with its
 * datasource through one provider call, as two steps of EditService. The paste runs a chain of
 * checks that each return a null component with an error message, then copies the source item tree
 * under a resolved parent, moves the copy into the placeholder and reads it back. The datasource
 * add checks the provider's capability and store versioning, dispatches under the captured subject
 * and writes receipts onto the operation. Once dispatch is attempted, a failed or unclosed outcome
 * is latched as uncertain on the operation instead of being thrown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Utils;
using Ixrovik.Security;
using Ixrovik.Content;
using Ixrovik.ComponentProviders;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using ProviderLayoutMode = Ixrovik.ComponentProviders.LayoutMode;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// The error is null only when the copied component was read back; the idMap is passed to
        /// the tree copy.
        /// </summary>
        private async Task<(Ixrovik.ComponentProviders.ComponentData Component, string Error)> PasteItemBackedComponentAsync(Ixrovik.ComponentProviders.ComponentData source, PasteComponentsOperation operation, Ixrovik.ComponentProviders.IComponentsProvider targetProvider, Dictionary<string, string> idMap, int targetIndex)
        {
            var sourceReference = source.DataSourceItem;
            // A component counts as item-backed only when its id matches its datasource item's
            // non-empty id and it has no rendering definition.
            var itemBacked = sourceReference is not null
                && sourceReference.Id != Guid.Empty
                && source.RenderingDefinition is null
                && ComponentIdsEqual(source.Id, sourceReference.Id.ToString());
            if (!itemBacked)
            {
                return (null, "Pasting components from another page is not supported for this page type.");
            }
            var placeholderKey = operation.PlaceholderKey;
            if (!targetProvider.IsValidPlaceholder(placeholderKey))
            {
                return (null, $"Placeholder '{placeholderKey}' does not exist on the target page.");
            }
            var insertOptions = targetProvider.GetInsertOptions(new GetInsertOptionsRequest(placeholderKey, ProviderLayoutMode.Shared)) ?? new List<Ixrovik.ComponentProviders.ComponentType>();
            // A null or empty insert options list puts no limit on the template. Only a non-empty
            // list can refuse: with options {A, B}, a source of template C is refused.
            if (insertOptions.Count > 0 && insertOptions.All(option => option.Id != sourceReference.TemplateId))
            {
                return (null, $"'{source.Name}' ({sourceReference.TemplateName}) is not allowed in placeholder '{placeholderKey}'.");
            }
            var parent = ResolveItemBackedPlaceholderParent(targetProvider, operation);
            if (parent is null)
            {
                return (null, "Could not determine where to paste on the target page. Add a component to the target placeholder first, then paste next to it.");
            }
            var sourceItem = ResolvePasteReference(sourceReference);
            if (sourceItem is null)
            {
                return (null, $"'{source.Name}' no longer exists on its source page.");
            }
            // A null answer means the target store's children are unknown, so the paste stops
            // before anything is written rather than risk a name clash.
            var siblings = await ContractPublishReads.ChildrenAsync(parent.StoreId, parent.Id, parent.LanguageName, 0, default);
            if (siblings is null)
            {
                return (null, $"The target page's store did not answer what is already in '{parent.Name}', so '{source.Name}' cannot be given a name that is safely unique there. Nothing was pasted; refresh the target page and try again.");
            }
            // Falls back to the source item's name when the component has no name.
            var name = ComponentUtils.CreateUniqueComponentName(source.Name ?? sourceItem.Name, parent, null);
            var copy = CopyItemTreeOnStore(sourceItem, parent, name, idMap);
            if (copy is null)
            {
                return (null, $"Could not copy '{source.Name}' to the target page.");
            }
            var copiedId = copy.ItemId.ToString();
            // The copy is first created under the parent item, then the provider places it at the
            // requested placeholder and index.
            await targetProvider.MoveComponent(copiedId, placeholderKey, targetIndex);
            var pasted = targetProvider.GetComponent(copiedId);
            // If the read-back fails, the copy and move above have already happened.
            return (pasted, pasted is null ? $"'{source.Name}' was copied but could not be read back from the target page." : null);
        }

        /// <summary>
        /// Returns nothing; the result is written onto the operation as receipts, focus and title,
        /// or as a latched uncertain state.
        /// </summary>
        private async Task ExecuteComponentDatasourceAddAsync(AddComponentOperation operation, IEditableComponentLayoutProvider provider, ContentEditCoordinate pageCoordinate, LayoutKind kind, string expectedPageRevision, Ixrovik.Security.ContentSubject subject)
        {
            var persistence = operation.DatasourceCreationIntent ?? throw new ContentWriteUnavailableException("A canonical datasource creation intent is required.");
            var atomicWriter = provider as IComponentDatasourceCreateProvider;
            if (atomicWriter is null)
            {
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, "This component provider has no receipt-backed layout and datasource creation route.");
            }
            var layoutStore = _contentStores?.Find(pageCoordinate.Item.StoreId);
            // The versioning check runs only when the page's store is found; an unknown store
            // skips it.
            if (layoutStore is not null && ContentStoreVersioning.IsUnversioned(layoutStore.Capabilities) != persistence.UnversionedStore)
            {
                throw new ContentWriteUnavailableException(DatasourceAddStoreVersioningMismatchReason);
            }
            var request = new ComponentDatasourceAddRequest(pageCoordinate, kind, expectedPageRevision, operation.ComponentTypeId, null, operation.PlaceholderKey, operation.PlaceholderIndex, persistence);
            // Set before dispatch, so even a dispatch that throws is recorded as one that may have
            // had effects.
            operation.DatasourceAddDispatchAttempted = true;
            ComponentDatasourceAddOutcome outcome;
            try
            {
                outcome = await UnderCapturedSubject(subject, () => atomicWriter.AddComponentAndCreateDatasourceAsync(request));
            }
            catch (Exception ex)
            {
                // A dispatch exception is not rethrown, because the provider may have written part
                // of the change.
                LatchUncertainDatasourceAdd(operation, "Component and datasource creation is incomplete or uncertain. Do not retry; inspect the exact page and datasource coordinates. Provider dispatch failed: " + ex.Message);
                return;
            }
            // Only a refusal that happened before any effect becomes a thrown refusal. A
            // RefusedBeforeEffects outcome with a null Refusal matches no switch case and ends up
            // latched as uncertain.
            if (outcome?.Kind == ComponentDatasourceAddOutcomeKind.RefusedBeforeEffects && outcome.Refusal is not null)
            {
                throw new ContentOperationRefusedException(outcome.Refusal.Reason, outcome.Refusal.Message);
            }
            try
            {
                switch (outcome?.Kind)
                {
                    case ComponentDatasourceAddOutcomeKind.Acknowledged when outcome.Layout is not null && outcome.Creation is not null:
                        // The acknowledgement is rebuilt through the factory with the original
                        // request; if that throws, the catch below latches uncertainty.
                        var acknowledged = ComponentDatasourceAddOutcome.Acknowledged(
                            request,
                            outcome.Layout,
                            outcome.Creation,
                            outcome.UndoUnavailableReason);
                        operation.DatasourceAddLayoutReceipt = acknowledged.Layout;
                        operation.DatasourceAddCreationReceipt = acknowledged.Creation;
                        // Clears any partial evidence so that only the acknowledged receipts
                        // describe the result.
                        operation.DatasourceAddPartialEvidence = null;
                        CaptureLayoutAcknowledgement(operation, acknowledged.Layout.Layout, false);
                        var component = acknowledged.Layout.Layout.After;
                        operation.ComponentId = component.Id;
                        operation.Focus = component.Id;
                        operation.Title = $"Create {component.Name ?? "component"}";
                        // The add still succeeds, but undo and redo are disabled with the
                        // provider's reason.
                        if (acknowledged.UndoUnavailableReason is not null)
                        {
                            operation.HistoryUnavailableReason = acknowledged.UndoUnavailableReason;
                            operation.CanUndo = false;
                            operation.CanRedo = false;
                        }
                        return;
                    // The partial evidence is also rebuilt through the factory before it is
                    // latched.
                    case ComponentDatasourceAddOutcomeKind.PartialOrUncertain when outcome.PartialEvidence is not null:
                        var uncertain = ComponentDatasourceAddOutcome.PartialOrUncertain(request, outcome.PartialEvidence.Reason, outcome.PartialEvidence.CreationEvidence, outcome.PartialEvidence.PageReceipt);
                        LatchUncertainDatasourceAdd(operation, uncertain.PartialEvidence.Reason, uncertain.PartialEvidence.CreationEvidence, uncertain.PartialEvidence.PageReceipt);
                        return;
                }
            }
            catch (Exception ex)
            {
                LatchUncertainDatasourceAdd(operation, "Component and datasource creation is incomplete or uncertain. Do not retry; inspect the exact page and datasource coordinates. Provider acknowledgement was invalid: " + ex.Message);
                return;
            }
            // Reached for a null outcome, any other kind, or a case whose required parts were
            // null.
            LatchUncertainDatasourceAdd(operation, "Component and datasource creation is incomplete or uncertain. Do not retry; inspect the exact page and datasource coordinates. The provider returned no closed outcome.");
        }
    }
}
