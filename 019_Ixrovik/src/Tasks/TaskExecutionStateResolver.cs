/*
 * Maps a task's status, dependency, assignee and agent signals to one execution-state label by
 * checking them in a fixed priority order and returning at the first match, with all string
 * comparisons case-insensitive.
 */
using System;

namespace Ixrovik.Tasks
{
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
            // Task status comes first, so Done and Failed override every flag: a Failed task with
            // blocked dependencies returns AgentError.
            if (string.Equals(taskStatus, "Done", StringComparison.OrdinalIgnoreCase))
                return "Done";

            if (string.Equals(taskStatus, "Failed", StringComparison.OrdinalIgnoreCase))
                return "AgentError";

            // Blocked dependencies outrank Review and Waiting status and both limit flags.
            if (hasBlockedDependencies)
                return "WaitingForDependency";

            if (string.Equals(taskStatus, "Review", StringComparison.OrdinalIgnoreCase))
                return "WaitingForApproval";

            if (string.Equals(taskStatus, "Waiting", StringComparison.OrdinalIgnoreCase))
                return "Waiting";

            // The cost flag is checked before capacity, so when both are set the result is
            // WaitingForBudget.
            if (costLimitReached)
                return "WaitingForBudget";

            if (capacityReached)
                return "WaitingForCapacity";

            // With no agent status, the assignee type decides, and "user" and "Human" both map to
            // WaitingForUser; a non-empty unrecognized type falls through to the agent status
            // checks below.
            if (string.IsNullOrWhiteSpace(agentStatus))
            {
                if (string.Equals(assigneeType, "Agent", StringComparison.OrdinalIgnoreCase))
                    return "AgentNotStarted";

                if (string.Equals(assigneeType, "user", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(assigneeType, "Human", StringComparison.OrdinalIgnoreCase))
                {
                    return "WaitingForUser";
                }

                if (string.IsNullOrEmpty(assigneeType))
                    return "Unassigned";
            }

            if (string.Equals(agentStatus, "waitingForInput", StringComparison.OrdinalIgnoreCase))
                return "Questions";

            if (string.Equals(agentStatus, "waitingForApproval", StringComparison.OrdinalIgnoreCase))
                return "WaitingForToolApproval";

            // The same budget state can come from the agent's own status when the costLimitReached
            // flag was false.
            if (string.Equals(agentStatus, "costLimitReached", StringComparison.OrdinalIgnoreCase))
                return "WaitingForBudget";

            if (string.Equals(agentStatus, "error", StringComparison.OrdinalIgnoreCase))
                return "AgentError";

            if (string.Equals(agentStatus, "idle", StringComparison.OrdinalIgnoreCase))
                return "Starting";

            // A completed agent maps to WaitingForInput, while a closed one maps to
            // WaitingForUser.
            if (string.Equals(agentStatus, "completed", StringComparison.OrdinalIgnoreCase))
                return "WaitingForInput";

            if (string.Equals(agentStatus, "closed", StringComparison.OrdinalIgnoreCase))
                return "WaitingForUser";

            // Any other non-blank agent status is reported as Working.
            return "Working";
        }
    }
}
