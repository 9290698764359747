using Ixrovik.Agents.Memory;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

/// <summary>
/// Single gate for the on-demand tool contract. The model (which never
/// writes Agent.Contexts) asks by tool name; this service statically
/// admits only AgentToolType.OnDemand tools, materializes exactly the admitted
/// names, re-synchronizes allowances, rebuilds live tools, and persists the state.
/// Nothing — even a hand-edited context row or profile — can materialize a type the
/// static allow-list rejects.
/// </summary>
public interface IAgentToolLoadService
{
    /// <summary>
    /// Materializes only the requested names that are AgentToolType.OnDemand;
    /// alreadyCallableToolNames lists tools the agent can call already and may be null.
    /// </summary>
    Task<ToolLoadOutcome> LoadToolsAsync(
        Agent agent,
        AgentProfile profile,
        IReadOnlyCollection<string> requestedNames,
        string loadedBy,
        string reason,
        IEnumerable<string> alreadyCallableToolNames = null);
}
