namespace Ixrovik.Agents.Execution;

/// <summary>Result of a host's restart-with-lease recovery.</summary>
public enum AgentRecoveryOutcome
{
    /// <summary>
    /// Deferred means recovery could not run yet, for example while the lease is still held, and
    /// should be retried later.
    /// </summary>
    Recovered,
    Deferred,
    NotNeeded,
    Failed
}
