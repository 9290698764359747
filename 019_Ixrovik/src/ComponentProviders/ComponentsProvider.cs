/*
 * Defines the component type entry used for insert options and a decorator over
 * IComponentsProvider. Every member that returns data directly is passed straight to the wrapped
 * provider. Every member that returns a Task (create, delete, restore, move, duplicate, rename,
 * parameter update, link and convert to shared) runs the inner call inside a
 * TrackEditOperationDisabler scope. Because each returns the inner Task as-is, the scope ends when
 * the inner method hands back its Task, not when that Task completes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders
{
	/// <summary>
	/// One insertable component type: its GUID, display name, icon, description, group name and
	/// thumbnail.
	/// </summary>
	public class ComponentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public string Icon { get; set; }
        public string Description { get; set; }

        public string GroupName { get; set; }
        public string Thumbnail { get; set; }
    }

    /// <summary>
    /// ComponentsProviderFactory checks for this type before wrapping, so a provider is wrapped at
    /// most once.
    /// </summary>
    public class EditOperationTrackingGuardComponentsProvider : IComponentsProvider
    {
        private readonly IComponentsProvider _inner;

        public EditOperationTrackingGuardComponentsProvider(IComponentsProvider inner)
        {
            // A null inner provider is rejected here, which lets every forwarding member call
            // _inner without a null check.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        /// <summary>
        /// Direct-result members forward unchanged, with no scope around them.
        /// </summary>
        public IList<ComponentType> GetInsertOptions(string placeholderKey) =>
            _inner.GetInsertOptions(placeholderKey);

        public ComponentData GetComponent(string id) => _inner.GetComponent(id);

        public List<string> GetRootPlaceholders() => _inner.GetRootPlaceholders();

        public List<string> GetPlaceholders(string componentId) => _inner.GetPlaceholders(componentId);

        public List<ComponentData> GetComponents(string placeholderKey) => _inner.GetComponents(placeholderKey);

        public bool IsValidPlaceholder(string functionArgsPlaceholder) =>
            _inner.IsValidPlaceholder(functionArgsPlaceholder);

        public ComponentData GetParentComponent(string componentId) => _inner.GetParentComponent(componentId);

        public ComponentData GetParentComponentFromPlaceholder(string functionArgsPlaceholder) =>
            _inner.GetParentComponentFromPlaceholder(functionArgsPlaceholder);

        public PlaceholderSettings GetPlaceholderSettings(string placeholderKey) =>
            _inner.GetPlaceholderSettings(placeholderKey);

        public ComponentsProviderSettings GetComponentsProviderSettings() =>
            _inner.GetComponentsProviderSettings();

        public SharedComponentTargetInfo GetSharedComponentTarget(string componentId) =>
            _inner.GetSharedComponentTarget(componentId);

        public Sitecore.Data.Items.Item GetRichTextProfile(string profile) => _inner.GetRichTextProfile(profile);

        public Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId,
            string id, string name)
        {
            // The return leaves the using block, so the scope is disposed as soon as the inner
            // CreateComponent returns its Task. Any work that Task does after its first await runs
            // outside the scope.
            using (new TrackEditOperationDisabler())
            {
                return _inner.CreateComponent(placeholderKey, placeholderIndex, componentTypeId, id, name);
            }
        }

        public Task<RestoreComponentData> DeleteComponent(string componentId)
        {
            using (new TrackEditOperationDisabler())
            {
                // The result type is the one RestoreComponent accepts back, and it is passed
                // through untouched.
                return _inner.DeleteComponent(componentId);
            }
        }

        public Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData)
        {
            using (new TrackEditOperationDisabler())
            {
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
                // idMap is the caller's own dictionary object, so any entries the inner provider
                // adds are visible to the caller afterwards.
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

        public Task<ComponentData> LinkComponent(Sitecore.Data.Items.Item component, string placeholderKey, int placeholderIndex)
        {
            using (new TrackEditOperationDisabler())
            {
                // The item and index are forwarded as given; this wrapper checks neither.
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
    }
}
