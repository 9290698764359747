using System;
using Newtonsoft.Json.Linq;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The rendering and the decision behind an automated child's report-to-parent
    /// user message, in one place so every execution path behaves the same way. Only a
    /// sub-agent's turn produces one: its automatic-trigger metadata is what makes this a child at all.
    /// </summary>
    public static class ChildRunReport
    {
        public const string ReportToParentFunctionName = "report-to-parent";

        /// <summary>
        /// Ceiling on the final-answer excerpt carried into the parent's context.
        /// </summary>
        public const int MaxAnswerLength = 6000;

        /// <summary>
        /// True when the chat's last message carries an automatic-trigger origin, i.e. this turn was
        /// started by something other than a user turn. Read defensively: the metadata is free-form JSON.
        /// </summary>
        public static bool IsAutomatedTurn(string triggerMetadata)
        {
            // Automated means there is an origin.type that is present and not "user". Missing,
            // unparseable or user origins all count as not automated.
            if (string.IsNullOrWhiteSpace(triggerMetadata)) return false;

            try
            {
                string triggerType = JObject.Parse(triggerMetadata)["origin"]?["type"]?.ToString();
                return !string.IsNullOrWhiteSpace(triggerType)
                    && !string.Equals(triggerType, "user", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether this turn's outcome is reportable to the parent.
        /// </summary>
        public static bool ShouldReport(AgentChatStatus status, AgentTurnOutcome outcome, int firstRunMessageIndex)
        {
            // With no outcome, only an error is reported; the automation check cannot run without
            // metadata.
            if (outcome == null) return status == AgentChatStatus.Error;
            if (!IsAutomatedTurn(outcome.TriggerMetadata)) return false;

            // True when the chat's last message is at or after where this run began, i.e. the run
            // wrote something.
            bool advanced = outcome.LastMessageIndex >= firstRunMessageIndex;
            switch (status)
            {
                case AgentChatStatus.Completed:
                    // A completed turn that called a function is not reported, so the report is
                    // not sent twice when the child used a function call.
                    return advanced && !outcome.CalledFunction;

                case AgentChatStatus.Error:
                    return true;

                // Only when the turn advanced: a stop before it logged anything leaves the chat
                // where it already was, and the report would say nothing more.
                case AgentChatStatus.WaitingForApproval:
                case AgentChatStatus.CostLimitReached:
                case AgentChatStatus.WaitingForInput:
                    return advanced;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The message text for an outcome whose ShouldReport decision was true.
        /// </summary>
        public static string Compose(Guid childAgentId, AgentChatStatus status, string finalAnswer, string statusMessage,
            AgentCostLimitCheck costLimit = null)
        {
            // Trimmed before truncation, so the cap counts only visible characters.
            string answer = Truncate(finalAnswer?.Trim());

            string summary;
            string ancestorLine = null;
            switch (status)
            {
                case AgentChatStatus.Completed:
                    summary = "Finished";
                    break;
                case AgentChatStatus.Error:
                    summary = string.IsNullOrWhiteSpace(statusMessage)
                        ? "Stopped with an error"
                        : "Stopped with an error: " + statusMessage.Trim();
                    break;
                case AgentChatStatus.CostLimitReached:
                    // An ancestor budget is named only when the check says a limit was reached;
                    // otherwise the child is described as stopping at its own limit.
                    AgentCostBudgetLink budgeted = costLimit?.Reached == true ? costLimit.Ancestor : null;
                    summary = budgeted == null ? "Stopped at its cost limit before finishing" : "Stopped before finishing";
                    ancestorLine = budgeted == null ? null : DescribeAncestorBudget(budgeted, costLimit);
                    break;
                case AgentChatStatus.WaitingForApproval:
                    summary = "Paused: waiting for the user to approve a tool call in its chat. It continues once the user decides";
                    break;
                case AgentChatStatus.WaitingForInput:
                    summary = "Paused: waiting for the user to answer a question in its chat";
                    break;
                default:
                    summary = "Ended with status " + status.ToString();
                    break;
            }

            string header = $"{summary} (agent {childAgentId}).";
            if (ancestorLine != null)
            {
                header += " " + ancestorLine;
            }
            if (string.IsNullOrEmpty(answer))
            {
                // Only a completed turn notes a missing answer; other statuses already explain
                // themselves in the header.
                return status == AgentChatStatus.Completed ? header + " It wrote no final message." : header;
            }
            return status == AgentChatStatus.Completed
                ? header + "\n\n" + answer
                : header + "\n\nIts last message:\n" + answer;
        }

        /// <summary>
        /// The limit line naming the budget that stopped the child, so the right cost limit gets raised.
        /// </summary>
        private static string DescribeAncestorBudget(AgentCostBudgetLink ancestor, AgentCostLimitCheck costLimit)
        {
            string spent = AgentCostBudget.Format(costLimit.Spend) + " of " + AgentCostBudget.Format(costLimit.Limit) + " spent";
            // Depth 0 is the reader's own budget, so it is phrased in the second person and told
            // not to restart the agent.
            string budget = ancestor.Depth == 0
                ? null
                : $"The cost budget of ancestor agent {AgentCostBudget.NameOf(ancestor)} is used up: {spent} by it and its sub-agents. "
                  + "It resumes when the user raises that agent's cost limit.";

            return ancestor.Depth == 0
                ? $"Your cost budget is used up: {spent} by you and your sub-agents. It resumes when the user raises your cost limit; do not start it again."
                : budget;
        }

        private static string Truncate(string answer)
        {
            if (string.IsNullOrEmpty(answer) || answer.Length <= MaxAnswerLength) return answer;
            // Example: a 9000-char answer keeps 6000 chars plus a note reading "6000 of 9000", so
            // the result runs slightly past MaxAnswerLength.
            return answer.Substring(0, MaxAnswerLength)
                + $"\n[Cut after {MaxAnswerLength} of {answer.Length} characters; ask the sub-agent with send-prompt-to-agent for the rest.]";
        }
    }
}
