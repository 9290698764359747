using Ixrovik.Models;

namespace Ixrovik.Setup;

/// <summary>
/// Builds agent context for JavaScript tool items.
/// </summary>
public interface IJavaScriptToolItems
{
    /// <summary>
    /// Builds the context that is saved for the tool item.
    /// </summary>
    AgentContextData BuildPersistedContext(Guid toolId);

    /// <summary>
    /// Returns false when the tool adds nothing, leaving dynamicData unset.
    /// </summary>
    bool TryEnrich(Guid toolId, AgentContextData context, out Dictionary<string, object> dynamicData);
}
