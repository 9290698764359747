/*
 * Finds the tool calls that an agent waiting for input can resume, and writes diagnostic snapshots
 * of an agent's stored conversation. GetResumableToolCallsAsync reloads the agent and its messages
 * from the repository. It narrows the saved tool calls to unresolved ones and then drops any that
 * still require approval. LogDatabaseStateSnapshotAsync also reloads the agent and turns its
 * message and tool-call counts into a persistent diagnostic event. Failures in loading, approval
 * checks or snapshotting are written to the trace log as warnings, and the method then returns an
 * empty list, skips the call or writes no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Associated Agent.Run - A top level orchestractor for the agent. Just few lines of code.
    /// Purpose of this class is to provide single point to run any version of agents from the code.
    /// So the logic how to run the syastem should never duplicate and this class should be single point of logic to run the agents
    /// </summary>
    public partial class AgentRunner
    {
        /// <summary>
        /// Returns the resumable tool calls, oldest first. An empty list can mean the agent is null
        /// or not WaitingForInput, the reload failed, or no saved call passed the filters.
        /// </summary>
        public async Task<List<AgentToolCall>> GetResumableToolCallsAsync(
            Agent agent,
            EditFunctions functions,
            AgentFunctionCallContext callContext)
        {
            // A null agent also returns here, because agent?.Status is then null and does not
            // equal WaitingForInput.
            if (agent?.Status != AgentChatStatus.WaitingForInput)
            {
                return new List<AgentToolCall>();
            }

            Agent persistedAgent;
            try
            {
                persistedAgent = await _agentRepository.GetAgentAsync(agent.Id, loadMessages: true);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to load persisted messages for WaitingForInput agent {agent.Id}: {ex.Message}");
                return new List<AgentToolCall>();
            }

            // Calls from all messages are flattened into one list. A call is pending only if it is
            // not completed, not pruned (a null IsPruned counts as not pruned), has no function
            // error, and has a non-blank id and function name. Messages with null ToolCalls, and a
            // null persisted agent, add nothing.
            var pendingToolCalls = (persistedAgent?.Messages ?? new List<AgentChatMessage>())
                .SelectMany(message => message.ToolCalls ?? new List<AgentToolCall>())
                .Where(toolCall => toolCall != null
                    && !toolCall.IsCompleted
                    && toolCall.IsPruned != true
                    && string.IsNullOrEmpty(toolCall.FunctionError)
                    && !string.IsNullOrWhiteSpace(toolCall.ToolCallId)
                    && !string.IsNullOrWhiteSpace(toolCall.FunctionName))
                .OrderBy(toolCall => toolCall.CreatedDate)
                .ToList();

            if (!pendingToolCalls.Any())
            {
                _traceLog.Warn<AgentRunner>($"[EXECUTE] Agent {agent.Id} is WaitingForInput but has no unresolved tool calls to resume.");
                return new List<AgentToolCall>();
            }

            // When functions is not an AgentFunctions, no approval check is made, so every pending
            // call is returned unfiltered.
            if (functions is not AgentFunctions agentFunctions)
            {
                return pendingToolCalls;
            }

            var resumableToolCalls = new List<AgentToolCall>();
            foreach (var toolCall in pendingToolCalls)
            {
                // A non-empty ApprovalBy is taken as an approval already on record, so the call is
                // kept without evaluating approval again.
                if (!string.IsNullOrEmpty(toolCall.ApprovalBy))
                {
                    resumableToolCalls.Add(toolCall);
                    continue;
                }

                try
                {
                    // The stored name, arguments and thought signature are rebuilt into a
                    // FunctionCall so that the approval rules can evaluate the saved call.
                    var approvalInfo = agentFunctions.GetApprovalInfo(new FunctionCall
                    {
                        Name = toolCall.FunctionName,
                        Arguments = toolCall.FunctionArguments,
                        ThoughtSignature = toolCall.ThoughtSignature
                    }, callContext, true);

                    // A null approval result is treated as NotRequired. Any status except Required
                    // makes the call resumable.
                    var approvalStatus = approvalInfo?.Status ?? ApprovalStatus.NotRequired;
                    if (approvalStatus != ApprovalStatus.Required)
                    {
                        resumableToolCalls.Add(toolCall);
                    }
                }
                catch (Exception ex)
                {
                    // A call whose approval check throws is left out of the result, and the
                    // remaining calls are still evaluated.
                    _traceLog.Warn<AgentRunner>($"[EXECUTE] Failed to evaluate pending tool call {toolCall.ToolCallId} for WaitingForInput recovery: {ex.Message}");
                }
            }

            return resumableToolCalls;
        }

        private async Task LogDatabaseStateSnapshotAsync(
            Guid agentId,
            Guid? runId,
            Guid? sessionId,
            string userId,
            Guid? parentAgentId,
            string source,
            string stage,
            string summary)
        {
            try
            {
                var agent = await _agentRepository.GetAgentAsync(agentId, loadMessages: true);
                var messages = agent?.Messages ?? new List<AgentChatMessage>();
                // The role match ignores case, so "Assistant" and "assistant" both count. Messages
                // with other roles are left out of every count below.
                var assistantMessages = messages.Where(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase)).ToList();
                var agentIncompleteMessages = assistantMessages.Where(m => !m.IsCompleted).ToList();
                // This filter checks only completion and pruning. Unlike the resume filter, it
                // does not check errors, ids or null calls.
                var activeToolCalls = assistantMessages
                    .SelectMany(m => m.ToolCalls ?? new List<AgentToolCall>())
                    .Where(tc => !tc.IsCompleted && tc.IsPruned != true)
                    .ToList();
                // The latest message has the highest MessageIndex, with CreatedDate breaking ties.
                // The result is null when there are no assistant messages.
                var latestMessage = assistantMessages
                    .OrderByDescending(m => m.MessageIndex)
                    .ThenByDescending(m => m.CreatedDate)
                    .FirstOrDefault();

                // The agent status is recorded both on the event and inside the payload, and the
                // stage, source and summary arguments are copied onto the event as given.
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
                        statusMessage = BuildLogPreview(agent?.StatusMessage, 300),
                        messageCount = messages.Count,
                        assistantMessages = assistantMessages.Count,
                        agentIncompleteMessages = agentIncompleteMessages.Count,
                        activeToolCalls = activeToolCalls.Count,
                        toolCallSample = activeToolCalls.Take(10).Select(tc => new
                        {
                            toolCallId = tc.ToolCallId,
                            functionName = tc.FunctionName,
                            messageId = tc.MessageId
                        }).ToList(),
                        latestMessage = latestMessage == null ? null : new
                        {
                            id = latestMessage.Id,
                            messageIndex = latestMessage.MessageIndex,
                            isCompleted = latestMessage.IsCompleted,
                            contentLength = latestMessage.Content?.Length ?? 0,
                            toolCallCount = latestMessage.ToolCalls?.Count ?? 0,
                            activeToolCallCount = (latestMessage.ToolCalls ?? new List<AgentToolCall>()).Count(tc => !tc.IsCompleted),
                            preview = BuildLogPreview(latestMessage.Content, 200)
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure while loading or logging is caught and ends with this warning, so a
                // failed snapshot does not propagate to the caller.
                _traceLog.Warn<AgentRunner>($"[PERSISTENT LOG] Failed to capture conversation snapshot for agent {agentId}: {ex.Message}");
            }
        }
    }
}
