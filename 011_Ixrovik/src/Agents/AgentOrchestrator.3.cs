using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Models;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Todo;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Orchestrates agent execution: recovers interrupted agents, creates or loads agents with their configuration and broadcasts their stream messages to clients.
    /// </summary>
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService
    {
        private async Task ExecuteAgentInternalAsync(
            Guid agentId,
            Guid profileId,
            string prompt,
            AgentExecutionContext context,
            Func<AgentStreamMessage, Task>? onMessage,
            CancellationToken cancellationToken = default,
            string? name = null)
        {
            // Create runner
            var runner = new AgentRunner(this, agentId);
            // Registering under the agent id replaces any earlier runner for that id.
            // SendMessageToAgentStreamAsync finds runners through this map, so a message sent
            // after this line goes to the new runner's execution.
            _runners[agentId] = runner;

            // The block guard is entered before the turn starts and is always exited in the
            // finally, so a throwing or cancelled turn still releases it.
            var blockExecution = AgentRunProcessBlockGuard.Shared.Enter("chat turn execution");
            try
            {
                await runner.StartTurnAsync(profileId, prompt, context, onMessage, cancellationToken, name);
            }
            finally
            {
                AgentRunProcessBlockGuard.Shared.Exit(blockExecution);
                // Only remove our own runner. After a local machine pass-off, a successor runner
                // may already be registered for the same agent id; removing by id would strand it.
                _runners.TryRemove(new System.Collections.Generic.KeyValuePair<Guid, AgentRunner>(agentId, runner));
            }
        }
    }
}
