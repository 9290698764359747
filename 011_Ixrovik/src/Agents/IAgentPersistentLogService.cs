namespace Ixrovik.Agents;

/// <summary>
/// Service for adding records to the persisted agent log DB table.
/// </summary>
public interface IAgentPersistentLogService
{
    /// <summary>
    /// Persists a log entry for an agent.
    /// This method is non-throwing - failures are logged internally but don't propagate.
    /// </summary>
    Task LogAsync(AgentPersistentLogEvent logEvent);

    /// <summary>
    /// Gets recent persisted log entries for an agent.
    /// </summary>
    Task<List<AgentPersistentLogEntry>> GetRecentLogsAsync(Guid agentId, Guid? runId = null, int limit = 200);

    /// <summary>
    /// Gets recent persisted log entries for a project.
    /// </summary>
    Task<List<AgentPersistentLogEntry>> GetRecentProjectLogsAsync(Guid projectId, Guid? taskId = null, int limit = 200);
}
