/*
 * Removes selected components from one page layout layer and, in the same store call, hard-deletes
 * the local datasource items the caller names for them, while leaving shared datasources in place.
 * The removal method checks the component ids and their one-to-one datasource expectations. It
 * then compares the page revision with a freshly read editable snapshot and builds one leaf-delete
 * participant per named datasource. The layout is edited in memory and handed, with those deletes,
 * to the conditional leaf-delete writer. Two helper scans test whether a datasource is still
 * referenced in a layout layer, and small slot records and a prepared-add holder sit alongside.
 */
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrovik.ComponentProviders
{
    public partial class RenderingsComponentProvider : ComponentProviderBase, IEditableComponentLayoutProvider, IComponentsProvider, IPageComponentCollectionProvider, IComponentCopyProvider, IComponentDatasourceAddUndoProvider, IComponentDatasourceCreateProvider, IComponentDatasourceIntentMetadataProvider, IComponentDatasourceLeafDeleteProvider
    {
        /// <summary>
        /// Captures the quoted name inside a .Placeholder("...") call; the name must be non-empty
        /// and contain no double quote.
        /// </summary>
        private static readonly Regex LayoutPlaceholderRegex = new Regex(@"\.Placeholder\(""([^""]+)""\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Static, so every provider instance shares the same lock objects; keys compare
        /// case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> SharedFolderMoveLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matches a name, an optional "controller-" segment, a GUID with or without braces, and a
        /// trailing number; the lazy name group stops at the first hyphen that starts a valid
        /// GUID-and-number tail.
        /// </summary>
        private static readonly Regex DynamicPlaceholderLeafRegex = new Regex(@"^(?<name>.+?)-(?:controller-)?(?<id>\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?)-\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Preserves shared datasources while removing selected local ones.
        /// </summary>
        public async System.Threading.Tasks.Task<ComponentLayoutLeafDeleteResult> RemoveComponentsAndDeleteDatasourceLeavesAsync(ContentEditCoordinate pageCoordinate, LayoutKind kind, string expectedPageRevision, IReadOnlyList<string> componentIds, IReadOnlyList<ComponentDatasourceDeleteExpectation> datasourceDeletes, System.Threading.CancellationToken cancellationToken = default)
        {
            // Checks the caller's coordinate; the snapshot's own coordinate is checked again after
            // the read.
            RequirePageCoordinate(pageCoordinate);
            // The revision is mandatory because the whole write is conditional on the page still
            // being at this revision.
            if (string.IsNullOrWhiteSpace(expectedPageRevision)) throw new ContentRevisionRequiredException();
            // Both the editable-layout reader and the compound layout-plus-leaf writer must exist
            // before arguments are examined further.
            if (_editableLayouts == null || _conditionalLayoutLeafDeletes == null) throw new ContentWriteUnavailableException("The owning store has no receipt-backed layout and datasource leaf route.");
            if (componentIds == null || componentIds.Count == 0) throw new ArgumentException("At least one component id is required.", nameof(componentIds));
            if (datasourceDeletes == null || datasourceDeletes.Count == 0) throw new ArgumentException("At least one exact datasource participant is required.", nameof(datasourceDeletes));
            // Maps each parsed id to its raw text so expectations must use the same spelling;
            // "{A1...}" and "a1..." parse to one Guid, but only the exact raw string matches
            // later.
            var selected = new Dictionary<Guid, string>();
            foreach (var raw in componentIds)
            {
                if (string.IsNullOrWhiteSpace(raw) || !Guid.TryParse(raw, out var id)) throw new ArgumentException("Invalid component id.", nameof(componentIds));
                // Differently spelled forms of the same Guid also count as duplicates.
                if (selected.ContainsKey(id)) throw new ArgumentException("Component ids must be unique.", nameof(componentIds));
                selected.Add(id, raw);
            }
            var expectations = new Dictionary<Guid, ComponentDatasourceDeleteExpectation>();
            foreach (var expectation in datasourceDeletes)
            {
                // An expectation must parse, name a selected component and match that component's
                // raw id ordinally.
                if (expectation == null || !Guid.TryParse(expectation.ComponentId, out var id) || !selected.TryGetValue(id, out var raw) || !string.Equals(raw, expectation.ComponentId, StringComparison.Ordinal))
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "Each datasource expectation must identify one selected component exactly.");
                if (expectations.ContainsKey(id)) throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "A selected component may carry only one datasource expectation.");
                expectations.Add(id, expectation);
            }
            // The revision is checked against the page before the layout is read.
            RequireIssuedForPage(pageCoordinate, expectedPageRevision);
            // A missing snapshot is reported as a revision conflict.
            var snapshot = await _editableLayouts.GetEditableLayoutAsync(pageCoordinate, kind, cancellationToken).ConfigureAwait(false)
                ?? throw new ContentRevisionConflictException();
            RequirePageCoordinate(snapshot.Coordinate);
            if (!snapshot.CanWrite) throw new ContentReadOnlyException(snapshot.ReadOnlyReason);
            // An exact ordinal match is required; any change to the page since the caller's read
            // is a conflict.
            if (!string.Equals(snapshot.Revision, expectedPageRevision, StringComparison.Ordinal)) throw new ContentRevisionConflictException();
            if (snapshot.Layout.Kind != kind) throw new ContentWriteUnavailableException("The paired reader returned a different layout layer.");
            var device = ReadDeviceLayout(snapshot.Layout) ?? throw new KeyNotFoundException("The selected device has no layout.");
            // Each selected id must match exactly one rendering on the device; the array follows
            // the dictionary's key order.
            var renderings = selected.Keys.Select(id => device.Renderings.SingleOrDefault(value => value.Uid == id) ?? throw new KeyNotFoundException("A component does not exist in the selected layout.")).ToArray();
            var preimage = snapshot.ProviderRestoreMetadata;
            // The own-layer preimage must exist before anything changes, because a partial failure
            // below reports it as restore data.
            if (string.IsNullOrWhiteSpace(preimage) || _layoutRestorer == null) throw new ContentWriteUnavailableException("The owning store did not provide a restorable own-layer preimage.");
            var deletes = new List<ContentLayoutLeafDeleteParticipant>(datasourceDeletes.Count);
            foreach (var rendering in renderings)
            {
                var datasource = Datasource(rendering);
                // Datasource-free components are only removed from the layout; naming one in an
                // expectation is refused.
                if (string.IsNullOrWhiteSpace(datasource))
                {
                    if (expectations.ContainsKey(rendering.Uid)) throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "A datasource-free component cannot carry a datasource deletion expectation.");
                    continue;
                }
                var descriptor = ResolveDatasourceDescriptor(datasource) ?? throw new ContentRevisionConflictException();
                // An unnamed datasource is kept only when it is shared; an unnamed local
                // datasource fails with revision-required, so the caller must name every local
                // datasource in the selection.
                if (!expectations.TryGetValue(rendering.Uid, out var expectation))
                {
                    if (!IsDatasourceShared(descriptor)) throw new ContentRevisionRequiredException();
                    continue;
                }
                if (!string.Equals(descriptor.StoreId, _storeId, StringComparison.Ordinal))
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "A datasource resolved outside the owning page store.");
                // The coordinate rebuilt from the resolved item (store, id, language, version)
                // must equal the expectation exactly, and a shared datasource is refused even when
                // named.
                if (!new ContentEditCoordinate(new ContentItemAddress(_storeId, descriptor.Id), descriptor.LanguageName, descriptor.Version).Equals(expectation.Coordinate) || IsDatasourceShared(descriptor))
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "Only the exact local datasource returned by the paired component read may be deleted.");
                // Parent id and template key travel with each delete, so both must be present.
                var template = ContractComponentReads.TypeKeyOf(descriptor);
                if (descriptor.ParentId == Guid.Empty || string.IsNullOrWhiteSpace(template)) throw new ContentWriteUnavailableException("The datasource has no exact parent and template provenance.");
                // Hard delete conditional on the expected revision, with a root backup captured.
                deletes.Add(new ContentLayoutLeafDeleteParticipant(new ContentConditionalDeleteRequest(expectation.Coordinate, expectation.ExpectedRevision, ContentDeleteMode.Hard, captureRootBackup: true), descriptor.ParentId, template));
            }
            // Requires a one-to-one pairing between expectations and datasource-bearing selected
            // components.
            if (deletes.Count != datasourceDeletes.Count) throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "Every datasource expectation must match one datasource-bearing selected component.");
            // Records the first selected component's data before removal, for the result's before
            // value.
            var before = MapComponentData(renderings[0]);
            // Removal edits the device in memory; the snapshot's layout is what the reference
            // check and the write below use.
            foreach (var rendering in renderings) device.Renderings.Remove(rendering);
            // After removal, each datasource to delete must be unreferenced both in the edited
            // layer and in the other layer (Final when editing Shared, Shared otherwise).
            foreach (var expectation in datasourceDeletes)
            {
                var datasource = ResolveDatasourceDescriptor(Datasource(renderings.Single(value => value.Uid == Guid.Parse(expectation.ComponentId))));
                // In the other layer, selected renderings that originate in a different layer are
                // not counted; any other reference blocks deletion.
                if (!AnyRenderingReferencesDatasource(snapshot.Layout, datasource) && !AnyRenderingReferencesDatasourceExceptInheritedSelection(_layouts.GetLayout(_storeId, _page.Id, _page.LanguageName, _page.Version, kind == LayoutKind.Shared ? LayoutKind.Final : LayoutKind.Shared), datasource, selected.Keys)) continue;
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "A selected local datasource is still referenced by this page and cannot be deleted.");
            }
            ContentLayoutLeafDeleteResult result;
            try
            {
                // One call sets the layout and deletes the leaves under the expected page
                // revision.
                result = await _conditionalLayoutLeafDeletes.SetLayoutAndDeleteLeavesAsync(new ContentLayoutLeafDeleteRequest(pageCoordinate, snapshot.Layout, expectedPageRevision, deletes), cancellationToken).ConfigureAwait(false);
            }
            catch (ContentLayoutLeafDeleteIncompleteException ex)
            {
                // A partial outcome is rethrown with the writer's evidence plus the own-layer
                // preimage and definition flag, so the caller has what it needs to restore the
                // layout.
                var evidence = ex.Evidence;
                throw new ContentLayoutLeafDeleteIncompleteException(new ContentLayoutLeafDeletePartialEvidence(evidence.PageCoordinate, evidence.Reason, evidence.PageReceipt, evidence.AcknowledgedDeletes, evidence.UncertainCoordinate, new ContentLayoutOwnLayerPreimage(pageCoordinate, kind, preimage, snapshot.Layout.HasDefinition, false)), ex);
            }
            // The page receipt must name the same page, not report it deleted, and come with one
            // datasource receipt per expectation.
            if (!pageCoordinate.Equals(result.PageReceipt.Coordinate) || result.PageReceipt.Deleted || result.DatasourceDeletes.Count != datasourceDeletes.Count) throw new ContentWriteUnavailableException("The compound writer returned incomplete acknowledgement provenance.");
            // Receipts pair with expectations by position; each pair must agree on coordinate,
            // report a deletion and carry a root backup, or the acknowledgement is rejected.
            var acknowledgements = datasourceDeletes.Zip(result.DatasourceDeletes, (expectation, receipt) =>
            {
                if (!expectation.Coordinate.Equals(receipt.WriteReceipt.Coordinate) || !receipt.WriteReceipt.Deleted || receipt.RootBackup == null) throw new ContentWriteUnavailableException("A datasource acknowledgement belongs to another participant.");
                return new ComponentDatasourceDeleteAcknowledgement(expectation.ComponentId, receipt);
            }).ToArray();
            // The layout result carries the before data, no after data and the captured preimage.
            return new ComponentLayoutLeafDeleteResult(new ComponentLayoutWriteResult(result.PageReceipt, kind, before, null, preimage, 0), acknowledgements, result.Guarantee);
        }

        /// <summary>
        /// Compares resolved item ids, not raw datasource strings; a rendering whose datasource
        /// does not resolve never matches.
        /// </summary>
        private bool AnyRenderingReferencesDatasource(LayoutDocument document, ContentItemDescriptor datasource)
        {
            // Every rendering of every device counts. A null document counts as no reference.
            return document?.Devices.SelectMany(device => device.Renderings).Any(rendering => ResolveDatasourceForWrite(Datasource(rendering))?.Id == datasource.Id) == true;
        }

        /// <summary>
        /// For example, scanning Final with a selected rendering whose origin is Shared skips it,
        /// while an unselected rendering there with the same datasource still counts.
        /// </summary>
        private bool AnyRenderingReferencesDatasourceExceptInheritedSelection(LayoutDocument document, ContentItemDescriptor datasource, IEnumerable<Guid> selectedComponentIds)
        {
            var selected = new HashSet<Guid>(selectedComponentIds);
            // A rendering counts when it originates in the scanned layer or is not selected; a
            // null document counts as no reference.
            return document?.Devices.SelectMany(device => device.Renderings).Any(rendering => (rendering.OriginKind == document.Kind || !selected.Contains(rendering.Uid)) && ResolveDatasourceForWrite(Datasource(rendering))?.Id == datasource.Id) == true;
        }

        /// <summary>
        /// Immutable bundle of a leaf-create request, the resulting component data, the prior
        /// layout payload with its definition flag, and a placeholder index and count.
        /// </summary>
        private sealed class PreparedDatasourceAdd
        {
            public PreparedDatasourceAdd(ContentLayoutLeafCreateRequest lowerRequest, ComponentData after, string previousLayoutPayload, bool previousLayoutHasDefinition, int finalPlaceholderIndex, int finalPlaceholderCount)
            { LowerRequest = lowerRequest; After = after; PreviousLayoutPayload = previousLayoutPayload; PreviousLayoutHasDefinition = previousLayoutHasDefinition; FinalPlaceholderIndex = finalPlaceholderIndex; FinalPlaceholderCount = finalPlaceholderCount; }
            public ContentLayoutLeafCreateRequest LowerRequest { get; }
            public ComponentData After { get; }
            public string PreviousLayoutPayload { get; }
            public bool PreviousLayoutHasDefinition { get; }
            public int FinalPlaceholderIndex { get; }
            public int FinalPlaceholderCount { get; }
        }
    }

    internal sealed class StatedSlotLanguage
    {
        /// <summary>
        /// A non-blank key is required; IsShared is tri-state, and both origin fields are stored as
        /// given, null included.
        /// </summary>
        internal StatedSlotLanguage(string key, bool? isShared, string origin, string originLocale)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A slot is named by its key.", nameof(key));
            Key = key; IsShared = isShared; Origin = origin; OriginLocale = originLocale;
        }
        public string Key { get; }
        public bool? IsShared { get; }
        public string Origin { get; }
        public string OriginLocale { get; }
    }

    internal sealed class StatedSlotParent
    {
        internal StatedSlotParent(string key, string? parentComponentId)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A slot is named by its key.", nameof(key));
            Key = key;
            // Blank parent ids become null, so callers need only test for null.
            ParentComponentId = string.IsNullOrWhiteSpace(parentComponentId) ? null : parentComponentId;
        }
        public string Key { get; }
        public string? ParentComponentId { get; }
    }
}
