namespace Ixrovik.Agents.Execution;

/// <summary>
/// Decides whether a persisted assistant tool-call turn is replayed to the provider.
/// </summary>
public static class ToolCallReplayGuard
{
    /// <summary>
    /// True when the exchange started but has no persisted result.
    /// </summary>
    public static bool StartedWithoutResult(bool isCompleted, DateTime? executionStartedAt) =>
        !isCompleted && executionStartedAt.HasValue;
}
