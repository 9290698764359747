using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Operations;
using Sitecore.Data.Items;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Editing of components on one page. Component ids are strings while component types are Guids,
/// and placeholder positions are 0-based.
/// </summary>
public interface IComponentsProvider
{
    /// <summary>
    /// Insert options are looked up per placeholder key.
    /// </summary>
    IList<ComponentType> GetInsertOptions(string placeholderKey);

    /// <summary>
    /// Create a component in a placeholder.
    /// </summary>
    /// <param name="placeholderKey">The target placeholder key (required).</param>
    /// <param name="placeholderIndex">Position within placeholder (0-based).</param>
    /// <param name="componentTypeId">ID of component type/template.</param>
    /// <param name="id">Optional ID for the component (e.g. for T3-Components)</param>
    /// <param name="name">Display name for the component (given to the algorithm for some components)</param>
    Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, System.Guid componentTypeId, string id, string name);

    /// <summary>
    /// Get component details.
    /// </summary>
    ComponentData GetComponent(string id);

    /// <summary>
    /// Delete a component and all its descendants.
    /// The returned data is used to restore the deleted items
    /// </summary>
    Task<RestoreComponentData> DeleteComponent(string componentId);

    /// <summary>
    /// Takes the RestoreComponentData that DeleteComponent returned, so callers must keep that
    /// object to undo a deletion.
    /// </summary>
    Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData);

    /// <summary>
    /// Moves an existing component to a new location.
    /// Supports moving within and across placeholders and pages.
    /// </summary>
    /// <param name="componentId">ID of component to move.</param>
    /// <param name="targetPlaceholderKey">Destination placeholder key (required).</param>
    /// <param name="targetIndex">Position in target placeholder (0-based).</param>
    Task<string> MoveComponent(string componentId, string targetPlaceholderKey, int targetIndex);


    /// <summary>
    /// Lists the page's top-level placeholders; GetPlaceholders lists those inside one component.
    /// </summary>
    List<string> GetRootPlaceholders();
    List<string> GetPlaceholders(string componentId);
    /// <summary>
    /// Components are listed per placeholder key; combine with GetPlaceholders to walk nested
    /// components.
    /// </summary>
    List<ComponentData> GetComponents(string placeholderKey);
    bool IsValidPlaceholder(string functionArgsPlaceholder);
    ComponentData GetParentComponent(string componentId);

    /// <summary>
    /// Duplicates a component (and all its children/datasources) to the same placeholder.
    /// </summary>
    /// <param name="componentId">ID of component to duplicate.</param>
    /// <param name="idMap">Pre-allocated ID map for nested duplication. If null, IDs are auto-generated.</param>
    /// <returns>Newly created component data.</returns>
    Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string>? idMap);

    /// <summary>
    /// Renames a component by updating its rendering name and datasource item name.
    /// </summary>
    Task<ComponentData> RenameComponent(string componentId, string newName);

    /// <summary>
    /// Parameters are a string-to-string map, and the call returns ComponentData like the other
    /// mutating calls.
    /// </summary>
    Task<ComponentData> UpdateRenderingParameters(string componentId, Dictionary<string, string> parameters);

    /// <summary>
    /// Links an existing component (and all its children/datasources) to a new placeholder,
    /// optionally at a specific index. Used for moving components.
    /// </summary>
    Task<ComponentData> LinkComponent(Item component, string placeholderKey, int placeholderIndex);
    ComponentData GetParentComponentFromPlaceholder(string functionArgsPlaceholder);
    PlaceholderSettings GetPlaceholderSettings(string placeholderKey);
    ComponentsProviderSettings GetComponentsProviderSettings();

    /// <summary>
    /// Gets information about whether a component (or its datasource) is shared by multiple pages.
    /// </summary>
    SharedComponentTargetInfo? GetSharedComponentTarget(string componentId);

    /// <summary>
    /// Converts a local component/datasource to a shared item by moving it to the shared library.
    /// </summary>
    Task<ComponentData> ConvertToShared(string componentId, string? targetFolderId);

    /// <summary>
    /// Returns the rich-field profile item that should be active for the supplied profile name, falling back
    /// to the Rich Text | General item when no profile is supplied or the requested profile cannot be resolved.
    /// The returned item resolves its rich toolbars via inheritance, so callers can use it directly as the
    /// effective profile — either by passing its ID to the rich text editor or by reading its allowed buttons.
    /// </summary>
    Sitecore.Data.Items.Item GetRichTextProfile(string profile);
}
