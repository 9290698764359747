namespace Ixrovik.Agents.Execution;

/// <summary>Result of an attempt to stop an orphaned run.</summary>
public enum OrphanedRunStopResult
{
    /// <summary>
    /// Only Stopped changes state; the others mean the run belongs to another instance or lease, or
    /// is not running at all.
    /// </summary>
    NotRunning,
    AssignedElsewhere,
    LeaseHeld,
    Stopped
}
