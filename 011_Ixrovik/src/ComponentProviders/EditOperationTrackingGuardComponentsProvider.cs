/*
 * Wraps another components provider and forwards every member to it, running each layout or
 * component write inside a TrackEditOperationDisabler scope while other calls pass through.
 * Optional capabilities of the inner provider (editable layouts, atomic datasource create, leaf
 * delete and undo, intent metadata, page component collection, cross-page copy) are found by a
 * type test on each call. A missing capability surfaces as an exception or a null result, not as a
 * missing interface on the wrapper. Insert options are deduplicated and, when a page reference was
 * given, given a group name from the template tree. ComponentCopySupport reports copy capability
 * through the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// Declares every capability interface itself, so a type test on the wrapper always succeeds
    /// whatever the inner provider supports; real support is only learned by calling the member or,
    /// for copying, through SupportsComponentCopy.
    /// </summary>
    public class EditOperationTrackingGuardComponentsProvider
        : IEditableComponentLayoutProvider, IComponentDatasourceLeafDeleteProvider,
          IComponentDatasourceCreateProvider, IComponentDatasourceAddUndoProvider,
          IComponentDatasourceIntentMetadataProvider, IComponentsProvider, IPageComponentCollectionProvider,
          IComponentCopyProvider
    {
        /// <summary>
        /// The wrapped provider, never null after construction; each capability check re-tests this
        /// object at call time.
        /// </summary>
        private readonly IComponentsProvider _inner;
        /// <summary>
        /// Page whose store and language drive insert-option grouping; when null,
        /// PopulateInsertOptionGroup returns at once and options keep whatever group the inner
        /// provider gave them.
        /// </summary>
        private readonly ContentItemReference _pageReference;

        /// <summary>
        /// Evaluated on every access, so an inner provider without IEditableComponentLayoutProvider
        /// is reported at the first call that needs it, not at construction.
        /// </summary>
        private IEditableComponentLayoutProvider EditableLayout =>
            _inner as IEditableComponentLayoutProvider
            ?? throw new Content.ContentWriteUnavailableException(
                "This component provider does not support paired layout authoring.");

        public Task<EditableComponentLayout> GetEditableComponentLayoutAsync(
            Content.Layout.Model.LayoutKind kind,
            CancellationToken cancellationToken = default)
        {
            // Not async, so a missing capability throws synchronously from this call instead of
            // through the returned task; as a read it gets no disabler scope.
            return EditableLayout.GetEditableComponentLayoutAsync(kind, cancellationToken);
        }

        public async Task<ComponentLayoutWriteResult> UpdateRenderingParametersAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision, string componentId,
            IDictionary<string, string> parameters,
            CancellationToken cancellationToken = default)
        {
            // Because the inner call is awaited inside the using block, the disabler stays in
            // scope until the write completes, and it is disposed even when EditableLayout throws;
            // the other async write methods below follow the same pattern.
            using (new TrackEditOperationDisabler())
            {
                // ConfigureAwait(false) lets the rest of the method, including disposal of the
                // disabler, run without returning to the caller's synchronization context.
                var result = await EditableLayout.UpdateRenderingParametersAsync(
                        coordinate, kind, expectedRevision, componentId, parameters, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutWriteResult> UpdateRenderingRulesAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision, string componentId,
            string rulesJson, string rawRulesXml = null,
            CancellationToken cancellationToken = default)
        {
            using (new TrackEditOperationDisabler())
            {
                var result = await EditableLayout.UpdateRenderingRulesAsync(
                        coordinate, kind, expectedRevision, componentId, rulesJson, rawRulesXml, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutWriteResult> MoveComponentAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision, string componentId,
            string placeholder, int index, CancellationToken cancellationToken = default)
        {
            using (new TrackEditOperationDisabler())
            {
                var result = await EditableLayout.MoveComponentAsync(
                        coordinate, kind, expectedRevision, componentId, placeholder, index, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutWriteResult> AddComponentAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision, Guid componentTypeId, string componentId,
            string placeholder, int index, string name = null,
            CancellationToken cancellationToken = default)
        {
            using (new TrackEditOperationDisabler())
            {
                var result = await EditableLayout.AddComponentAsync(
                        coordinate, kind, expectedRevision, componentTypeId, componentId, placeholder, index, name,
                        cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutWriteResult> RemoveComponentsAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision,
            IReadOnlyList<string> componentIds, IReadOnlyDictionary<string, string> contentRevisions = null,
            CancellationToken cancellationToken = default)
        {
            using (new TrackEditOperationDisabler())
            {
                var result = await EditableLayout.RemoveComponentsAsync(
                        coordinate, kind, expectedRevision, componentIds, contentRevisions, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutLeafDeleteResult> RemoveComponentsAndDeleteDatasourceLeavesAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision,
            IReadOnlyList<string> componentIds,
            IReadOnlyList<ComponentDatasourceDeleteExpectation> datasourceDeletes,
            CancellationToken cancellationToken = default)
        {
            // Capability is checked before the disabler is created; since the method is async, the
            // exception reaches the caller as a faulted task rather than a synchronous throw.
            if (!(_inner is IComponentDatasourceLeafDeleteProvider atomicProvider))
                throw new Content.ContentWriteUnavailableException(
                    "This component provider has no atomic layout and datasource leaf route.");

            using (new TrackEditOperationDisabler())
            {
                var result = await atomicProvider.RemoveComponentsAndDeleteDatasourceLeavesAsync(
                        coordinate, kind, expectedRevision, componentIds, datasourceDeletes, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public Task<ComponentDatasourceIntentMetadata> PrepareDatasourceIntentAsync(
            ComponentDatasourceIntentMetadataRequest request,
            CancellationToken cancellationToken = default)
        {
            // Runs without a disabler scope, unlike the write routes; an unsupported inner
            // provider throws synchronously here because the method is not async.
            return _inner is IComponentDatasourceIntentMetadataProvider metadataProvider
                ? metadataProvider.PrepareDatasourceIntentAsync(request, cancellationToken)
                : throw new Content.ContentWriteUnavailableException(
                    "This component provider cannot prepare a component datasource creation intent.");
        }

        public async Task<ComponentDatasourceAddOutcome> AddComponentAndCreateDatasourceAsync(
            ComponentDatasourceAddRequest request,
            CancellationToken cancellationToken = default)
        {
            // Same pattern as the leaf-delete route: test the inner capability first, then run the
            // compound write inside the disabler.
            if (!(_inner is IComponentDatasourceCreateProvider atomicProvider))
                throw new Content.ContentWriteUnavailableException(
                    "This component provider has no atomic layout and datasource creation route.");

            using (new TrackEditOperationDisabler())
            {
                var result = await atomicProvider.AddComponentAndCreateDatasourceAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentDatasourceAddUndoResult> UndoComponentDatasourceAddAsync(
            ComponentDatasourceAddUndoRequest request,
            CancellationToken cancellationToken = default)
        {
            // Undo of a compound add needs its own inner capability; an inner provider that can
            // create but not undo fails here.
            if (!(_inner is IComponentDatasourceAddUndoProvider undoProvider))
                throw new Content.ContentWriteUnavailableException(
                    "This component provider has no atomic compound-add undo route.");

            using (new TrackEditOperationDisabler())
            {
                var result = await undoProvider.UndoComponentDatasourceAddAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutWriteResult> RestoreLayoutAsync(
            ContentEditCoordinate coordinate, Content.Layout.Model.LayoutKind kind,
            string expectedRevision, string opaquePreimage,
            CancellationToken cancellationToken = default)
        {
            using (new TrackEditOperationDisabler())
            {
                // The preimage string is passed through unread; its format is defined by the inner
                // provider.
                var result = await EditableLayout.RestoreLayoutAsync(
                        coordinate, kind, expectedRevision, opaquePreimage, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        public async Task<ComponentLayoutWriteResult> PutBackComponentsAsync(
            ContentEditCoordinate coordinate,
            Content.Layout.Model.LayoutKind kind,
            string expectedRevision,
            string opaquePreimage,
            IReadOnlyList<ComponentPutBack> placements,
            CancellationToken cancellationToken = default)
        {
            using (new TrackEditOperationDisabler())
            {
                var result = await EditableLayout.PutBackComponentsAsync(
                        coordinate, kind, expectedRevision, opaquePreimage, placements, cancellationToken)
                    .ConfigureAwait(false);
                return result;
            }
        }

        /// <summary>
        /// Gives direct access to the wrapped provider; calls made through it skip the disabler
        /// scopes, insert-option grouping and restore normalization done here.
        /// </summary>
        public IComponentsProvider InnerProvider => _inner;

        public EditOperationTrackingGuardComponentsProvider(IComponentsProvider inner,
            ContentItemReference pageReference = null)
        {
            // Only the inner provider is required; pageReference may be null.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _pageReference = pageReference;
        }

        /// <summary>
        /// Example: inner options [A, null, A2, B] where A2 has the same Id as A become [A, B],
        /// each passed through PopulateInsertOptionGroup.
        /// </summary>
        public IList<ComponentType> GetInsertOptions(GetInsertOptionsRequest request)
        {
            var options = _inner.GetInsertOptions(request);
            // A null or empty list is returned as the same instance, untouched.
            if (options == null || options.Count == 0) return options;

            var seen = new HashSet<Guid>();
            var result = new List<ComponentType>(options.Count);
            foreach (var option in options)
            {
                if (option == null) continue;
                if (!seen.Add(option.Id)) continue; // first occurrence wins
                // Sets GroupName on the instance returned by the inner provider, so the change is
                // visible to any other holder of that object.
                PopulateInsertOptionGroup(option);
                result.Add(option);
            }

            return result;
        }

        /// <summary>
        /// Derives a group name from the template tree: the option's item must have a parent and a
        /// grandparent and sit below the store's templates root; the parent's display name becomes
        /// the group unless the parent lies directly under that root.
        /// </summary>
        private void PopulateInsertOptionGroup(ComponentType option)
        {
            // An option that already has a group, has an empty Id, or no page reference is left as
            // it is.
            if (option == null || !string.IsNullOrWhiteSpace(option.GroupName) ||
                option.Id == Guid.Empty || _pageReference == null)
                return;

            // StoreId takes precedence; DatabaseName is only the fallback, and if both are blank
            // nothing is looked up.
            var databaseName = string.IsNullOrWhiteSpace(_pageReference.StoreId)
                ? _pageReference.DatabaseName
                : _pageReference.StoreId;
            if (string.IsNullOrWhiteSpace(databaseName)) return;

            // The page language is used when set; otherwise the store's default locale.
            var locale = string.IsNullOrWhiteSpace(_pageReference.Language)
                ? ContractStructureReads.DefaultLocaleOf(databaseName)
                : _pageReference.Language;

            var item = ContractStructureReads.Describe(databaseName, option.Id, locale);
            // Parent and grandparent are described in the locale recorded on each parent link, not
            // in the page locale.
            var parent = item?.Parent == null
                ? null
                : ContractStructureReads.Describe(databaseName, item.Parent.ItemId, item.Parent.Locale);
            var grandParent = parent?.Parent == null
                ? null
                : ContractStructureReads.Describe(databaseName, parent.Parent.ItemId, parent.Parent.Locale);
            // A missing item, parent or grandparent ends the lookup, so item and parent are
            // non-null past this point.
            if (grandParent == null) return;

            // The store id from ContractBrowseTree is preferred over the raw name; the trailing
            // '/' is trimmed so the equality test below matches with or without it.
            var templatesRoot = Content.StorePlaces.Of(ContractBrowseTree.StoreIdNamed(databaseName) ?? databaseName,
                Content.StorePlace.Templates)?.TrimEnd('/');
            var itemPlace = item.Place;
            // Options whose item has no place, or lies outside the templates root as judged by
            // StorePlaces.IsBelow, get no group.
            if (string.IsNullOrWhiteSpace(itemPlace) || !Content.StorePlaces.IsBelow(itemPlace, templatesRoot))
                return;

            var grandParentPlace = grandParent.Place?.TrimEnd('/');
            // Example with root "/t": for an item at "/t/a/b/x", the grandparent "/t/a" differs
            // from the root and b's display name becomes the group; for "/t/a/x", the grandparent
            // is "/t" itself and no group is set.
            if (string.Equals(grandParentPlace, templatesRoot, StringComparison.OrdinalIgnoreCase))
                return;

            option.GroupName = parent.DisplayName;
        }

        public ComponentData GetComponent(string id)
        {
            return _inner.GetComponent(id);
        }

        public List<ComponentData> GetPageComponents()
        {
            // Returns null when the inner provider does not implement
            // IPageComponentCollectionProvider.
            return (_inner as IPageComponentCollectionProvider)?.GetPageComponents();
        }

        public List<string> GetRootPlaceholders()
        {
            return _inner.GetRootPlaceholders();
        }

        public List<string> GetPlaceholders(string componentId)
        {
            return _inner.GetPlaceholders(componentId);
        }

        public List<ComponentData> GetComponents(string placeholderKey)
        {
            return _inner.GetComponents(placeholderKey);
        }

        public bool IsValidPlaceholder(string functionArgsPlaceholder)
        {
            return _inner.IsValidPlaceholder(functionArgsPlaceholder);
        }

        public ComponentData GetParentComponent(string componentId)
        {
            return _inner.GetParentComponent(componentId);
        }

        public ComponentData GetParentComponentFromPlaceholder(string functionArgsPlaceholder)
        {
            return _inner.GetParentComponentFromPlaceholder(functionArgsPlaceholder);
        }

        public PlaceholderSettings GetPlaceholderSettings(string placeholderKey)
        {
            return _inner.GetPlaceholderSettings(placeholderKey);
        }

        public ComponentsProviderSettings GetComponentsProviderSettings()
        {
            return _inner.GetComponentsProviderSettings();
        }

        public SharedComponentTargetInfo GetSharedComponentTarget(string componentId)
        {
            return _inner.GetSharedComponentTarget(componentId);
        }

        public ContentItemReference GetRichTextProfile(string profile)
        {
            return _inner.GetRichTextProfile(profile);
        }

        public Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId,
            string id, string name, bool addToSharedLayout = false)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.CreateComponent(placeholderKey, placeholderIndex, componentTypeId, id, name,
                    addToSharedLayout);
            }
        }

        public Task<RestoreComponentData> DeleteComponent(string componentId, bool deleteSharedDatasources = false)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.DeleteComponent(componentId, deleteSharedDatasources);
            }
        }

        public Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData)
        {
            using (new TrackEditOperationDisabler())
            {
                // Normalization only runs for a non-blank payload; a null restoreComponentData or
                // empty snapshot is forwarded unchanged.
                if (!string.IsNullOrWhiteSpace(restoreComponentData?.SerializedDatasourceItems))
                {
                    // The payload is JSON despite the serializer's name; a malformed string throws
                    // here, inside the disabler scope, before the inner restore runs.
                    var snapshot = JsonConvert.DeserializeObject<ItemYamlSerializer.SerializedItems>(
                        restoreComponentData.SerializedDatasourceItems);
                    ItemYamlSerializer.NormalizeItemNamesForRestore(snapshot);
                    // Overwrites the property on the caller's object, so the caller sees the
                    // normalized payload after this call.
                    restoreComponentData.SerializedDatasourceItems = JsonConvert.SerializeObject(snapshot);
                }

                return _inner.RestoreComponent(componentId, restoreComponentData);
            }
        }

        public Task<string> MoveComponent(string componentId, string targetPlaceholderKey, int targetIndex)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.MoveComponent(componentId, targetPlaceholderKey, targetIndex);
            }
        }

        public Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string> idMap)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.DuplicateComponent(componentId, idMap);
            }
        }

        public Task<ComponentData> RenameComponent(string componentId, string newName)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.RenameComponent(componentId, newName);
            }
        }

        public Task<ComponentData> UpdateRenderingParameters(string componentId, Dictionary<string, string> parameters)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.UpdateRenderingParameters(componentId, parameters);
            }
        }

        public Task<ComponentData> UpdateRenderingRules(string componentId, string rulesJson, string rawRulesXml = null)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.UpdateRenderingRules(componentId, rulesJson, rawRulesXml);
            }
        }

        public Task<ComponentData> LinkComponent(ContentItemReference component, string placeholderKey,
            int placeholderIndex)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.LinkComponent(component, placeholderKey, placeholderIndex);
            }
        }

        public Task<ComponentData> ConvertToShared(string componentId, string targetFolderId)
        {
            using (new TrackEditOperationDisabler())
            {
                return _inner.ConvertToShared(componentId, targetFolderId);
            }
        }

        /// <summary>
        /// Reflects the inner provider, since the wrapper's own IComponentCopyProvider declaration
        /// says nothing about real support.
        /// </summary>
        public bool SupportsComponentCopy => _inner is IComponentCopyProvider;

        public Task<ComponentData> CopyComponentFrom(IComponentsProvider sourceProvider, ComponentData sourceComponent,
            string targetPlaceholderKey, int targetIndex, Dictionary<string, string> idMap)
        {
            // Throws NotSupportedException here, unlike the ContentWriteUnavailableException used
            // by the layout routes.
            if (!(_inner is IComponentCopyProvider copyInner))
                throw new NotSupportedException("This page type does not support pasting components copied from another page.");

            using (new TrackEditOperationDisabler())
            {
                return copyInner.CopyComponentFrom(sourceProvider, sourceComponent, targetPlaceholderKey, targetIndex,
                    idMap);
            }
        }
    }

    public static class ComponentCopySupport
    {
        /// <summary>
        /// Resolves a usable copy provider or null, looking past the wrapper's always-present
        /// interface declaration.
        /// </summary>
        public static IComponentCopyProvider GetCopyProvider(IComponentsProvider provider)
        {
            if (provider is EditOperationTrackingGuardComponentsProvider guard)
            {
                // A wrapper around a provider that cannot copy yields null; otherwise the wrapper
                // itself is returned so the copy still runs inside its disabler.
                if (!guard.SupportsComponentCopy) return null;
                return guard;
            }

            // Any other provider is returned only if it implements IComponentCopyProvider
            // directly.
            return provider as IComponentCopyProvider;
        }
    }
}
