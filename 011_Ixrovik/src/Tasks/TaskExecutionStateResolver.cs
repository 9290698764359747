/*
 * Maps a task's status, blocker flag, assignee type and agent runtime status to one
 * execution-state label through a fixed order of checks, returning at the first match. Task status
 * and budget outrank agent status, which outranks capacity and assignment.
 */
using System;

namespace Ixrovik.Tasks;

/// <summary>
/// Resolves a task's execution state from its status, blocker relationships,
/// assignee type and the agent runtime state.
/// </summary>
public static class TaskExecutionStateResolver
{
    public static string ResolveExecutionState(
        string taskStatus,
        bool hasBlockedDependencies,
        string assigneeType,
        string agentStatus,
        bool costLimitReached,
        bool capacityReached)
    {
        // Done and Failed win over everything, even open blockers; every string match here ignores
        // case.
        if (string.Equals(taskStatus, "Done", StringComparison.OrdinalIgnoreCase)) return "Done";
        if (string.Equals(taskStatus, "Failed", StringComparison.OrdinalIgnoreCase)) return "AgentError";
        if (hasBlockedDependencies) return "WaitingForDependency";
        if (string.Equals(taskStatus, "Review", StringComparison.OrdinalIgnoreCase)) return "WaitingForApproval";
        if (string.Equals(taskStatus, "Waiting", StringComparison.OrdinalIgnoreCase)) return "Waiting";
        // Checked before the agent status, so a running agent still shows WaitingForBudget when
        // the cost flag is set.
        if (costLimitReached) return "WaitingForBudget";

        if (string.Equals(agentStatus, "running", StringComparison.OrdinalIgnoreCase)) return "Working";
        if (string.Equals(agentStatus, "waitingForInput", StringComparison.OrdinalIgnoreCase)) return "Questions";
        if (string.Equals(agentStatus, "waitingForApproval", StringComparison.OrdinalIgnoreCase)) return "WaitingForToolApproval";
        if (string.Equals(agentStatus, "costLimitReached", StringComparison.OrdinalIgnoreCase)) return "WaitingForBudget";
        if (string.Equals(agentStatus, "error", StringComparison.OrdinalIgnoreCase)) return "AgentError";
        if (string.Equals(agentStatus, "completed", StringComparison.OrdinalIgnoreCase)) return "WaitingForInput";
        if (string.Equals(agentStatus, "closed", StringComparison.OrdinalIgnoreCase)) return "WaitingForUser";

        bool assignedToAgent = string.Equals(assigneeType, "Agent", StringComparison.OrdinalIgnoreCase);
        bool agentIdle = string.IsNullOrWhiteSpace(agentStatus)
            || string.Equals(agentStatus, "new", StringComparison.OrdinalIgnoreCase)
            || string.Equals(agentStatus, "idle", StringComparison.OrdinalIgnoreCase);
        // Example: an Agent-assigned task whose agent status is "idle" gives WaitingForCapacity
        // when capacity is reached, and otherwise falls through to Starting.
        if (capacityReached && assignedToAgent && agentIdle) return "WaitingForCapacity";

        if (string.IsNullOrWhiteSpace(agentStatus))
        {
            if (assignedToAgent) return "AgentNotStarted";
            if (string.Equals(assigneeType, "user", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assigneeType, "Human", StringComparison.OrdinalIgnoreCase))
            {
                return "WaitingForUser";
            }
            // Only null or empty gives Unassigned; a whitespace or unknown assignee type with no
            // agent status ends at Working.
            if (string.IsNullOrEmpty(assigneeType)) return "Unassigned";
        }

        if (string.Equals(agentStatus, "idle", StringComparison.OrdinalIgnoreCase)) return "Starting";
        // Reached for agent status "new" or any unrecognised value.
        return "Working";
    }
}
