namespace Ixrovik.Triggers;

/// <summary>
/// Individual fires the change by itself; Coalesced holds it back and counts it in the window
/// summary.
/// </summary>
public enum TriggerAdmissionDecision
{
    Individual,
    Coalesced
}

internal enum TriggerPathAnchorState
{
    None,
    Unresolved,
    Broken,
    Anchored
}

/// <summary>
/// Open, in-memory admission windows for whole-instance change triggers. The first
/// opening change in a fresh window stays Individual (fires by itself, starts the
/// window's stay-open clock); a later in-window change is Coalesced (suppressed at
/// the emit point, counted for the window's one summary). State is process-local
/// and ephemeral: nothing is persisted, and a process restart simply restarts
/// windows with a fresh sentence.
/// </summary>
public interface ITriggerPromptAllowance
{
    Task<TriggerAdmission> AdmitAsync(TriggerAdmissionRequest request);
    /// <summary>
    /// max caps how many past-due windows come back in one call.
    /// </summary>
    Task<IReadOnlyList<TriggerWindowKey>> DueWindowsAsync(int max);
    /// <summary>
    /// maxListed caps how many changes the summary lists by name.
    /// </summary>
    Task<TriggerWindowSummary> CloseAsync(TriggerWindowKey key, int maxListed);
    Task MarkDoneAsync(TriggerWindowKey key, string outcome);
    /// <summary>
    /// Drops windows older than age and reports whether any were removed.
    /// </summary>
    Task<bool> PruneAsync(TimeSpan age);
}
