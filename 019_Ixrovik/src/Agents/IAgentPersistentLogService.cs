/*
 * Contract for writing persistent agent log events and reading recent entries by agent and run, or
 * by project and task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Agents;

public interface IAgentPersistentLogService
{
	Task LogAsync(AgentPersistentLogEvent logEvent);

	Task<List<AgentPersistentLogEntry>> GetRecentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200);

	Task<List<AgentPersistentLogEntry>> GetRecentProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200);
}
