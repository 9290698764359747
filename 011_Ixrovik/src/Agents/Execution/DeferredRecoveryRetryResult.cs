namespace Ixrovik.Agents.Execution;

/// <summary>Result of one deferred recovery retry.</summary>
public enum DeferredRecoveryRetryResult
{
    /// <summary>
    /// Only Recovered finishes the work; Deferred and LeaseStillHeld call for another retry, and
    /// Failed and Error end it.
    /// </summary>
    AlreadyExecutingHere,
    NoLongerNeeded,
    LeaseStillHeld,
    Recovered,
    Deferred,
    Failed,
    Error
}
