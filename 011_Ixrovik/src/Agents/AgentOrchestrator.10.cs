/*
 * Two private helpers of the orchestrator that read an agent back from the repository after work
 * has run. One writes a diagnostic persistent log event that summarizes the agent's assistant
 * messages and unfinished tool calls. The other, when it is given a report baseline, queues a
 * prompt for the parent agent that describes how a child run ended. Both catch every exception and
 * only write a warning to the trace log, so callers can await them without guarding.
 */
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {
        /// <summary>
        /// Captures effective chat/tool-call state only, independent of model/provider choice.
        /// </summary>
        private async Task LogAgentExecutionSnapshotAsync(
            Guid agentId,
            Guid? runId,
            Guid? sessionId,
            string? userId,
            Guid? parentAgentId,
            string stage,
            string source,
            string? summary = null)
        {
            try
            {
                // Messages are loaded because every count below comes from them; a missing agent
                // yields an empty list, so the event is still written with zero counts and a null
                // status.
                var agent = await _agentRepository.GetAgentAsync(agentId, includeMessages: true);
                var messages = agent?.Messages ?? new List<AgentChatMessage>();
                // The role is compared case-insensitively, so "Assistant" and "assistant" both
                // count and all other roles are ignored.
                var assistantMessages = messages.Where(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase)).ToList();
                var incomplete = assistantMessages.Where(m => !m.IsCompleted).ToList();
                // A null ToolCalls list counts as no calls, and only incomplete calls from all
                // assistant messages are gathered.
                var pendingToolCalls = assistantMessages
                    .SelectMany(message => message.ToolCalls ?? new List<AgentToolCall>())
                    .Where(toolCall => !toolCall.IsCompleted)
                    .ToList();
                // The active message is the one with the highest MessageIndex, with ties broken by
                // the newest CreatedDate; with indices 3 and 5 it picks 5 whether or not that
                // message is completed.
                var active = assistantMessages
                    .OrderByDescending(message => message.MessageIndex)
                    .ThenByDescending(message => message.CreatedDate)
                    .FirstOrDefault();

                // firstToolCalls holds at most 10 entries while pendingToolCalls carries the full
                // count, and the previews are cut to 300 and 200 characters, which keeps the
                // payload bounded.
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = runId,
                    SessionId = sessionId,
                    UserId = userId,
                    ParentAgentId = parentAgentId,
                    EventType = "diagnostic",
                    Stage = stage,
                    Status = agent?.Status.ToString(),
                    Source = source,
                    Summary = summary,
                    Payload = new
                    {
                        agentStatus = agent?.Status.ToString(),
                        agentStatusMessagePreview = BuildLogPreview(agent?.StatusMessage, 300),
                        totalMessages = messages.Count,
                        totalAssistantMessages = assistantMessages.Count,
                        incompleteAssistantMessages = incomplete.Count,
                        pendingToolCalls = pendingToolCalls.Count,
                        firstToolCalls = pendingToolCalls
                            .Take(10)
                            .Select(toolCall => new
                            {
                                toolCall.ToolCallId,
                                toolCall.FunctionName,
                                toolCall.MessageId
                            })
                            .ToList(),
                        activeAssistantMessage = active == null ? null : new
                        {
                            active.Id,
                            active.MessageIndex,
                            active.IsCompleted,
                            contentLength = active.Content?.Length ?? 0,
                            toolCallsCount = active.ToolCalls?.Count ?? 0,
                            pendingToolCalls = active.ToolCalls?.Count(toolCall => !toolCall.IsCompleted) ?? 0,
                            contentPreview = BuildLogPreview(active.Content, 200)
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // A repository or logging failure only produces a warning, so taking a snapshot
                // never interrupts the execution it describes.
                _traceLog.Warn($"[PERSISTENT LOG] Failed to capture execution snapshot for agent {agentId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports how a finished child run ended as a queued prompt in its parent's
        /// transcript.
        /// </summary>
        private async Task NotifyParentOfChildRunEndAsync(
            Guid agentId,
            string? failure,
            int? reportBaseline)
        {
            // A null baseline means no report is wanted, and the method returns before any
            // repository call.
            if (reportBaseline == null)
            {
                return;
            }

            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId);

                // Only a run handed down by a parent reports back.
                if (agent?.ParentAgentId == null)
                {
                    return;
                }

                // Any failure text passed in overrides the stored status with Error, whatever the
                // agent record says.
                var status = failure != null ? AgentChatStatus.Error : agent.Status;

                // The run's last say of what happened.
                var outcome = await _agentRepository.GetLatestTurnOutcomeAsync(
                    agentId,
                    "report-to-parent");

                // The baseline is known to be non-null here because of the early return at the
                // top.
                if (!ChildRunReport.ShouldReport(status, outcome, reportBaseline!.Value))
                {
                    return;
                }

                var parent = await _agentRepository.GetAgentAsync(agent.ParentAgentId.Value);

                // A missing or closed parent gets no report.
                if (parent == null || parent.Status == AgentChatStatus.Closed)
                {
                    return;
                }

                // Only a cost-limit stop fetches extra warning text; every other status passes
                // null to Compose.
                var warning = status == AgentChatStatus.CostLimitReached
                    ? await GetCostLimitStopAsync(agent)
                    : null;

                // The prompt is queued on the parent, with the child's id as the sender and the
                // child's UserId; the failure text takes precedence over the stored StatusMessage.
                await _agentRepository.AddPromptToQueueAsync(
                    parent.Id,
                    ChildRunReport.Compose(agentId, status, outcome?.FinalAnswer, failure ?? agent.StatusMessage, warning),
                    agentId,
                    userId: agent.UserId);

                _traceLog.Info($"[CHILD REPORT] Queued the {status} report of agent {agentId} for parent {parent.Id}");
            }
            catch (Exception ex)
            {
                // The child's run has already ended, so the wake-up is best-effort.
                _traceLog.Warn($"[CHILD REPORT] Could not report the end of agent {agentId}'s run to its parent: {ex.Message}");
            }
        }
    }
}
