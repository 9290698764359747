/*
 * Turns a list of optional agent ids into distinct, non-empty ids, and closes agents one by one.
 * Each agent first tries a close through the orchestrator, then falls back to a forced close. The
 * two methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Tasks
{
    public static class ProjectAgentClosure
    {
        public static List<Guid> DistinctAssignedAgents(IEnumerable<Guid?> assignedAgentIds)
        {
            if (assignedAgentIds == null)
            {
                return new List<Guid>();
            }

            // Nulls and Guid.Empty are dropped before deduplicating, so {A, null, A, Empty, B}
            // yields [A, B] in first-seen order.
            return assignedAgentIds
                .Where(id => id.HasValue && id.Value != Guid.Empty)
                .Select(id => id.Value)
                .Distinct()
                .ToList();
        }

        public static async Task CloseAgentsAsync(
            IEnumerable<Guid> agentIds,
            Func<Guid, Task<bool>> closeWithOrchestratorAsync,
            Func<Guid, Task> forceCloseAsync)
        {
            if (agentIds == null)
            {
                return;
            }

            // Agents are handled sequentially: each agent's awaits finish before the next agent
            // starts.
            foreach (var agentId in agentIds)
            {
                var closed = false;
                if (closeWithOrchestratorAsync != null)
                {
                    try
                    {
                        closed = await closeWithOrchestratorAsync(agentId);
                    }
                    catch
                    {
                        // A throwing orchestrator call counts as a failed close, so the forced
                        // close still gets a chance to run.
                        closed = false;
                    }
                }

                // The forced close runs only when the orchestrator did not report success and a
                // force delegate was supplied.
                if (closed || forceCloseAsync == null)
                {
                    continue;
                }

                try
                {
                    // Exceptions here are swallowed, so one agent that fails to close does not
                    // stop the loop over the rest.
                    await forceCloseAsync(agentId);
                }
                catch
                {
                }
            }
        }
    }
}
