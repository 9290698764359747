/*
 * Contract for starting, stopping and restarting agent runs and for reading an agent's current
 * execution; the lookup and restart results may be null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Models;

namespace Ixrovik.Agents;

public interface IAgentExecutionService
{
	Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request, CancellationToken cancellationToken = default(CancellationToken));

	Task<StopAgentResponse> StopAgentAsync(StopAgentRequest request);

	AgentExecution? GetAgentExecution(Guid agentId);

	Task<RunAgentResponse?> RestartAgentAsync(Guid agentId);
}
