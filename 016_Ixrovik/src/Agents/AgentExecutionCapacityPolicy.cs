/*
 * Decides whether an agent run must wait for a machine slot by counting snapshots of executions
 * that occupy a slot. It also classifies queued responses so that only brand-new queued runs are
 * treated as new. IsMachineCapacityReached builds its answer on CountActivelyRunningExecutions.
 */
namespace Ixrovik.Agents;

/// <summary>
/// Counts the agent runs that are actually consuming machine execution slots.
/// </summary>
public static class AgentExecutionCapacityPolicy
{
    public const string MachineCapacityReason = "machineCapacity";
    public const string MachineCapacityQueuedMessage = "Agent queued until a machine slot is available";

    /// <summary>
    /// Holds the status, task and loop state of one execution, so counting works without the live
    /// execution objects.
    /// </summary>
    public readonly struct ExecutionSlotSnapshot
    {
        public ExecutionSlotSnapshot(string status, bool hasActiveExecutionTask, bool isInExecutionLoop)
        {
            Status = status;
            HasActiveExecutionTask = hasActiveExecutionTask;
            IsInExecutionLoop = isInExecutionLoop;
        }

        public string Status { get; }
        public bool HasActiveExecutionTask { get; }
        public bool IsInExecutionLoop { get; }
    }

    public static int CountActivelyRunningExecutions(IEnumerable<ExecutionSlotSnapshot> executions)
    {
        // A snapshot counts only when all three hold: an active task, a place inside the execution
        // loop, and status Running in any case. A null sequence counts as zero.
        return (executions ?? Enumerable.Empty<ExecutionSlotSnapshot>())
            .Count(execution => execution.HasActiveExecutionTask &&
                                execution.IsInExecutionLoop &&
                                string.Equals(execution.Status, "Running", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsMachineCapacityReached(int maxRunningAgents, IEnumerable<ExecutionSlotSnapshot> executions)
    {
        // A limit of zero or less means no cap. For example, limit 2 with two counted runs plus
        // one Running run outside its loop gives 2 >= 2, so capacity is reached.
        return maxRunningAgents > 0 &&
               CountActivelyRunningExecutions(executions) >= maxRunningAgents;
    }

    /// <summary>
    /// Returns true when a response represents a brand-new queued execution — as opposed to a
    /// startup skip, an already-queued request, or an already-running request.
    /// </summary>
    public static bool RepresentsNewQueuedExecution(bool isQueuedStatus, string message)
    {
        if (!isQueuedStatus)
        {
            return false;
        }

        // Whole messages are matched, ignoring case; any other queued message, including null,
        // counts as a new execution.
        return !string.Equals(message, "Agent is already running", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(message, "Agent startup skipped because another execution was already started", StringComparison.OrdinalIgnoreCase);
    }
}
