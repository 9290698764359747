namespace Ixrovik.Models;

/// <summary>
/// Members have no explicit values, so they are numbered by position, and inserting one shifts
/// every later number.
/// </summary>
public enum AgentChatStatus
{
    New,
    Running,
    WaitingForApproval,
    Completed,
    Error,
    Closed,
    Idle,           // Waiting within configured time limits for new prompts in queue
    CostLimitReached, // Agent stopped because cost limit was reached
    WaitingForInput // Agent idled waiting for user input
}
