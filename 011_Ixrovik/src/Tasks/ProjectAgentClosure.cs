/*
 * Shuts down agents assigned to project tasks: collects distinct non-empty agent ids, then closes
 * each through the orchestrator and falls back to a forced close when that fails.
 */
namespace Ixrovik.Tasks;

public static class ProjectAgentClosure
{
    /// <summary>
    /// Null and empty ids are dropped and duplicates removed, so each agent is closed once; a null
    /// input gives an empty list.
    /// </summary>
    public static List<Guid> DistinctAssignedAgents(IEnumerable<Guid?> assignedAgentIds) =>
        assignedAgentIds == null ? [] : assignedAgentIds.Where(id => id.HasValue && id.Value != Guid.Empty).Select(id => id.Value).Distinct().ToList();

    public static async Task CloseAgentsAsync(IEnumerable<Guid> agentIds, Func<Guid, Task<bool>> closeWithOrchestratorAsync, Func<Guid, Task> forceCloseAsync)
    {
        if (agentIds == null) return;
        foreach (var agentId in agentIds)
        {
            // An exception from the orchestrator close counts as not closed, so the forced close
            // still runs.
            var closed=false;if(closeWithOrchestratorAsync!=null){try{closed=await closeWithOrchestratorAsync(agentId).ConfigureAwait(false);}catch{closed=false;}}
            // Forced-close errors are swallowed so one failing agent does not stop the remaining
            // ones.
            if(!closed&&forceCloseAsync!=null){try{await forceCloseAsync(agentId).ConfigureAwait(false);}catch{}}
        }
    }
}
