/*
 * Adds a component together with a new datasource item as one fenced write, and undoes that add.
 * PrepareDatasourceIntentAsync records the page layer's revision, the datasource parent's revision
 * and the datasource template's fields. AddComponentAndCreateDatasourceAsync expects the caller's
 * page revision to still match before it inserts a rendering that points at the planned datasource
 * id. It then hands the layout change and the item creation to the store in a single call.
 * UndoComponentDatasourceAddAsync removes that rendering and hard-deletes the datasource in the
 * same kind of call, again fenced by the page revision. All three read the layer through
 * ReadEditableLayer, which rejects layers that belong to another page, are read-only or are of
 * another kind.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;
using Ixrovik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.ComponentProviders
{
    public partial class RenderingsComponentProvider
    {
        /// <summary>
        /// Binds a component-with-datasource intent to the page layer's current revision and to the
        /// datasource parent's revision and the datasource template's fields.
        /// </summary>
        public async Task<ComponentDatasourceIntentMetadata> PrepareDatasourceIntentAsync(ComponentDatasourceIntentMetadataRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The page layer is read first so its current revision can be bound into the intent.
            // This fails early when the store has no editable route or the layer is read-only.
            var snapshot = await ReadEditableLayer(request.PageCoordinate, request.Kind, cancellationToken).ConfigureAwait(false);
            // A component type the store cannot resolve to a rendering item throws
            // KeyNotFoundException instead of being refused.
            var item = ResolveDefault(request.ComponentTypeId)
                ?? throw new KeyNotFoundException($"Rendering item not found for component type '{request.ComponentTypeId}'.");
            // Guid.Empty means the rendering's "Datasource Template" field is empty or names
            // nothing the store resolves. Such a rendering cannot get a datasource, so the request
            // is refused as invalid.
            var templateId = GetDatasourceTemplateID(item);
            if (templateId == Guid.Empty)
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "The rendering has no datasource template.");

            var parent = request.ParentCoordinate;
            // The backend is chosen by the parent's store id. Only the parent's current revision
            // is kept from ChangeExpectation, and the later creation is fenced on it.
            var backend = EditorContractMutations.BackendFor(ContractComponentReads.Stores, parent.Item.StoreId, "component datasource parent");
            var (_, parentRevision) = EditorContractMutations.ChangeExpectation(backend, parent.Item.StoreId, parent.Item.ItemId, parent.Locale, parent.Version, "component datasource parent");
            // A template unknown in the parent's store yields an empty field set rather than an
            // error.
            var fields = (ContractTypes.TypeById(parent.Item.StoreId, templateId)?.Fields ?? Array.Empty<ContentTypeFieldView>())
                .Select(field => new ContentTemplateRootCreateField(field.FieldId, field.Name, field.TypeKey))
                .ToArray();
            var datasource = new ContentTemplateRootCreateMetadata(
                new ContentTemplateRootCreateMetadataRequest(parent, templateId, request.DatasourceItemId, request.DatasourceName, request.UnversionedStore),
                parentRevision.Value,
                fields);
            // The page snapshot's revision travels with the datasource metadata, so a later add
            // can expect both revisions.
            return new ComponentDatasourceIntentMetadata(request, snapshot.Revision, datasource);
        }

        /// <summary>
        /// Inserts the component, referencing the new datasource, and creates the datasource in one
        /// compound write fenced by the page and parent revisions.
        /// </summary>
        public async Task<ComponentDatasourceAddOutcome> AddComponentAndCreateDatasourceAsync(ComponentDatasourceAddRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Without a route that sets the layout and creates the item in one write, the add is
            // refused before any effect and no separate writes are tried.
            if (_conditionalLayoutLeafCreates == null)
                return ComponentDatasourceAddOutcome.RefusedBeforeEffects(ContentOperationRefusalReason.ProviderUnsupported, "The owning store cannot add a component and create its datasource in one write.");
            RequireIssuedForPage(request.PageCoordinate, request.ExpectedPageRevision);
            var snapshot = await ReadEditableLayer(request.PageCoordinate, request.Kind, cancellationToken).ConfigureAwait(false);
            // The revisions are compared ordinally. Any change to the layer since the expected
            // revision was issued fails with a conflict before anything is written.
            if (!string.Equals(snapshot.Revision, request.ExpectedPageRevision, StringComparison.Ordinal))
                throw new ContentRevisionConflictException();

            var creation = request.Datasource.Creation;
            var item = ResolveDefault(request.ComponentTypeId)
                ?? throw new KeyNotFoundException($"Rendering item not found for component type '{request.ComponentTypeId}'.");
            // The template in the planned creation must still equal the rendering's datasource
            // template, so a rendering whose template changed is refused.
            if (GetDatasourceTemplateID(item) != creation.TemplateId)
                return ComponentDatasourceAddOutcome.RefusedBeforeEffects(ContentOperationRefusalReason.InvalidRequest, "The datasource template is not the rendering's datasource template.");
            // A supplied id that is not a GUID throws. With no id, a fresh one is made in braced
            // form and parsed back to a Guid.
            var id = request.ComponentId != null
                ? (Guid.TryParse(request.ComponentId, out var parsed) ? parsed : throw new ArgumentException("Invalid component id.", nameof(request)))
                : Guid.Parse(CreateComponentId());
            var device = ReadDeviceLayout(snapshot.Layout) ?? throw new KeyNotFoundException("The selected device has no layout.");
            // An id already on the device would give two renderings with one Uid, so it is refused
            // before effects.
            if (device.Renderings.Any(value => value.Uid == id))
                return ComponentDatasourceAddOutcome.RefusedBeforeEffects(ContentOperationRefusalReason.Conflict, "The component id already exists in the selected layout.");
            // The layer's restore metadata is required as the preimage an undo relies on. Without
            // it, or without a restorer, the write is unavailable.
            var preimage = snapshot.ProviderRestoreMetadata;
            if (string.IsNullOrWhiteSpace(preimage) || _layoutRestorer == null)
                throw new ContentWriteUnavailableException("The owning store did not provide a restorable own-layer preimage.");
            // The preimage is derived before the rendering is inserted, so it describes the device
            // without the new component.
            preimage = Preimage(preimage, device);

            var rendering = new RenderingLayout(request.Kind)
            {
                Uid = id,
                RenderingId = item.Id,
                Placeholder = request.Placeholder,
                Parameters = _layoutPayloads.ReadParameters(GetDefaultRenderingParameters(item))
            };
            // The datasource is set to the id of the item not yet created, both as the parsed id
            // and as its braced raw text.
            rendering.DataSource.ItemId = creation.ItemId;
            rendering.DataSource.Raw = ContentIdFormat.Braced(creation.ItemId);
            InsertAtPlaceholder(device, rendering, request.Placeholder, request.Index);
            // Peers are gathered after the insert, matching placeholder names ignoring case. The
            // new rendering's index among them and their count go into the layout receipt.
            var peers = device.Renderings.Where(value => string.Equals(value.Placeholder, request.Placeholder, StringComparison.OrdinalIgnoreCase)).ToList();

            // One call sets the page layout fenced by the expected page revision and creates the
            // datasource fenced by the parent's expected revision.
            var outcome = await _conditionalLayoutLeafCreates.SetLayoutAndCreateLeafAsync(
                new ContentLayoutLeafCreateRequest(request.PageCoordinate, snapshot.Layout, request.ExpectedPageRevision,
                    new ContentLayoutLeafCreateParticipant(creation, request.Datasource.ParentExpectedRevision)),
                cancellationToken).ConfigureAwait(false);
            // A refusal before effects is passed on unchanged as a refusal.
            if (outcome.Kind == ContentLayoutLeafCreateOutcomeKind.RefusedBeforeEffects)
                return ComponentDatasourceAddOutcome.RefusedBeforeEffects(outcome.Refusal.Reason, outcome.Refusal.Message);
            // A partial or uncertain outcome carries the store's evidence, including the creation
            // evidence and the page receipt, instead of being reported as success or failure.
            if (outcome.Kind == ContentLayoutLeafCreateOutcomeKind.PartialOrUncertain)
                return ComponentDatasourceAddOutcome.PartialOrUncertain(request, outcome.Evidence.Reason, outcome.Evidence.CreationEvidence, outcome.Evidence.PageReceipt);

            var result = outcome.Result;
            // The write result keeps the new component's data and the preimage computed above for
            // a later undo.
            var layout = new ComponentLayoutWriteResult(result.PageReceipt, request.Kind, null, MapComponentData(rendering), preimage);
            return ComponentDatasourceAddOutcome.Acknowledged(
                request,
                new ComponentDatasourceLayoutReceipt(layout, peers.IndexOf(rendering), peers.Count, snapshot.Layout.HasDefinition, result.Guarantee),
                new ComponentDatasourceCreationReceipt(result.CreationReceipt,
                    new ComponentDatasourceParentReceipt(result.ParentValidation.Coordinate, result.ParentValidation.ValidatedRevision),
                    result.TemplateId, result.Name));
        }

        /// <summary>
        /// Takes the added component out of the page layer, which the page fence proves unchanged
        /// since the add, and deletes the created datasource in the same compound write.
        /// </summary>
        public async Task<ComponentDatasourceAddUndoResult> UndoComponentDatasourceAddAsync(ComponentDatasourceAddUndoRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Unlike the add, a missing compound delete route throws instead of returning a
            // refusal.
            if (_conditionalLayoutLeafDeletes == null)
                throw new ContentWriteUnavailableException("The owning store cannot remove a component and delete its datasource in one write.");
            RequireIssuedForPage(request.PageCoordinate, request.ExpectedPageRevision);
            var snapshot = await ReadEditableLayer(request.PageCoordinate, request.Kind, cancellationToken).ConfigureAwait(false);
            // The same ordinal revision fence as the add: the undo only goes ahead on the exact
            // revision the caller expects.
            if (!string.Equals(snapshot.Revision, request.ExpectedPageRevision, StringComparison.Ordinal))
                throw new ContentRevisionConflictException();

            var device = ReadDeviceLayout(snapshot.Layout) ?? throw new KeyNotFoundException("The selected device has no layout.");
            // Guid.Parse throws on an id that is not a GUID.
            var id = Guid.Parse(request.ComponentId);
            // A component no longer on the device means the layer changed, so it is treated as a
            // revision conflict. SingleOrDefault throws if the id occurs more than once.
            var rendering = device.Renderings.SingleOrDefault(value => value.Uid == id) ?? throw new ContentRevisionConflictException();
            device.Renderings.Remove(rendering);
            // The datasource is hard-deleted with a root backup captured, fenced by the child's
            // expected revision. The delete also names the expected parent item and template.
            var delete = new ContentLayoutLeafDeleteParticipant(
                new ContentConditionalDeleteRequest(request.ChildCoordinate, request.ExpectedChildRevision, ContentDeleteMode.Hard, captureRootBackup: true),
                request.ParentCoordinate.Item.ItemId,
                request.TemplateId);
            var result = await _conditionalLayoutLeafDeletes.SetLayoutAndDeleteLeavesAsync(
                new ContentLayoutLeafDeleteRequest(request.PageCoordinate, snapshot.Layout, request.ExpectedPageRevision, new[] { delete }),
                cancellationToken).ConfigureAwait(false);
            // Only the store can acknowledge that the own layer is back at its preimage (including
            // an inherited layer with no definition); an answer without that acknowledgement is
            // refused by the result rather than completed from the request.
            return new ComponentDatasourceAddUndoResult(request, result);
        }

        /// <summary>The page's editable layer, checked to be this page's, writable and of the asked kind.</summary>
        private async Task<ContentEditableLayoutSnapshot> ReadEditableLayer(ContentEditCoordinate coordinate, LayoutKind kind, CancellationToken cancellationToken)
        {
            // The coordinate is checked before the read, and the returned snapshot's coordinate
            // again after, so a layer reported for another item is rejected.
            RequirePageCoordinate(coordinate);
            if (_editableLayouts == null)
                throw new ContentWriteUnavailableException("The owning store has no conditional layout authoring route.");
            // A missing snapshot is reported as a revision conflict.
            var snapshot = await _editableLayouts.GetEditableLayoutAsync(coordinate, kind, cancellationToken).ConfigureAwait(false)
                ?? throw new ContentRevisionConflictException();
            RequirePageCoordinate(snapshot.Coordinate);
            if (!snapshot.CanWrite) throw new ContentReadOnlyException(snapshot.ReadOnlyReason);
            // A layer of a different kind than asked is refused, so the caller never edits the
            // wrong layer.
            if (snapshot.Layout.Kind != kind)
                throw new ContentWriteUnavailableException("The paired reader returned a different layout layer.");
            return snapshot;
        }
    }
}
