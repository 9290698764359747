namespace Ixrovik.Settings.ItemBacked;

/// <summary>
/// Reads item-backed agent settings.
/// </summary>
public interface IAgentSettingsItemGraph
{
    /// <summary>The node for an item in the named database; null when absent there.</summary>
    AgentSettingsItemNode Get(string databaseName, Guid itemId);

    /// <summary>The whole subtree below an item; empty when the root is absent.</summary>
    IEnumerable<AgentSettingsItemNode> Descendants(string databaseName, Guid itemId);
}
