/*
 * Maps the internal AgentChatStatus and AgentExecutionStatus enums, and loosely spelled status
 * strings, onto one set of camelCase status strings sent to clients. For values they don't list,
 * the enum overloads fall back to the enum's ToString name. NormalizeClientStatus maps those
 * PascalCase names back onto the camelCase constants, so both paths agree.
 */
namespace Ixrovik.Models
{
    public static class AgentStatusContract
    {
        /// <summary>
        /// The constants are also case labels in NormalizeClientStatus, so changing a value changes
        /// both what is emitted and what is accepted there.
        /// </summary>
        public const string New = "new";
        public const string Running = "running";
        public const string WaitingForApproval = "waitingForApproval";
        public const string WaitingForInput = "waitingForInput";
        public const string Completed = "completed";
        public const string Closed = "closed";
        public const string Error = "error";
        public const string Idle = "idle";
        public const string CostLimitReached = "costLimitReached";

        /// <summary>
        /// A null status stays null instead of becoming a default value.
        /// </summary>
        public static string ToClientStatus(AgentChatStatus? status)
        {
            return status.HasValue ? ToClientStatus(status.Value) : null;
        }

        public static string ToClientStatus(AgentChatStatus status)
        {
            switch (status)
            {
                case AgentChatStatus.New:
                    return New;
                case AgentChatStatus.Running:
                    return Running;
                case AgentChatStatus.WaitingForApproval:
                    return WaitingForApproval;
                case AgentChatStatus.WaitingForInput:
                    return WaitingForInput;
                case AgentChatStatus.Completed:
                    return Completed;
                case AgentChatStatus.Closed:
                    return Closed;
                case AgentChatStatus.Error:
                    return Error;
                case AgentChatStatus.Idle:
                    return Idle;
                case AgentChatStatus.CostLimitReached:
                    return CostLimitReached;
                // Any value without a case, including an undefined number cast to the enum,
                // returns ToString: the member name, or its digits such as "7".
                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// Execution states collapse onto the chat vocabulary: Queued and Running both give
        /// "running", and Cancelled gives "idle". None of the listed cases yields new,
        /// waitingForInput, closed or costLimitReached.
        /// </summary>
        public static string ToClientStatus(AgentExecutionStatus status)
        {
            switch (status)
            {
                case AgentExecutionStatus.Queued:
                case AgentExecutionStatus.Running:
                    return Running;
                case AgentExecutionStatus.WaitingForApproval:
                    return WaitingForApproval;
                case AgentExecutionStatus.Completed:
                    return Completed;
                case AgentExecutionStatus.Error:
                    return Error;
                case AgentExecutionStatus.Cancelled:
                    return Idle;
                default:
                    return status.ToString();
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, covering PascalCase enum names and the camelCase
        /// constants. For example, "Queued" becomes "running", while "RUNNING" or any unknown text
        /// comes back unchanged.
        /// </summary>
        public static string NormalizeClientStatus(string status)
        {
            // Null, empty and whitespace-only input is returned as given, so null stays null and "
            // " stays "  ".
            if (string.IsNullOrWhiteSpace(status))
                return status;

            switch (status)
            {
                case "New":
                case New:
                    return New;
                case "Queued":
                case "queued":
                case "Running":
                case Running:
                    return Running;
                case "WaitingForApproval":
                case WaitingForApproval:
                    return WaitingForApproval;
                case "WaitingForInput":
                case WaitingForInput:
                    return WaitingForInput;
                case "Completed":
                case Completed:
                    return Completed;
                case "Closed":
                case Closed:
                    return Closed;
                case "Error":
                case Error:
                    return Error;
                case "Idle":
                case Idle:
                    return Idle;
                case "CostLimitReached":
                case CostLimitReached:
                    return CostLimitReached;
                // These cancelled and stopped spellings all become "idle", the same result
                // ToClientStatus gives for AgentExecutionStatus.Cancelled.
                case "Cancelled":
                case "canceled":
                case "Stopped":
                case "stopped":
                    return Idle;
                default:
                    return status;
            }
        }
    }
}
