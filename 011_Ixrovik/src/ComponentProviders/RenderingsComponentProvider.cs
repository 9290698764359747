/*
 * Edits the component list of one page's layout under revision checks, and answers read-side
 * questions about rendering items. Every write goes through one of two MutateLayout overloads.
 * Each checks the coordinate and the expected revision, then loads an editable snapshot and
 * confirms it is writable, at that revision and of the requested layer. It captures a restorable
 * preimage and changes the device layout in memory. It then hands the whole layout to the
 * conditional writer with the same expected revision. Preimage bundles the store's restore
 * metadata with a serialized copy of every current rendering keyed by its Uid. RestoreLayoutAsync
 * can then roll a layer back, and PutBackComponentsAsync can reinsert removed components from
 * those copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik;
using Newtonsoft.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using Ixrovik.Sites;
using Ixrovik.Operations;
using Ixrovik.Providers;

namespace Ixrovik.ComponentProviders
{
    public partial class RenderingsComponentProvider : ComponentProviderBase, IEditableComponentLayoutProvider, IComponentsProvider, IPageComponentCollectionProvider, IComponentCopyProvider, IComponentDatasourceAddUndoProvider, IComponentDatasourceCreateProvider, IComponentDatasourceIntentMetadataProvider, IComponentDatasourceLeafDeleteProvider
    {
        protected readonly ITraceLog _traceLog;

        /// <summary>
        /// The page whose layout this provider serves; its id, language and version, together with
        /// _storeId, form PageCoordinate.
        /// </summary>
        private readonly ContentItemDescriptor _page;
        private readonly ILayoutReader _layouts;
        private readonly ILayoutWriter _layoutWriter;
        /// <summary>
        /// Source of revisioned, editable layout snapshots. When it is null,
        /// GetEditableComponentLayoutAsync and every MutateLayout call throw
        /// ContentWriteUnavailableException.
        /// </summary>
        private readonly IEditableLayoutReader _editableLayouts;
        /// <summary>
        /// Writes a whole layout document against an expected revision; MutateLayout cannot proceed
        /// without it.
        /// </summary>
        private readonly IConditionalLayoutWriter _conditionalLayouts;
        private readonly IConditionalLayoutLeafDeleteWriter _conditionalLayoutLeafDeletes;
        private readonly IConditionalLayoutLeafCreateWriter _conditionalLayoutLeafCreates;
        private readonly bool _hasRegisteredLayoutLeafDeleteWriter;
        private readonly ContentStoreRegistration _compoundRegistration;
        /// <summary>
        /// Restores a layer from a preimage. MutateLayout also refuses to write without it, so
        /// every write it allows can be rolled back.
        /// </summary>
        private readonly IConditionalLayoutRestoreWriter _layoutRestorer;
        /// <summary>
        /// Converts between serialized forms and layout model objects: parameters, rules, whole
        /// renderings, and captured rendering payloads used in preimages.
        /// </summary>
        private readonly ILayoutPayloadExtension _layoutPayloads;
        private readonly IContentExtensions _layoutExtensions;
        private readonly string _storeId;
        private readonly IContentExtensions _operationExtensions;
        private readonly IxrovikSettings _operationSettings;
        private readonly Func<ContentItemDescriptor, SiteDescriptor> _operationSite;

        /// <summary>
        /// Built anew on each access, so it always reflects the current _storeId and _page values.
        /// </summary>
        private ContentEditCoordinate PageCoordinate => new ContentEditCoordinate(new ContentItemAddress(_storeId, _page.Id), _page.LanguageName, _page.Version);

        protected readonly string[] _fallbackComponentsFolderNames;

        /// <summary>
        /// Returns Guid.Empty both for an empty input id and for a rendering item that cannot be
        /// resolved; an empty id skips the lookup entirely.
        /// </summary>
        public System.Guid ResolveDatasourceTemplateId(System.Guid renderingItemId)
        {
            var item = renderingItemId != System.Guid.Empty ? ResolveDefault(renderingItemId) : null;
            return item != null ? GetDatasourceTemplateID(item) : System.Guid.Empty;
        }

        /// <summary>
        /// The id is normalized by FormatIdString before lookup; null means no rendering with that
        /// id was found.
        /// </summary>
        public string CaptureRenderingDefinition(string componentId)
            => TryResolveLayoutRendering(FormatIdString(componentId), out _, out var payload) ? payload : null;

        /// <summary>
        /// The type id is written in "B" format and upper-cased, e.g. a guid becomes "{1A2B...}"
        /// with braces and capital hex. Returns null when the component cannot be resolved, so
        /// callers must handle a missing restore record.
        /// </summary>
        public RestoreComponentData CaptureRenderingRestore(string componentId, System.Guid componentTypeId, string placeholderKey, int placeholderIndex)
        {
            if (!TryResolveLayoutRendering(FormatIdString(componentId), out var fieldId, out var payload))
            {
                return null;
            }

            return new RestoreComponentData
            {
                ComponentTypeId = componentTypeId.ToString("B").ToUpperInvariant(),
                PlaceholderKey = placeholderKey,
                PlaceholderIndex = placeholderIndex,
                LayoutItemId = null,
                LayoutFieldId = fieldId,
                SerializedRenderingDefinition = payload,
            };
        }

        /// <summary>
        /// Collects the field names of the rendering's parameters template into a case-insensitive
        /// set, and returns an empty set at every failure point.
        /// </summary>
        public HashSet<string> ResolveRenderingParameterNames(System.Guid renderingItemId)
        {
            var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var item = renderingItemId != System.Guid.Empty ? ResolveDefault(renderingItemId) : null;
            var raw = ReadField(item, "Parameters Template");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return names;
            }

            var template = System.Guid.Empty;
            // The field may hold several '|'-separated ids; the first one that parses to a
            // non-empty guid wins. For example "|junk|{id1}|{id2}" selects id1.
            foreach (var part in raw.Split('|'))
            {
                if (System.Guid.TryParse(part.Trim(), out var id) && id != System.Guid.Empty)
                {
                    template = id;
                    break;
                }
            }

            if (template == System.Guid.Empty)
            {
                return names;
            }

            // An unknown template type yields no fields rather than an error. Names beginning with
            // "__" and blank names are left out of the set.
            foreach (var field in ContractTypes.TypeById(_page.StoreId, template)?.Fields ?? System.Array.Empty<ContentTypeFieldView>())
            {
                if (!string.IsNullOrWhiteSpace(field.Name) && !field.Name.StartsWith("__", System.StringComparison.Ordinal))
                {
                    names.Add(field.Name);
                }
            }

            return names;
        }

        /// <summary>
        /// Reads the page's own coordinate, not one supplied by the caller. Returns null when the
        /// reader has no snapshot. A snapshot without a device layout yields an empty component
        /// array rather than an error.
        /// </summary>
        public async Task<EditableComponentLayout> GetEditableComponentLayoutAsync(
            LayoutKind kind,
            CancellationToken cancellationToken = default)
        {
            if (_editableLayouts == null)
            {
                throw new ContentWriteUnavailableException("The owning store has no paired layout reader.");
            }

            var snapshot = await _editableLayouts.GetEditableLayoutAsync(PageCoordinate, kind, cancellationToken).ConfigureAwait(false);
            if (snapshot == null)
            {
                return null;
            }

            // Guards against the reader returning a snapshot for a different page, language or
            // version.
            RequirePageCoordinate(snapshot.Coordinate);
            var renderings = ReadDeviceLayout(snapshot.Layout)?.Renderings ?? new List<RenderingLayout>();
            var components = renderings.Select(rendering => MapComponentData(rendering)).ToArray();
            return new EditableComponentLayout(snapshot, components);
        }

        /// <summary>
        /// Merges parameters instead of replacing them. Blank keys are ignored, a null value
        /// deletes the key, and any other value overwrites it. Keys match case-insensitively and
        /// the existing spelling is kept: current {width=1, color=red} with input {Width=2,
        /// color=null} becomes {width=2}. A null dictionary changes nothing, but the layout is
        /// still written at the expected revision.
        /// </summary>
        public Task<ComponentLayoutWriteResult> UpdateRenderingParametersAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string componentId,
            IDictionary<string, string> parameters,
            CancellationToken cancellationToken = default)
            => MutateLayout(coordinate, kind, expectedRevision, componentId, (document, device, rendering) =>
            {
                var values = rendering.Parameters.ToDictionary(pair => pair.Key, pair => pair.Value, System.StringComparer.OrdinalIgnoreCase);
                foreach (var pair in parameters ?? new Dictionary<string, string>())
                {
                    if (!string.IsNullOrWhiteSpace(pair.Key))
                    {
                        if (pair.Value == null)
                        {
                            values.Remove(pair.Key);
                        }
                        else
                        {
                            values[pair.Key] = pair.Value;
                        }
                    }
                }
                rendering.Parameters = values;
            }, cancellationToken);

        public Task<ComponentLayoutWriteResult> UpdateRenderingRulesAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string componentId,
            string rulesJson,
            string rawRulesXml = null,
            CancellationToken cancellationToken = default)
            => MutateLayout(coordinate, kind, expectedRevision, componentId, (document, device, rendering) =>
            {
                // Raw XML wins whenever it is non-null, even if empty; only a null rawRulesXml
                // falls back to the JSON form.
                rendering.Rules = rawRulesXml != null
                    ? _layoutPayloads.ReadRules(rawRulesXml)
                    : _layoutPayloads.ReadRulesJson(rulesJson);
            }, cancellationToken);

        /// <summary>
        /// Index is a position among the renderings already in the target placeholder, compared
        /// case-insensitively.
        /// </summary>
        public Task<ComponentLayoutWriteResult> MoveComponentAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string componentId,
            string placeholder,
            int index,
            CancellationToken cancellationToken = default)
            => MutateLayout(coordinate, kind, expectedRevision, componentId, (document, device, rendering) =>
            {
                // Removing first keeps the moved rendering out of its own peer list, so indexes
                // count only the other components. Moving within one placeholder therefore counts
                // positions after removal.
                device.Renderings.Remove(rendering);
                var peers = device.Renderings.Where(value => string.Equals(value.Placeholder, placeholder, System.StringComparison.OrdinalIgnoreCase)).ToList();
                rendering.Placeholder = placeholder;
                // With no peers the rendering goes to the end of the device list. An in-range
                // index inserts before that peer. A negative or too-large index places it right
                // after the last peer. Peers A, B, C: index 1 lands before B, index 9 lands after
                // C.
                if (peers.Count == 0)
                {
                    device.Renderings.Add(rendering);
                }
                else if (index >= 0 && index < peers.Count)
                {
                    device.Renderings.Insert(device.Renderings.IndexOf(peers[index]), rendering);
                }
                else
                {
                    device.Renderings.Insert(device.Renderings.IndexOf(peers[peers.Count - 1]) + 1, rendering);
                }
            }, cancellationToken);

        /// <summary>
        /// Adds a new rendering of the given type with its default parameters and returns only the
        /// after state, with previous index 0.
        /// </summary>
        public Task<ComponentLayoutWriteResult> AddComponentAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            System.Guid componentTypeId,
            string componentId,
            string placeholder,
            int index,
            string name = null,
            CancellationToken cancellationToken = default)
            => MutateLayout(coordinate, kind, expectedRevision, (document, device) =>
            {
                var item = ResolveDefault(componentTypeId)
                    ?? throw new KeyNotFoundException($"Rendering item not found for component type '{componentTypeId}'.");
                // Types that declare a datasource template are refused, because this path writes
                // only the layout and would leave the component without its datasource item.
                if (GetDatasourceTemplateID(item) != System.Guid.Empty)
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.ProviderUnsupported,
                        "Revision-checked component insertion cannot create datasource items.");
                }

                // A supplied id must parse as a guid or the call fails. A blank id gets a freshly
                // created one.
                var id = !string.IsNullOrWhiteSpace(componentId)
                    ? (System.Guid.TryParse(componentId, out var parsed) ? parsed : throw new System.ArgumentException("Invalid component id.", nameof(componentId)))
                    : System.Guid.Parse(CreateComponentId());
                // Uids must be unique within the device layout, so a colliding id is refused as a
                // conflict rather than added twice.
                if (device.Renderings.Any(value => value.Uid == id))
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.Conflict,
                        "The component id already exists in the selected layout.");
                }

                var rendering = new RenderingLayout(kind)
                {
                    Uid = id,
                    RenderingId = item.Id,
                    Placeholder = placeholder,
                    Parameters = _layoutPayloads.ReadParameters(GetDefaultRenderingParameters(item))
                };
                InsertAtPlaceholder(device, rendering, placeholder, index);
                return (null, MapComponentData(rendering), 0);
            }, cancellationToken);

        /// <summary>
        /// All ids are validated before anything is touched. The list must be non-empty, each id
        /// must parse, and none may repeat.
        /// </summary>
        public Task<ComponentLayoutWriteResult> RemoveComponentsAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            IReadOnlyList<string> componentIds,
            IReadOnlyDictionary<string, string> contentRevisions = null,
            CancellationToken cancellationToken = default)
            => MutateLayout(coordinate, kind, expectedRevision, (document, device) =>
            {
                if (componentIds == null || componentIds.Count == 0)
                {
                    throw new System.ArgumentException("At least one component id is required.", nameof(componentIds));
                }

                var parsedIds = new HashSet<System.Guid>();
                foreach (var componentId in componentIds)
                {
                    if (!System.Guid.TryParse(componentId, out var id))
                    {
                        throw new System.ArgumentException("Invalid component id.", nameof(componentIds));
                    }

                    if (!parsedIds.Add(id))
                    {
                        throw new System.ArgumentException("Component ids must be unique.", nameof(componentIds));
                    }
                }

                // Each id must match exactly one rendering. A missing id throws
                // KeyNotFoundException, and SingleOrDefault throws if the same Uid appears twice.
                var targets = parsedIds.Select(id => device.Renderings.SingleOrDefault(value => value.Uid == id)
                    ?? throw new KeyNotFoundException("A component does not exist in the selected layout.")).ToArray();
                // One target with a datasource refuses the whole batch, so nothing is removed.
                // Only the first target is reported as the before state.
                if (targets.Any(rendering => !string.IsNullOrWhiteSpace(Datasource(rendering))))
                {
                    throw new ContentOperationRefusedException(
                        ContentOperationRefusalReason.ProviderUnsupported,
                        "Revision-checked component removal cannot change or orphan datasource items.");
                }

                var before = MapComponentData(targets[0]);
                foreach (var rendering in targets)
                {
                    device.Renderings.Remove(rendering);
                }
                return (before, null, 0);
            }, cancellationToken);

        /// <summary>
        /// Unlike the mutations, this does not check that the revision was issued for the page; it
        /// checks only the coordinate and that a revision is present.
        /// </summary>
        public async Task<ComponentLayoutWriteResult> RestoreLayoutAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string opaquePreimage,
            CancellationToken cancellationToken = default)
        {
            RequirePageCoordinate(coordinate);
            if (string.IsNullOrWhiteSpace(expectedRevision))
            {
                throw new ContentRevisionRequiredException();
            }
            if (_layoutRestorer == null)
            {
                throw new ContentWriteUnavailableException("The owning store cannot restore its exact layout preimage.");
            }

            // Before restoring, the current layout is wrapped as a preimage of its own, so the
            // restore can itself be reversed. It stays null, and the result carries an empty
            // string, when there is no reader or no current snapshot.
            string displaced = null;
            if (_editableLayouts != null)
            {
                var current = await _editableLayouts.GetEditableLayoutAsync(coordinate, kind, cancellationToken).ConfigureAwait(false);
                if (current != null)
                {
                    RequirePageCoordinate(current.Coordinate);
                    displaced = Preimage(current.ProviderRestoreMetadata, ReadDeviceLayout(current.Layout));
                }
            }

            // The opaque value is the wrapped form returned by an earlier write; StorePreimage
            // extracts what the store's restorer receives.
            var outcome = await _layoutRestorer.RestoreLayoutAsync(
                coordinate,
                kind,
                expectedRevision,
                RenderingsLayoutPreimage.StorePreimage(opaquePreimage),
                cancellationToken).ConfigureAwait(false);
            return new ComponentLayoutWriteResult(
                outcome,
                kind,
                null,
                null,
                displaced ?? string.Empty);
        }

        /// <summary>
        /// Reinserts components that an earlier removal took out, using the rendering copies kept
        /// in that removal's preimage.
        /// </summary>
        public Task<ComponentLayoutWriteResult> PutBackComponentsAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string opaquePreimage,
            IReadOnlyList<ComponentPutBack> placements,
            CancellationToken cancellationToken = default)
        {
            if (placements == null || placements.Count == 0)
            {
                throw new System.ArgumentException("At least one component to put back is required.", nameof(placements));
            }

            // These checks run before the snapshot is read, so a preimage that carries no
            // rendering copies is refused without touching the layout.
            var captured = RenderingsLayoutPreimage.Renderings(opaquePreimage);
            if (captured.Count == 0)
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.Conflict,
                    "This change was recorded before its components were kept with it, so it cannot put them back while the page has changed since. Reload the page.");
            }

            return MutateLayout(coordinate, kind, expectedRevision, (document, device) =>
            {
                ComponentData first = null;
                foreach (var placement in placements)
                {
                    // A placement is accepted only if its id parses and was captured in the
                    // preimage, i.e. it was present when that preimage was taken.
                    if (!System.Guid.TryParse(placement.Id, out var uid) || !captured.TryGetValue(uid, out var definition))
                    {
                        throw new ContentOperationRefusedException(
                            ContentOperationRefusalReason.Conflict,
                            "The change being reversed did not remove that component, so it cannot put it back.");
                    }

                    // A component id is unique within a document; if the current layout still has it, this is
                    // not the change being reversed — refuse rather than stack a duplicate.
                    if (device.Renderings.Any(value => value.Uid == uid))
                    {
                        throw new ContentOperationRefusedException(
                            ContentOperationRefusalReason.Conflict,
                            "That component is in the layout already; nothing was put back.");
                    }

                    // The rendering is rebuilt from its captured definition and its Uid forced to
                    // the captured key. Placements are inserted in list order, so a later index
                    // sees the earlier insertions.
                    var rendering = _layoutPayloads.ReadRendering(definition, null);
                    rendering.Uid = uid;
                    InsertAtPlaceholder(device, rendering, placement.Placeholder, placement.Index);
                    first = first ?? MapComponentData(rendering);
                }
                // Reports the first reinserted component and the first placement's index; the
                // other placements are not described in the result.
                return (null, first, placements[0].Index);
            }, cancellationToken);
        }

        /// <summary>
        /// A blank store preimage is returned unchanged, without rendering copies. Otherwise every
        /// rendering with a non-empty Uid is serialized, and only the first of any duplicate Uids
        /// is kept.
        /// </summary>
        private string Preimage(string storePreimage, DeviceLayout device)
        {
            if (string.IsNullOrWhiteSpace(storePreimage))
            {
                return storePreimage;
            }

            var displaced = (device?.Renderings ?? new List<RenderingLayout>())
                .Where(rendering => rendering.Uid != System.Guid.Empty)
                .GroupBy(rendering => rendering.Uid)
                .ToDictionary(group => group.Key, group => _layoutPayloads.CaptureRendering(group.First()));
            return RenderingsLayoutPreimage.Wrap(storePreimage, displaced);
        }

        /// <summary>
        /// Check order matters. Cheap argument checks come first, then the issuance check, then the
        /// snapshot read. The snapshot must match the page, be writable, be at exactly the expected
        /// revision (ordinal compare) and be of the requested layer before the component id is
        /// parsed.
        /// </summary>
        private async Task<ComponentLayoutWriteResult> MutateLayout(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string componentId,
            System.Action<LayoutDocument, DeviceLayout, RenderingLayout> mutate,
            CancellationToken cancellationToken)
        {
            RequirePageCoordinate(coordinate);
            if (string.IsNullOrWhiteSpace(expectedRevision))
            {
                throw new ContentRevisionRequiredException();
            }
            if (_editableLayouts == null || _conditionalLayouts == null)
            {
                throw new ContentWriteUnavailableException("The owning store has no conditional layout authoring route.");
            }

            RequireIssuedForPage(coordinate, expectedRevision);
            var snapshot = await _editableLayouts.GetEditableLayoutAsync(coordinate, kind, cancellationToken).ConfigureAwait(false)
                ?? throw new ContentRevisionConflictException();
            RequirePageCoordinate(snapshot.Coordinate);
            if (!snapshot.CanWrite)
            {
                throw new ContentReadOnlyException(snapshot.ReadOnlyReason);
            }
            if (!string.Equals(snapshot.Revision, expectedRevision, System.StringComparison.Ordinal))
            {
                throw new ContentRevisionConflictException();
            }
            if (snapshot.Layout.Kind != kind)
            {
                throw new ContentWriteUnavailableException("The paired reader returned a different layout layer.");
            }
            if (!System.Guid.TryParse(componentId, out var id))
            {
                throw new System.ArgumentException("Invalid component id.", nameof(componentId));
            }

            // The rendering must match exactly one Uid in the device layout. Both a missing device
            // layout and a missing component surface as KeyNotFoundException.
            var device = ReadDeviceLayout(snapshot.Layout) ?? throw new KeyNotFoundException("The selected device has no layout.");
            var rendering = device.Renderings.SingleOrDefault(value => value.Uid == id) ?? throw new KeyNotFoundException("The component does not exist in the selected layout.");
            var before = MapComponentData(rendering);
            // Position among renderings sharing the component's placeholder before the change. For
            // example, the third rendering in "main" gives 2, which an undo can use to put it
            // back.
            var previousIndex = device.Renderings.Where(value => string.Equals(value.Placeholder, rendering.Placeholder, System.StringComparison.OrdinalIgnoreCase)).ToList().IndexOf(rendering);
            var preimage = snapshot.ProviderRestoreMetadata;
            if (string.IsNullOrWhiteSpace(preimage) || _layoutRestorer == null)
            {
                throw new ContentWriteUnavailableException("The owning store did not provide a restorable own-layer preimage.");
            }
            // The preimage is built before mutate runs. The mutation edits the same objects in
            // place, so building it afterward would capture the changed layout.
            preimage = Preimage(preimage, device);

            mutate(snapshot.Layout, device, rendering);
            var after = MapComponentData(rendering);
            // The whole snapshot layout is written with the same expected revision that was
            // checked on read.
            var outcome = await _conditionalLayouts.SetLayoutAsync(coordinate, snapshot.Layout, expectedRevision, cancellationToken).ConfigureAwait(false);
            return new ComponentLayoutWriteResult(outcome, kind, before, after, preimage, previousIndex);
        }

        /// <summary>
        /// Same checks and write as the single-component overload. Here the mutation reshapes the
        /// device layout itself and reports the before, after and previous index.
        /// </summary>
        private async Task<ComponentLayoutWriteResult> MutateLayout(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            System.Func<LayoutDocument, DeviceLayout, (ComponentData Before, ComponentData After, int PreviousIndex)> mutate,
            CancellationToken cancellationToken)
        {
            RequirePageCoordinate(coordinate);
            if (string.IsNullOrWhiteSpace(expectedRevision))
            {
                throw new ContentRevisionRequiredException();
            }
            if (_editableLayouts == null || _conditionalLayouts == null)
            {
                throw new ContentWriteUnavailableException("The owning store has no conditional layout authoring route.");
            }

            RequireIssuedForPage(coordinate, expectedRevision);
            var snapshot = await _editableLayouts.GetEditableLayoutAsync(coordinate, kind, cancellationToken).ConfigureAwait(false)
                ?? throw new ContentRevisionConflictException();
            RequirePageCoordinate(snapshot.Coordinate);
            if (!snapshot.CanWrite)
            {
                throw new ContentReadOnlyException(snapshot.ReadOnlyReason);
            }
            if (!string.Equals(snapshot.Revision, expectedRevision, System.StringComparison.Ordinal))
            {
                throw new ContentRevisionConflictException();
            }
            if (snapshot.Layout.Kind != kind)
            {
                throw new ContentWriteUnavailableException("The paired reader returned a different layout layer.");
            }

            var device = ReadDeviceLayout(snapshot.Layout) ?? throw new KeyNotFoundException("The selected device has no layout.");
            var preimage = snapshot.ProviderRestoreMetadata;
            if (string.IsNullOrWhiteSpace(preimage) || _layoutRestorer == null)
            {
                throw new ContentWriteUnavailableException("The owning store did not provide a restorable own-layer preimage.");
            }
            preimage = Preimage(preimage, device);
            // Any exception thrown by mutate leaves SetLayoutAsync uncalled, so refused or invalid
            // edits never reach the store.
            var result = mutate(snapshot.Layout, device);
            var outcome = await _conditionalLayouts.SetLayoutAsync(coordinate, snapshot.Layout, expectedRevision, cancellationToken).ConfigureAwait(false);
            return new ComponentLayoutWriteResult(outcome, kind, result.Before, result.After, preimage, result.PreviousIndex);
        }

        /// <summary>
        /// Skipped when there is no revision or coordinate, and also when RevisionIssuance supplies
        /// no tracker. Otherwise a revision not issued for this coordinate is rejected as a
        /// NotIssuedForItem conflict before any read.
        /// </summary>
        private void RequireIssuedForPage(ContentEditCoordinate coordinate, string expectedRevision)
        {
            if (string.IsNullOrWhiteSpace(expectedRevision) || coordinate == null)
            {
                return;
            }
            var revisions = RevisionIssuance();
            if (revisions != null && !revisions.IssuedFor(coordinate, expectedRevision))
            {
                throw new ContentRevisionConflictException(null, ContentRevisionConflictKind.NotIssuedForItem, null);
            }
        }
    }
}
