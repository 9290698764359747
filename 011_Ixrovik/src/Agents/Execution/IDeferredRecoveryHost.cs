namespace Ixrovik.Agents.Execution;

/// <summary>
/// Agent lifecycle a deferred recovery retry depends on. Implemented in the editor,
/// which is where the execution locks, the lease repository, and agent loading live; the
/// coordinator itself stays host-free so the timing and retire decisions below are
/// reachable from the test project without dragging the whole executable in.
/// </summary>
/// <typeparam name="TAgent">The editor's agent entity type, left generic so this assembly
/// never has to name it.</typeparam>
public interface IDeferredRecoveryHost<TAgent> where TAgent : class
{
    /// <summary>True when this process already holds the agent's execution lock.</summary>
    bool IsExecutingHere(Guid agentId);

    /// <summary>
    /// Reloads the agent and, only if an erroring stamp still recovers it, loads it and
    /// repairs it: either to Stopped, or — when the stamp is stale or subsumed — to
    /// WaitingForTool with any genuine tool work left resumable. Null when the stamp no
    /// longer validates, or when the repair could not load the agent, so no reload needed.
    /// </summary>
    Task<TAgent?> LoadIfStillRecoverableAsync(Guid agentId);

    /// <summary>True when the agent's execution lock is currently free.</summary>
    Task<bool> IsLeaseFreeAsync(Guid agentId);

    /// <summary>The production restart-with-lease recovery, owned by the host.</summary>
    Task<AgentRecoveryOutcome> RecoverAsync(TAgent agent);
}
