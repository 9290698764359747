namespace Ixrovik.Models;

/// <summary>
/// Agent access levels.
/// </summary>
[PreserveNames]
public enum AgentAccessLevel
{
    /// <summary>
    /// The numeric values are ordered, so a higher level grants at least what a lower one does;
    /// keep new levels in order.
    /// </summary>
    None = 0,
    View = 1,
    FullAccess = 2
}

/// <summary>
/// Agent chat statuses (matching AgentChatSession.Status item).
/// </summary>
public enum AgentChatStatus
{
    /// <summary>
    /// Values mirror the session's stored status item, so reordering or renumbering changes how
    /// saved sessions read back.
    /// </summary>
    New = 0,
    Running = 1,
    WaitingForApproval = 2,
    Completed = 3,
    Error = 4,
    Closed = 5,
    Idle = 6,
    CostLimitReached = 7,
    WaitingForInput = 8
}

/// <summary>
/// Agent executor execution statuses (higher-level than agent chat statuses).
/// </summary>
public enum AgentExecutionStatus
{
    /// <summary>
    /// These numbers are persisted or sent to clients, so existing values must never be renumbered.
    /// </summary>
    Queued = 0,          // Not yet started
    Running = 1,         // Currently executing
    WaitingForApproval = 2,  // Paused on tool approval
    Completed = 3,       // Execution finished successfully
    Error = 4,           // Execution failed with error
    Cancelled = 5        // User or system cancelled execution
}

/// <summary>
/// Agent prompt statuses.
/// </summary>
public enum AgentPromptStatus
{
    /// <summary>
    /// Held differs from Pending only in needing a manual start before processing begins.
    /// </summary>
    Pending = 0,
    Processing = 1,
    Processed = 2,
    Cancelled = 3,
    Failed = 4,
    Held = 5  // Task queued with StartImmediately=false, waiting for manual start
}

/// <summary>
/// Visibility modes for agent access control.
/// </summary>
[PreserveNames]
public enum AgentVisibilityMode
{
    /// <summary>
    /// PreserveNames keeps these member names stable, so renaming one breaks stored or exchanged
    /// values.
    /// </summary>
    Private = 0,
    ProjectMembers = 1,
    ExplicitMembers = 2
}

/// <summary>
/// Principal types for agent members.
/// </summary>
[PreserveNames]
public enum AgentMemberPrincipalType
{
    User = 0,
    Role = 1
}

/// <summary>
/// Stream message types for real-time agent streaming.
/// </summary>
public enum AgentStreamMessageType
{
    /// <summary>
    /// Clients switch on these numbers; append new kinds at the end rather than inserting.
    /// </summary>
    StatusUpdate = 0,     // "thinking", "calling_tool", "waiting_for_approval", etc.
    ContentChunk = 1,     // Streamed text content
    ToolCall = 2,         // Tool call details
    ToolResult = 3,       // Tool execution result
    EditOperations = 4,   // Edit operations proposed
    Heartbeat = 5,        // Keep-alive during long operations
    Completed = 6,        // Execution finished successfully
    Error = 7,            // Error occurred
    ContextUpdate = 8     // Dynamic context data updated
}
