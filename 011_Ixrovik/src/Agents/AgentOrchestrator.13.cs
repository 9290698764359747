using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Models;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Todo;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Orchestrates agent execution: recovers interrupted agents, creates or loads agents with their configuration and broadcasts their stream messages to clients.
    /// </summary>
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService
    {
        private async Task<AgentRecoveryOutcome> RecoverAgentAsync(
            Models.Agent agent,
            string triggerSource)
        {
            try
            {
                // The order is an explicit ProfileId, then a profile name matched without regard
                // to case, then the user's default. Each branch either assigns resolvedProfileId
                // or returns Failed, so it is always set past this block.
                Guid resolvedProfileId;

                // Resolve profile: profile ID > profile name > user's default
                if (agent.ProfileId.HasValue)
                {
                    resolvedProfileId = agent.ProfileId.Value;
                }
                else if (!string.IsNullOrWhiteSpace(agent.ProfileName))
                {
                    var profiles = AiHelper.GetAgentProfiles();
                    // Only the first profile whose name matches is used. A null profile list is
                    // treated the same as a missing name and parks the agent as Idle.
                    var profileById = profiles?.FirstOrDefault(p =>
                        p.Name.Equals(agent.ProfileName, StringComparison.OrdinalIgnoreCase));

                    if (profileById != null)
                    {
                        resolvedProfileId = profileById.Id;
                        _traceLog.Info<AgentOrchestrator>($"Resolved profile '{agent.ProfileName}' to ID {resolvedProfileId} for agent {agent.Id}");
                    }
                    else
                    {
                        // Profile not found - set to Idle
                        await _agentRepository.UpdateAgentStatusAsync(
                            agent.Id,
                            AgentChatStatus.Idle,
                            $"Agent was interrupted. Profile '{agent.ProfileName}' no longer exists.");

                        _traceLog.Warn<AgentOrchestrator>($"Cannot restart agent {agent.Id}: Profile '{agent.ProfileName}' not found. Set to Idle.");
                        // A missing profile leaves the agent Idle with a message for the user
                        // rather than Error, so the user can pick another profile and continue.
                        return AgentRecoveryOutcome.Failed;
                    }
                }
                else
                {
                    // No profile specified - use default
                    var defaultProfile = AiHelper.GetDefaultAgentProfile();
                    if (defaultProfile != null)
                    {
                        resolvedProfileId = defaultProfile.Id;
                        _traceLog.Info<AgentOrchestrator>($"Using default profile {resolvedProfileId} for agent {agent.Id}");
                    }
                    else
                    {
                        await _agentRepository.UpdateAgentStatusAsync(
                            agent.Id,
                            AgentChatStatus.Idle,
                            $"Agent was interrupted. Please select a profile to continue.");

                        _traceLog.Warn<AgentOrchestrator>($"Cannot restart agent {agent.Id}: No profile available. Set to Idle.");
                        return AgentRecoveryOutcome.Failed;
                    }
                }

                // The restarted run executes as the owning user, but only if that user resolves and is still usable.
                var (runAccount, runAccountRefusal) = await InterruptedRunAccountAsync(agent.Id);
                if (runAccountRefusal != null)
                {
                    // A false result means another execution still holds the agent's lease, so the
                    // refusal could not be applied yet. The agent is reported as Deferred and
                    // retried later rather than Failed.
                    if (!await RefuseInterruptedRunAsync(agent.Id, AdmissionKind.Restart, triggerSource, runAccountRefusal))
                    {
                        _traceLog.Info<AgentOrchestrator>($"Deferred the refused recovery of agent {agent.Id} ({agent.Name}): another execution still owns its lease; retrying every {_deferredRecoveries.RetryInterval.TotalSeconds:0}s until it is released");
                        return AgentRecoveryOutcome.Deferred;
                    }

                    _traceLog.Warn<AgentOrchestrator>($"Not restarting agent {agent.Id} ({agent.Name}): {runAccountRefusal}");
                    return AgentRecoveryOutcome.Failed;
                }

                // When the run account resolves, its user name replaces the stored UserId, so the
                // restart runs under the name that now resolves. When no account comes back and
                // there is no refusal, the stored UserId is used.
                var resolvedUserId = runAccount?.UserName ?? agent.UserId;

                // Prefer the agent's originating session when it is still live on this machine; otherwise fall back to the same user's newest live session.
                var resolvedSessionId = agent.SessionId;
                var session = _sessions.GetConnectedSessionIfExists(agent.SessionId);
                if (session == null)
                {
                    // This is a fallback only. It picks the first connected session whose user
                    // name matches, ignoring case. If none matches, resolvedSessionId keeps the
                    // original, now disconnected, session id.
                    var liveSession = _sessions.GetConnectedSessions()?
                        .FirstOrDefault(s => string.Equals(s.User?.Name, resolvedUserId, StringComparison.OrdinalIgnoreCase));
                    if (liveSession != null)
                    {
                        resolvedSessionId = liveSession.SessionId;
                        _traceLog.Info<AgentOrchestrator>($"Using live fallback session {resolvedSessionId} for recovered agent {agent.Id} (original session {agent.SessionId})");
                    }
                }

                // Create run request with existing ID
                var runRequest = new RunAgentRequest
                {
                    AgentId = agent.Id,
                    SessionId = resolvedSessionId,
                    ProfileId = resolvedProfileId,
                    Mode = AgentModes.Normalize(agent.Mode),
                    ReasoningEffort = agent.ReasoningEffort,
                    ModelId = agent.Model,
                    UserId = resolvedUserId,
                    UserDisplayName = runAccount != null ? runAccount.DisplayName : agent.UserDisplayName,
                    Message = null, // Don't add new message - just re-execute from saved state
                    Deterministic = false,
                    Seed = null,
                    TriggerSource = triggerSource,
                    Context = agent.Context ?? new AgentContextData()
                };

                _traceLog.Info<AgentOrchestrator>($"Restarting agent {agent.Id} ({agent.Name})...");

                // Call existing RunAgentAsync which will create execution and start processing
                var response = await RunAgentAsync(runRequest, CancellationToken.None);

                // Started and Running both count as a live run. The reason string then decides
                // whether the outcome is Restarted, Deferred (the lease is still held elsewhere),
                // NotNeeded or Failed.
                var outcome = DeferredAgentRecoveries.ClassifyRunResponse(
                    response.Reason,
                    response.Status == AgentExecutionStatus.Queued || response.Status == AgentExecutionStatus.Running);
                if (outcome == AgentRecoveryOutcome.Deferred)
                {
                    _traceLog.Info<AgentOrchestrator>($"Deferred recovery of agent {agent.Id} ({agent.Name}): another execution still owns its lease; retrying every {_deferredRecoveries.RetryInterval.TotalSeconds:0}s until it is released");
                }
                else if (outcome == AgentRecoveryOutcome.Recovered)
                {
                    _traceLog.Info<AgentOrchestrator>($"Successfully restarted agent {agent.Id} ({agent.Name})");
                }
                else if (outcome == AgentRecoveryOutcome.NotNeeded)
                {
                    _traceLog.Info<AgentOrchestrator>($"Skipped recovery of agent {agent.Id} ({agent.Name}): it was stopped or finished before the restart held its lease");
                }
                else
                {
                    _traceLog.Warn<AgentOrchestrator>($"Failed to restart agent {agent.Id} ({agent.Name}): {response.Message}");
                }
                return outcome;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error restarting agent {agent.Id}: {ex.Message}", ex);

                // Update agent to Error status with helpful message
                try
                {
                    // The exception message is shown to the user through the agent status. If
                    // writing that status also fails, the second failure is only logged and the
                    // outcome stays Failed.
                    var message = $"Cannot restart: {ex.Message}. Please try again or contact support.";

                    await _agentRepository.UpdateAgentStatusAsync(
                        agent.Id,
                        AgentChatStatus.Error,
                        message);
                }
                catch (Exception updateEx)
                {
                    _traceLog.Error<AgentOrchestrator>($"Failed to update agent {agent.Id} status to Error: {updateEx.Message}");
                }

                return AgentRecoveryOutcome.Failed;
            }
        }

        // One sweep pass over the deferred-recovery queue.
        private async Task RetryDeferredRecoveriesAsync()
        {
            // This skips building a host and taking a timestamp when nothing is queued.
            if (_deferredRecoveries.IsEmpty) return;

            // Only entries due at the current UTC time are retried. The host wraps this
            // orchestrator so each due agent goes back through the normal recovery path.
            var attempts = await _deferredRecoveries.RetryDueAsync<Models.Agent>(DateTime.UtcNow, new DeferredRecoveryHost(this));

            foreach (var attempt in attempts)
            {
                if (attempt.Result == DeferredRecoveryRetryResult.Error)
                {
                    _traceLog.Error<AgentOrchestrator>($"Error retrying deferred recovery of agent {attempt.AgentId}: {attempt.Error?.Message}", attempt.Error);
                }
                else if (attempt.Result == DeferredRecoveryRetryResult.NoLongerNeeded)
                {
                    _traceLog.Info<AgentOrchestrator>($"Deferred recovery of agent {attempt.AgentId} no longer needed: it left the Running/WaitingForInput states or this instance");
                }
            }
        }

        private async Task<(Models.Agent, AgentProfile, AiModel)> GetOrCreateAgentWithConfigAsync(
            Guid agentId,
            Guid profileId,
            AgentExecutionContext context,
            EditSession session,
            string? name = null)
        {
            var agent = await _agentRepository.GetAgentAsync(agentId, true, false);

            // Keep @reasoning effort stable for a run unless the user explicitly changes it at composer time.
            var hasRequestedReasoningEffort = context.ReasoningEffort != null;
            // Null means no effort was requested, and the agent's stored effort is kept. Any
            // non-null value, even one that normalizes to null, counts as an explicit request and
            // overrides the stored value.
            var requestedReasoningEffort = hasRequestedReasoningEffort
                ? ReasoningEffortLevels.Normalize(context.ReasoningEffort)
                : null;
            context.ReasoningEffort = hasRequestedReasoningEffort
                ? requestedReasoningEffort
                : agent?.ReasoningEffort;

            // The repository write happens only when the normalized value differs from the stored
            // one. A failed write throws, so the run never starts with an effort that was not
            // saved.
            if (hasRequestedReasoningEffort && agent != null && requestedReasoningEffort != agent.ReasoningEffort)
            {
                var effortUpdated = await _agentRepository.UpdateAgentReasoningEffortAsync(agent.Id, requestedReasoningEffort);
                if (!effortUpdated)
                {
                    throw new InvalidOperationException("Failed to update agent reasoning effort");
                }

                agent.ReasoningEffort = requestedReasoningEffort;
            }

            AgentProfile profile;
            AiModel aiModel;
            // Profile and model lookups run inside the given edit session and the system content
            // scope. Leaving either scope would look them up under a different context.
            using (new EditSessionContextSwitcher(session))
            using (SystemContentScope.Enter())
            {
                // Check user profiles
                profile = AiHelper.GetAgentProfile(profileId);
                if (profile == null)
                {
                    throw new InvalidOperationException($"AI profile not found (ID: {profileId})");
                }

                Guid? requestedModelId = null;
                // A model id that is missing or not a Guid is treated as no request, and the
                // profile's default model is used.
                if (!string.IsNullOrWhiteSpace(context.ModelId) && Guid.TryParse(context.ModelId, out var parsedModelId))
                {
                    requestedModelId = parsedModelId;
                }

                aiModel = profile.GetModel(requestedModelId);
                if (aiModel == null)
                {
                    var profileName = profile.Name ?? profileId.ToString();
                    var errorMessage = $"AI model not found for profile '{profileName}'. ";
                    if (requestedModelId.HasValue)
                    {
                        errorMessage += $"Requested model ID: {requestedModelId.Value}. ";
                    }
                    errorMessage += "Please ensure the profile has a default model configured or set a default chat model in Ixrovik Settings.";
                    _traceLog.Error<AgentOrchestrator>(errorMessage);
                    throw new InvalidOperationException(errorMessage);
                }
            }

            if (agent == null)
            {
                var agentContext = context.Context ?? new AgentContextData();
                var seededTodos = PreconfiguredTodoSeeder.EnsurePreconfiguredTodos(agentContext, profile);

                var projectIdValue = TryReadAdditionalDataGuid(agentContext, "projectId");
                var taskIdValue = TryReadAdditionalDataGuid(agentContext, "taskId");

                agent = new Models.Agent
                {
                    Id = agentId,
                    Name = string.IsNullOrWhiteSpace(name) ? "New Chat" : name,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    UserDisplayName = context.UserDisplayName,
                    ProfileId = profile.Id,
                    ProfileName = profile.Name,
                    Model = aiModel.Name,
                    Mode = AgentModes.Normalize(context.Mode),
                    ReasoningEffort = context.ReasoningEffort,
                    Status = AgentChatStatus.Running,
                    CreatedDate = DateTime.UtcNow,
                    UpdatedDate = DateTime.UtcNow,
                    // Seed the new agent's cost cap from its profile.
                    CostLimit = profile.CostLimit,
                    ProjectId = projectIdValue,
                    TaskId = taskIdValue,
                    VisibilityModeValue = AgentVisibilityMode.Private
                };

                // Seed Context before creating Agent to ensure it's written to database
                agent.Context = agentContext;

                agent = await _agentRepository.CreateAgentAsync(agent);

                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, profile);

                // This notice has no run yet, so it is sent with Guid.Empty as the run id and 0 as
                // the sequence. Without a user id there is no recipient, so it is skipped. A
                // failure to notify is logged and does not stop the run.
                if (seededTodos && !string.IsNullOrEmpty(context.UserId))
                {
                    try
                    {
                        // Notify the client of the seeded todos.
                        Websockets.BroadcastAgentRunDelta(
                            agent.Id,
                            Guid.Empty,
                            context.UserId,
                            0,
                            "ContextUpdate",
                            new AgentContextUpdateData
                            {
                                AdditionalData = agentContext.AdditionalData
                            },
                            null);
                    }
                    catch (Exception notifyEx)
                    {
                        _traceLog.Error<AgentOrchestrator>($"Failed to send context update notification: {notifyEx.Message}");
                    }
                }
            }
            else
            {
                var agentContext = agent.Context;
                if (agent.TaskId.HasValue || agent.ProjectId.HasValue)
                {
                    if (PreconfiguredTodoSeeder.EnsurePreconfiguredTodosElevated(agentContext, profile))
                    {
                        agent.Context = agentContext;
                        await _agentRepository.UpdateAgentContextAsync(agent.Id, agentContext);

                        try
                        {
                            // Unlike the new-agent notice, this one passes a null user id and also
                            // carries ChildAgents.
                            Websockets.BroadcastAgentRunDelta(
                                agent.Id,
                                Guid.Empty,
                                null,
                                0,
                                "ContextUpdate",
                                new AgentContextUpdateData
                                {
                                    AdditionalData = agentContext.AdditionalData,
                                    ChildAgents = agentContext.ChildAgents
                                },
                                null);
                        }
                        catch (Exception notifyEx)
                        {
                            _traceLog.Error<AgentOrchestrator>($"Failed to send backfilled todo context notification: {notifyEx.Message}");
                        }
                    }
                }

                // Preload skills are applied for both new and existing agents. The active ids are
                // then read back, so AssignedSkillIds reflects what is stored.
                await _agentSkillAssignmentService.ApplyPreloadSkillsAsync(agent.Id, profile);
            }

            agent.AssignedSkillIds = await _agentSkillAssignmentService.GetActiveSkillIdsAsync(agent.Id);

            return (agent, profile, aiModel);
        }

        private AgentStreamMessageType MapChunkToMessageType(EditorAiResponse chunk)
        {
            // The order of these checks sets priority. Tool call beats tool result, which beats
            // incremental content. Only then is State checked: "finished" and "Error" are matched
            // exactly and with case. Any other non-empty state is a status update, and an empty
            // state falls back to a content chunk.
            if (chunk.ToolCall != null)
            {
                return AgentStreamMessageType.ToolCall;
            }

            if (chunk.ToolResult != null)
            {
                return AgentStreamMessageType.ToolResult;
            }

            if (chunk.IsIncremental)
            {
                return AgentStreamMessageType.ContentChunk;
            }

            if (chunk.State == "finished")
            {
                return AgentStreamMessageType.Completed;
            }

            if (chunk.State == "Error")
            {
                return AgentStreamMessageType.Error;
            }

            if (!string.IsNullOrEmpty(chunk.State))
            {
                return AgentStreamMessageType.StatusUpdate;
            }

            return AgentStreamMessageType.ContentChunk;
        }

        /// <summary>
        /// Creates a streaming callback that sends agent messages via WebSocket.
        /// Each message is sent with sequence number and execution ID for message ordering and deduplication.
        /// </summary>
        /// <param name="agentId">Agent ID for logging purposes</param>
        /// <param name="execution">Agent execution context for sequence number generation</param>
        /// <returns>Streaming callback function</returns>
        private Func<EditorAiResponse, Task> CreateStreamingCallback(
            Guid agentId,
            AgentExecution execution)
        {
            return async chunk =>
            {
                // Always send the message (including first chunk with envelope) so clients can "lock" to the message ID.
                var messageType = MapChunkToMessageType(chunk);
                _traceLog.Info<AgentOrchestrator>($"SENDING MESSAGE: Type={messageType}, state={chunk.State}, Agent={agentId}");

                // The chunk itself is the message's data, so its assistant message index and
                // state travel with it.
                var message = new AgentStreamMessage
                {
                    Type = messageType,
                    Timestamp = DateTime.UtcNow,
                    Data = chunk,
                    Error = chunk.ErrorMessage
                };

                // Send to all clients (primary and visitors)
                try
                {
                    // A broadcast failure is logged and swallowed, so one failed send never stops
                    // the stream callback or the model response.
                    await BroadcastMessageToAllClients(execution, message, chunk);
                }
                catch (Exception ex)
                {
                    _traceLog.Error<AgentOrchestrator>($"Error broadcasting message to clients for agent {agentId}: {ex.Message}", ex);
                }

                _traceLog.Info<AgentOrchestrator>($"SENT MESSAGE: Type={messageType}, state={chunk.State}, Agent={agentId}");
            };
        }

        private static Guid? GetAssistantMessageId(Guid agentId, int? assistantMessageIndex)
        {
            // The same agent id and index give the same message id, which lets clients match
            // chunks to one assistant message.
            return assistantMessageIndex.HasValue
                ? AgentMessageIdGenerator.GetAssistantMessageId(agentId, assistantMessageIndex.Value)
                : null;
        }

        /// <summary>
        /// Extracts cost and token information from an AI response chunk.
        /// 
        /// Reads the TotalX fields of the response:
        /// - Total cost:      TotalCost
        /// - Input cost:      TotalInputTokenCost
        /// - Output cost:     TotalOutputTokenCost
        /// - Cached cost:     TotalCachedTokenCost
        /// - CacheWrite cost: TotalCacheWriteTokenCost
        /// - Image cost:      TotalImageCost
        /// - Review cost:     TotalReviewCost
        /// - Markup cost:     TotalMarkupCost
        /// - Reported total:  TotalReportedCost
        /// - Audio/image-out cost: TotalInputAudioCost, TotalOutputAudioCost, TotalOutputImageCost
        /// - Total tokens:    TotalTokens
        /// - Input tokens:    TotalInputTokens
        /// - Output tokens:   TotalOutputTokens
        /// - Cached tokens:   TotalCachedTokens
        /// - CacheWrite tokens: TotalCacheWriteTokens
        /// - Audio tokens:    TotalInputAudioTokens, TotalOutputAudioTokens
        /// - Image tokens:    TotalOutputImageTokens
        /// - Reasoning tokens: TotalReasoningTokens
        /// - Context:         ContextWindow, ContextUsed
        /// 
        /// Returns null if no cost or token data is present.
        /// </summary>
        private static AgentCostInfo? ExtractCostInfo(EditorAiResponse chunk, decimal? costLimit)
        {
            // Check if we have the new Total* cost fields
            if (!chunk.TotalCost.HasValue && !chunk.TotalTokens.HasValue)
            {
                // If neither the total cost nor the total token count is set, the chunk is treated
                // as having no cost data, even when other buckets carry values.
                return null;
            }

            return new AgentCostInfo
            {
                Total = chunk.TotalCost,
                Input = chunk.TotalInputTokenCost,
                Output = chunk.TotalOutputTokenCost,
                Cached = chunk.TotalCachedTokenCost,
                CacheWrite = chunk.TotalCacheWriteTokenCost,
                ImageCost = chunk.TotalImageCost,
                ReviewCost = chunk.TotalReviewCost,
                Markup = chunk.TotalMarkupCost,
                ReportedTotal = chunk.TotalReportedCost,
                // Audio/image-out cost buckets.
                InputAudio = chunk.TotalInputAudioCost,
                OutputAudio = chunk.TotalOutputAudioCost,
                OutputImage = chunk.TotalOutputImageCost,
                Limit = costLimit,
                Tokens = new AgentTokenInfo
                {
                    Total = chunk.TotalTokens,
                    Input = chunk.TotalInputTokens,
                    Output = chunk.TotalOutputTokens,
                    Cached = chunk.TotalCachedTokens,
                    CacheWrite = chunk.TotalCacheWriteTokens,
                    // Modality token buckets: input/output audio and generated image.
                    InputAudio = chunk.TotalInputAudioTokens,
                    OutputAudio = chunk.TotalOutputAudioTokens,
                    OutputImage = chunk.TotalOutputImageTokens,
                    Reasoning = chunk.TotalReasoningTokens
                },
                ContextWindow = chunk.ContextWindow,
                ContextUsed = chunk.ContextUsed,
                ContextBreakdown = chunk.ContextBreakdown
            };
        }

        private static bool IsClientDisconnect(Exception? ex)
        {
            if (ex == null)
            {
                return false;
            }

            // Any cancellation counts as a client disconnect. The message checks are substring
            // matches that ignore case, and the inner exception chain is walked recursively until
            // one matches.
            if (ex is OperationCanceledException)
            {
                return true;
            }

            var message = ex.Message ?? string.Empty;
            if (message.IndexOf("The remote host closed the connection", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return true;
            }
            if (message.IndexOf("0x800704CD", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return true;
            }
            if (message.IndexOf("An existing connection was forcibly closed", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return true;
            }

            if (ex.InnerException != null)
            {
                return IsClientDisconnect(ex.InnerException);
            }

            return false;
        }
        
        public async Task<bool> SendMessageToAgentStreamAsync(Guid agentId, AgentStreamMessage message)
        {
            // Without a registered runner there is no execution to take a sequence number from, so
            // the message is dropped and false is returned.
            if (!_runners.TryGetValue(agentId, out var runner))
            {
                // Runner not found
                return false;
            }

            var execution = runner.Execution;
            
            try
            {
                _traceLog.Info<AgentOrchestrator>($"BROADCASTING MESSAGE: Type={message.Type}, Agent={agentId}");
                
                // Send to all clients (primary and visitors)
                await BroadcastMessageToAllClients(execution, message);
                
                _traceLog.Info<AgentOrchestrator>($"BROADCASTED MESSAGE: Type={message.Type}, Agent={agentId}");
                
                return true;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error broadcasting message to agent {agentId} stream: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Broadcasts an agent message to all registered WebSocket clients.
        /// Uses the agent:run:* envelope format with sequence numbers for message ordering.
        /// All messages include execution ID and sequence number for proper ordering and deduplication.
        /// </summary>
        /// <param name="execution">Agent execution context with user ID and run ID</param>
        /// <param name="message">Agent stream message to broadcast</param>
        /// <param name="chunk">Optional AI response chunk for cost information</param>
        private Task BroadcastMessageToAllClients(AgentExecution execution, AgentStreamMessage message, EditorAiResponse? chunk = null)
        {
            var userId = execution.Context?.UserId;
            // Every broadcast is addressed to the owning user. With no user id nothing is sent and
            // no sequence number is used up.
            if (string.IsNullOrEmpty(userId))
            {
                _traceLog.Warn<AgentOrchestrator>($"No user ID in execution context for agent {execution.AgentId}, skipping WebSocket broadcast");
                return Task.CompletedTask;
            }

            try
            {
                // Get next sequence number for this execution
                var sequenceNumber = execution.GetNextSequenceNumber();
                var agentDiagnosticsId = execution.AgentId;
                var messageType = GetDiagnosticsMessageType(message);
                var detail = GetDiagnosticsDetail(message);
                var producedAt = message.Timestamp;
                AgentRunDiagnosticsStore.RecordProduced(
                    agentDiagnosticsId,
                    messageType,
                    message.Type == AgentStreamMessageType.Completed || message.Type == AgentStreamMessageType.Error ? null : sequenceNumber,
                    detail,
                    producedAt);

                // Route based on message type
                if (message.Type == AgentStreamMessageType.StatusUpdate)
                {
                    var statusData = message.Data;
                    Websockets.BroadcastAgentRunStatus(
                        execution.AgentId,
                        execution.RunId,
                        userId,
                        sequenceNumber,
                        statusData);

                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent status for agent {execution.AgentId}, seq={sequenceNumber}");
                }
                else if (message.Type == AgentStreamMessageType.Completed)
                {
                    // Broadcast completion event
                    var finalState = "completed";
                    // Completion always reports the state "completed", whatever the chunk's own
                    // state text was.
                    Websockets.BroadcastAgentRunComplete(
                        execution.AgentId,
                        execution.RunId,
                        userId,
                        message.Timestamp,
                        finalState);

                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent completion for agent {execution.AgentId}");
                }
                else if (message.Type == AgentStreamMessageType.Error)
                {
                    // Broadcast error event
                    Websockets.BroadcastAgentRunError(
                        execution.AgentId,
                        execution.RunId,
                        userId,
                        message.Timestamp,
                        message.Error ?? "Unknown error");

                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent error for agent {execution.AgentId}");
                }
                else
                {
                    // Broadcast delta message (ContentChunk, ToolCall, ToolResult, etc.)
                    var deltaType = message.Type.ToString();
                    // Cost is added only to delta messages that came from a model chunk. Messages
                    // pushed through SendMessageToAgentStreamAsync carry no cost.
                    AgentCostInfo? cost = chunk != null ? ExtractCostInfo(chunk, execution.CostLimit) : null;
                    object? deltaData = message.Data;

                    Websockets.BroadcastAgentRunDelta(
                        execution.AgentId,
                        execution.RunId,
                        userId,
                        sequenceNumber,
                        deltaType,
                        deltaData,
                        cost);

                    _traceLog.Debug<AgentOrchestrator>($"Broadcasted agent delta (type={deltaType}) for agent {execution.AgentId}, seq={sequenceNumber}");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentOrchestrator>($"Error broadcasting WebSocket message for agent {execution.AgentId}: {ex.Message}", ex);
            }
            
            // The work is synchronous and every exception is caught, so the returned task is
            // always already complete and never faulted.
            return Task.CompletedTask;
        }

        private static string? GetDiagnosticsMessageType(AgentStreamMessage? message)
        {
            if (message == null)
            {
                return null;
            }

            return message.Type switch
            {
                AgentStreamMessageType.StatusUpdate => "agent:run:status",
                AgentStreamMessageType.Heartbeat => "agent:run:heartbeat",
                AgentStreamMessageType.Completed => "agent:run:complete",
                AgentStreamMessageType.Error => "agent:run:error",
                _ => "agent:run:delta"
            };
        }

        private static string? GetDiagnosticsDetail(AgentStreamMessage? message)
        {
            if (message == null)
            {
                return null;
            }

            switch (message.Type)
            {
                case AgentStreamMessageType.StatusUpdate:
                    // A waiting-for-capacity status gets its own diagnostics detail.
                    if (message.Data is AgentStatusUpdateData liveStatusData)
                    {
                        // The "machineCapacity" reason is checked before State, so a
                        // waiting-for-capacity status always reports that detail rather than its
                        // raw state.
                        if (string.Equals(liveStatusData.Reason, "machineCapacity", StringComparison.OrdinalIgnoreCase))
                        {
                            return "waitingForCapacity";
                        }

                        if (!string.IsNullOrWhiteSpace(liveStatusData.State))
                        {
                            return liveStatusData.State;
                        }
                    }

                    if (message.Data is AgentStatusUpdate statusUpdate)
                    {
                        if (string.Equals(statusUpdate.Reason, "machineCapacity", StringComparison.OrdinalIgnoreCase))
                        {
                            return "waitingForCapacity";
                        }

                        return AgentStatusContract.ToClientStatus(statusUpdate.Status);
                    }

                    // For any other data type, reflection reads a public State property first and
                    // then Status. The detail is null when neither property exists.
                    return message.Data?.GetType().GetProperty("State")?.GetValue(message.Data)?.ToString()
                        ?? message.Data?.GetType().GetProperty("Status")?.GetValue(message.Data)?.ToString();

                case AgentStreamMessageType.Heartbeat:
                    // A heartbeat with no message is logged as "provider-wait".
                    return message.Data is AgentHeartbeatData heartbeatData && !string.IsNullOrWhiteSpace(heartbeatData.Message)
                        ? heartbeatData.Message
                        : "provider-wait";

                case AgentStreamMessageType.Completed:
                    return "completed";

                case AgentStreamMessageType.Error:
                    return message.Error ?? "error";

                default:
                    return message.Type.ToString();
            }
        }

    }
}
