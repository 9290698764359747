/*
 * Per-call batch outcome; the enum's zero default is Execute.
 */
namespace Ixrovik.Agents.Execution;

public enum ToolCallBatchDecision
{
    Execute,
    ReuseResult,
    Reject,
    Block
}
