namespace Ixrovik.Agents;

/// <summary>
/// Result of an atomic approve/reject update on a tool call.
/// </summary>
public enum ToolCallUpdateOutcome
{
    /// <summary>
    /// Updated means this caller won the atomic update; AlreadyResolved means a concurrent approve
    /// or reject got there first, so the caller must not act as if it decided the call.
    /// </summary>
    Updated,
    NotFound,
    AlreadyResolved
}
