/*
 * Declares the operations on a page's component tree. Components are addressed by string id and
 * placed by placeholder key plus integer index. Reads walk placeholders, components and parents.
 * Edits create, delete, move, duplicate, rename, link, reconfigure and convert components to
 * shared, most of them asynchronously and returning ComponentData.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders;

public interface IComponentsProvider
{
    /// <summary>Menu-only request. Returns eligible insert steps (may tag/filter disabled ones).</summary>
    IList<ComponentType> GetInsertOptions(GetInsertOptionsRequest request);

    /// <summary>
    /// The caller supplies both the new id and name; addToSharedLayout defaults to false.
    /// </summary>
    Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId, string id, string name, bool addToSharedLayout = false);
    ComponentData GetComponent(string id);

    /// <summary>
    /// The RestoreComponentData returned here is the type RestoreComponent takes with the component
    /// id, so a caller keeps it to undo the deletion.
    /// </summary>
    Task<RestoreComponentData> DeleteComponent(string componentId, bool deleteSharedDatasources = false);
    Task RestoreComponent(string componentId, RestoreComponentData restoreComponentData);

    /// <summary>
    /// Returns a string, unlike the neighbouring edits that return ComponentData.
    /// </summary>
    Task<string> MoveComponent(string componentId, string targetPlaceholderKey, int targetIndex);

    List<string> GetRootPlaceholders();
    List<string> GetPlaceholders(string componentId);
    List<ComponentData> GetComponents(string placeholderKey);

    bool IsValidPlaceholder(string placeholderKey);
    ComponentData GetParentComponent(string componentId);

    Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string> idMap);
    Task<ComponentData> RenameComponent(string componentId, string newName);
    Task<ComponentData> UpdateRenderingParameters(string componentId, Dictionary<string, string> parameters);
    /// <summary>
    /// rawRulesXml defaults to null, so rules may be passed as JSON alone.
    /// </summary>
    Task<ComponentData> UpdateRenderingRules(string componentId, string rulesJson, string rawRulesXml = null);
    Task<ComponentData> LinkComponent(ContentItemReference component, string placeholderKey, int placeholderIndex);

    ComponentData GetParentComponentFromPlaceholder(string placeholderKey);

    PlaceholderSettings GetPlaceholderSettings(string placeholderKey);

    ComponentsProviderSettings GetComponentsProviderSettings();

    SharedComponentTargetInfo GetSharedComponentTarget(string componentId);
    Task<ComponentData> ConvertToShared(string componentId, string targetFolderId);

    ContentItemReference GetRichTextProfile(string profile);
}

/// <summary>
/// Final is the per-item layout and Shared the layout common to all items. Personalization
/// reads the base layout without its personalization variants.
/// </summary>
public enum LayoutMode
{
    Final,
    Shared,
    Personalization
}
