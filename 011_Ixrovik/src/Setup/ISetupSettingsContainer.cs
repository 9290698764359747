using Ixrovik.Content;
using Ixrovik.Settings;

namespace Ixrovik.Setup;

/// <summary>
/// How setup reaches the shipped settings container and its configuration items without naming any
/// content-store type.
/// </summary>
public interface ISetupSettingsContainer
{
    /// <summary>Whether the container item exists.</summary>
    bool ContainerExists { get; }

    /// <summary>Creates the container when absent. Returns the container's ID.</summary>
    string EnsureContainer();

    /// <summary>Creates the shipped child containers missing from the container, and leaves every
    /// existing child unchanged.</summary>
    void EnsureChildren();

    /// <summary>The search configuration's item ID, and whether it exists.</summary>
    (bool Exists, string Id) GetSearchInfo();

    /// <summary>Creates the search configuration when absent. Returns the item ID.</summary>
    string EnsureSearch();

    /// <summary>The shipped settings-source item of one model, if present in the tree.</summary>
    ContentItemDescriptor GetShippedModelSource(string key);

    /// <summary>Applies a shipped model to its configuration item; returns false when the item is absent.</summary>
    bool ApplyShippedModel(string key, AiModelConfig installedModel);

    /// <summary>The current parent of a setting, or null when it does not exist.</summary>
    string GetModelParentId(SettingsId modelId);

    /// <summary>Whether this deployment keeps per-function MCP tool items.</summary>
    bool KeepsMcpToolItems { get; }

    /// <summary>The shipped per-function tool folders under the tools container, as found in the
    /// tree.</summary>
    IEnumerable<ContentItemDescriptor> GetMcpToolFolders();

    /// <summary>The shipped home of the package-native MCP tools.</summary>
    ContentItemDescriptor GetOrCreateMcpToolsFolder();
}
