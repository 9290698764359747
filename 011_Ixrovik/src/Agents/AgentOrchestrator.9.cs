using System.Diagnostics;
using System.Text.Json;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Search;

namespace Ixrovik.Agents;

/// <summary>
/// Orchestrates agent execution, tool calling, and persistence.
/// This service implements the agentic loop that allows AI agents to use tools.
/// Supports both root agents (standalone) and child agents (coordinator pattern).
/// </summary>
public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
{
    #region Helper Methods

    /// <summary>
    /// Executes an existing agent without creating any entities.
    /// Used by HandleCallAgent to execute waiting child agents.
    /// </summary>
    private async Task ExecuteAgentInternalAsync(
        Guid agentId,
        Guid profileId,
        AgentExecutionContext context,
        string? name,
        string prompt,
        CancellationToken cancellationToken,
        Func<AgentStreamMessage, Task> onMessage)
    {
        try
        {
            #region Implementation

            // An existing session is reused. Otherwise a local one is built for this call only,
            // with an AI user taken from the context, and it is not added to _sessions here.
            var session = _sessions.GetSessionIfExists(context.SessionId);
            if (session == null)
            {
                session = new EditSession
                {
                    SessionId = context.SessionId,
                    User = new User { Name = context.UserId, FullName = context.UserDisplayName, Ai = true }
                };
                _traceLog.Debug<AgentOrchestrator>($"Created ephemeral session for agent {agentId}");
            }

            // 1. Get or create agent (may read command managers - must be within the session scope)
            var (agent, profile, model) = await GetOrCreateAgentWithConfigAsync(agentId, profileId, context, session: session, name);

            // Persist request metadata so the run is correlatable in the DB.
            context.RequestId = await _agentRepository.EnsureRequestAsync(agentId, context.RequestId, context.RequestOrigin ?? "legacy-resume", context.ParentRequestId, context.RequestAdmittedAt);
            // The request is marked running before the runner lookup, so a missing runner still
            // ends up in the Error path below.
            await _agentRepository.SetRequestStatusAsync(agentId, context.RequestId.Value, "running", false);

            // 2. Execute via runner
            if (!_runners.TryGetValue(agentId, out var runner))
                throw new InvalidOperationException($"Runner not found for agent {agentId}");

            // The cost limit is recomputed from the agent on every run instead of being carried
            // over from an earlier execution.
            runner.Execution.CostLimit = McpExecutionPolicy.EffectiveCostLimit(agent);

            await runner.ExecuteAsync(agent, profile, model, context, prompt, CreateStreamingCallback(agentId, runner.Execution), cancellationToken);

            // 3. Send Completed event to parent stream (like root agent does)
            var updatedAgent = await _agentRepository.GetAgentAsync(agentId);
            // Waiting for approval or input leaves the request open (flag false), since the run
            // will resume. A missing agent row makes both inequalities true, so the status is
            // recorded as "unknown" with the flag true.
            if (context.RequestId.HasValue)
                await _agentRepository.SetRequestStatusAsync(agentId, context.RequestId.Value, updatedAgent?.Status.ToString() ?? "unknown", updatedAgent?.Status != AgentChatStatus.WaitingForApproval && updatedAgent?.Status != AgentChatStatus.WaitingForInput);
            await LogPersistedExecutionSnapshotAsync(agentId, context.RunId, context.SessionId, context.UserId, agent?.ParentAgentId, "AgentOrchestrator.ExecuteAgentInternalAsync", "post-runner-return", "Runner returned control to the orchestrator");
            // Waiting states get no Completed message, because the client must still act. Only a
            // log entry records that the message was skipped.
            if (updatedAgent?.Status == AgentChatStatus.WaitingForApproval || updatedAgent?.Status == AgentChatStatus.WaitingForInput)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = context.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "completion",
                    Stage = "message-skipped",
                    Status = updatedAgent.Status.ToString(),
                    Source = "AgentOrchestrator.ExecuteAgentInternalAsync",
                    Summary = "Completed message skipped because the agent is still waiting for user action"
                });
            }
            else if (updatedAgent?.Status == AgentChatStatus.Error)
            {
                // Runner returned without throwing but set the agent to Error status
                // (e.g. RateLimitException caught inside RunAsync, or an empty reply)
                var errorMsg = updatedAgent.StatusMessage ?? "Agent execution failed";

                // If sending this message throws, the general catch sets the agent to Error and
                // tries to send a second Error message.
                await onMessage(new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.Error,
                    Error = errorMsg
                });
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = context.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "completion",
                    Stage = "error-broadcast",
                    Status = updatedAgent.Status.ToString(),
                    Source = "AgentOrchestrator.ExecuteAgentInternalAsync",
                    Summary = "Error message broadcast to clients (runner returned without throwing)",
                    Success = false,
                    Error = errorMsg
                });
            }
            else
            {
                // Any status other than Error or the two waiting states, including a missing row,
                // is reported to clients as "completed".
                await onMessage(new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.Completed,
                    Data = new CompletionStatusData
                    {
                        Status = "completed"
                    }
                });
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = context.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "completion",
                    Stage = "message-sent",
                    Status = updatedAgent?.Status.ToString(),
                    Source = "AgentOrchestrator.ExecuteAgentInternalAsync",
                    Summary = "Completed message sent to clients"
                });
            }

            #endregion
        }
        catch (OperationCanceledException)
        {
            _traceLog.Info($"Agent {agentId} was cancelled by user");

            // Update agent status to Idle (or Closed if CloseAfterCancellation)
            try
            {
                // The runner or its Execution may be missing at this point. Either case falls back
                // to Idle instead of throwing inside the handler.
                bool closeAfter = _runners.TryGetValue(agentId, out var r) && r?.Execution?.CloseAfterCancellation == true;
                // A cancelled agent ends as Closed only when its execution asked for it; otherwise
                // it returns to Idle so it can be run again.
                if (closeAfter)
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed);
                else
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
            }
            catch (Exception ex)
            {
                // A failed status write is only logged, so the original cancellation is still
                // rethrown below.
                _traceLog.Error($"Failed to update agent status after cancellation: {ex.Message}");
            }

            // Don't send Error or Completed - client already received Cancelled
            throw;
        }
        catch (Exception ex)
        {
            _traceLog.Error($"Error executing agent {agentId}: {ex.Message}", ex);

            // CRITICAL: Update agent status to Error so it doesn't show as Running
            try
            {
                // Status and message are written before the stream message, so a client that
                // reloads sees Error even if the send below fails.
                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, $"Execution failed: {ex.Message}. Please try again or contact support.");
            }
            catch (Exception statusEx)
            {
                _traceLog.Error($"Failed to update agent status to Error: {statusEx.Message}");
            }

            // Send a single Error message to stream so client sees it
            try
            {
                // A failing stream send is swallowed so that the original exception, not this one,
                // reaches the caller.
                await onMessage(new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.Error,
                    Error = ex.Message
                });
            }
            catch (Exception msgEx)
            {
                _traceLog.Error($"Failed to send error message to stream: {msgEx.Message}");
            }

            // DO NOT send additional error messages here - could cause client-side splicing
            throw;
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Reads a child agent's next message index from the DB.
    /// Returns null for agents without a parent, or if the index can't be read -
    /// the caller then falls back to the message-less payload format rather than
    /// failing the tool call.
    /// </summary>
    private async Task<int?> GetChildAgentMessageCountAsync(Agent agent)
    {
        // Both a null agent and a root agent yield null, and the caller then uses the message-less
        // payload.
        if (agent == null || agent.ParentAgentId == null)
            return null;

        try
        {
            // Read failures are downgraded to a warning and null, so a failed read never fails the
            // tool call.
            return await _agentRepository.GetNextMessageIndexAsync(agent.Id);
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"[CHILD REPORT] Could not read the message index of agent {agent.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Logs a snapshot of the persisted agent row. Used to bisect stray writes
    /// that overwrite persisted columns we never intended to overwrite (e.g.
    /// RequestAdmittedAt / RequestOrigin / EffectiveModel sometimes flipping
    /// back to null between checkpoints during a long orchestrator run).
    /// </summary>
    private async Task LogPersistedExecutionSnapshotAsync(
        Guid agentId,
        Guid? runId,
        Guid? sessionId,
        string? userId,
        Guid? parentAgentId,
        string stage,
        string source,
        string? summary)
    {
        try
        {
            // allowClosed is set so that checkpoints can still be logged after the agent was
            // closed.
            var persisted = await _agentRepository.GetAgentAsync(agentId);

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = runId,
                SessionId = sessionId,
                UserId = userId,
                ParentAgentId = parentAgentId,
                EventType = "checkpoint",
                Stage = stage,
                Status = persisted?.Status.ToString(),
                Payload = new
                {
                    statusMessage = persisted?.StatusMessage,
                    updatedAt = persisted == null ? null : new System.Nullable<DateTime>(persisted.UpdatedDate)
                },
                Source = source,
                Summary = summary
            });
        }
        catch
        {
            // Forensic logging must never disturb the orchestrator's flow.
        }
    }

    #endregion
}
