using System;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

/// <summary>
/// Synchronizes active AgentAllowance cache rows from current profile definitions.
///
/// Called at agent creation time, profile mutation time, and after migrations that
/// touch allowance-relevant configuration.  NEVER called on execution paths.
///
/// This is the only code that writes to AgentAllowance.  Authorization checks
/// query AgentAllowance exclusively and never read profile definitions directly.
/// </summary>
public interface IAgentAllowanceSynchronizationService
{
    /// <summary>
    /// Synchronizes all active allowance cache rows for the given agent.
    /// Idempotent — safe to call multiple times.  Uses MERGE-style semantics:
    /// inserts new rows, refreshes existing ones.
    /// </summary>
    /// <param name="agentId">Target agent</param>
    /// <param name="grantedBy">Username of the admin triggering synchronization, or null for system-initiated sync</param>
    Task SyncForAgentAsync(Guid agentId, string grantedBy = null);

    /// <summary>
    /// Synchronizes all active allowance cache rows for the given agent,
    /// using the provided profile instead of fetching from the DataStore.
    /// </summary>
    Task SyncForAgentAsync(Guid agentId, AgentProfile profile, string grantedBy = null);
}
