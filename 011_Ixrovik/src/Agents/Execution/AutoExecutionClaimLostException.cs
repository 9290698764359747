namespace Ixrovik.Agents.Execution;

/// <summary>
/// Thrown when an auto-mode function dispatch finds its stored execution claim
/// missing: the tool call was not run, and the caller must surface the failure
/// as it would any other dispatch error.
/// </summary>
public sealed class AutoExecutionClaimLostException : Exception
{
    /// <summary>
    /// The id is kept so callers can tie the failure back to the specific tool call.
    /// </summary>
    public AutoExecutionClaimLostException(string toolCallId) : base(
        $"Execution claim for tool call {toolCallId} was not granted; the call was not run.") =>
        ToolCallId = toolCallId;

    public string ToolCallId { get; }
}
