/*
 * Handles the request that starts an agent run or hands a prompt to an agent that is already busy.
 * The request first passes a fixed order of gates: authorization, AI feature access, prompt
 * validation, session ownership, cost quota, agent ownership, profile checks and the scope gate.
 * Each gate ends the request with its own HTTP result. If the agent already has live work, or
 * earlier tool results still await an answer, the prompt is stored in the agent's queue and the
 * orchestrator is triggered. Otherwise the stored and client contexts are merged and the
 * orchestrator is asked to run the agent. If that run reports a busy agent, the prompt is queued
 * then.
 */
using System.Net;
using Newtonsoft.Json;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Caching;
using Ixrovik;
using Ixrovik.Models;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Ixrovik.Ai
{
    public partial class AgentController : BaseController
    {
        /// <summary>
        /// Returns a JSON RunAgentResponse on success or queueing, and a plain status or error
        /// result otherwise; nothing is persisted before the scope gate passes.
        /// </summary>
        public async Task<ActionResult> Start(AiPrompt prompt)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A non-null result from the feature check is the ready-made refusal and is returned
            // unchanged.
            var aiFeatureResult = EnsureAiFeatureAccess();
            if (aiFeatureResult != null)
            {
                return aiFeatureResult;
            }

            if (prompt == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Request cannot be null");
            }

            // Normalization happens before anything else reads the effort, so later steps and the
            // stored agent see only the normalized value.
            if (!TryNormalizeReasoningEffort(prompt.ReasoningEffort, out var reasoningEffort, out var reasoningEffortError))
            {
                return reasoningEffortError;
            }

            prompt.ReasoningEffort = reasoningEffort;

            // Determine owner from secure session first
            var existingSession = _sessions.GetSessionIfExists(prompt.SessionId);
            // The user name from the edit service is the owner identity used for session checks,
            // quota, ownership checks, queue entries and the run request.
            var user = _editService.GetUser();
            var userName = user.Name;
            // These two flags decide whether a busy agent may take the prompt into its queue; a
            // request with neither is treated as a status poll or notification.
            var hasUserMessage = !string.IsNullOrWhiteSpace(prompt.Message);
            var hasUserAttachments = prompt.Attachments != null && prompt.Attachments.Count > 0;

            // The session is looked up before any check on the SessionId value, so a missing
            // session is left to this validation to judge.
            if (!IsValidSessionForCurrentBrowser(existingSession, userName))
            {
                return SessionRevokedResult();
            }

            // The quota is checked before the agent is loaded, so a user over quota gets 429
            // without touching the repository.
            if (await _quotaService.CostQuotaExceeded(userName))
            {
                return new HttpStatusCodeResult(429, "Cost quota exceeded");
            }

            if (prompt.ProfileId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "ProfileId is required");
            }

            if (prompt.SessionId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "SessionId is required");
            }

            // Query agent first to validate ownership/ProfileId before profile availability checks.
            var dbAgent = await _agentRepository.GetAgentAsync(prompt.AgentId);

            // A null agent means a new chat, which skips the ownership check; an existing agent
            // must be manageable by this user, otherwise 401 is returned and the attempt is
            // logged.
            if (dbAgent != null)
            {
                if (!await CanManageAgent(dbAgent, userName))
                {
                    _traceLog.Error($"User {userName} is trying to prompt agent that belongs to {dbAgent.UserId}");
                    return new HttpUnauthorizedResult();
                }
            }

            // Resolve the effective profile without mutating the agent record.
            var profile = AiHelper.GetAgentProfile(prompt.ProfileId);
            if (profile == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Unknown agent profile");
            }

            // An agent already bound to a profile may only be prompted with that same profile; an
            // agent whose ProfileId is null accepts any profile that passed the previous check.
            if (dbAgent != null && dbAgent.ProfileId is Guid existingProfileId && existingProfileId != prompt.ProfileId)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "The requested profile does not match the agent's authorized profile.");
            }

            // Availability is checked after the profile is known to exist, so an unknown id gives
            // 400 rather than the not-available result.
            if (!IsProfileAvailableToCurrentUser(prompt.ProfileId))
            {
                return ProfileNotAvailableResult();
            }

            // Scope gate: refuse an explicitly-targeted agent when its sealed context
            // scope conflicts with what this prompt asks for. Runs before any queue or execution.
            var scopeRefusal = AgentIntakeGate.RefusalFor(prompt.AgentId,
                AgentIntakeGate.EffectivePromptContext(prompt.Context, dbAgent?.Context), userName);
            if (scopeRefusal != null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, scopeRefusal);
            }

            // Update DB agent's reasoning effort if provided
            if (reasoningEffort != null && dbAgent != null)
            {
                // The stored effort is written only after every gate has passed, so a refused
                // request leaves the agent unchanged; a false return stops the request with 500.
                var reasoningEffortUpdated = await _agentRepository.UpdateAgentReasoningEffortAsync(
                    prompt.AgentId,
                    ReasoningEffortLevels.Normalize(reasoningEffort));

                if (!reasoningEffortUpdated)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, "Failed to update agent reasoning effort");
                }

                // Pushes the new effort to an execution that is already live, so a running loop
                // picks it up without a restart.
                _agentOrchestrator.UpdateLiveExecutionSettings(prompt.AgentId, null, null, reasoningEffort);
            }

            // Check if this agent is ALREADY running
            var runningExecution = _agentOrchestrator.GetAgentExecution(prompt.AgentId);
            // An execution whose task has finished is not counted as active here, which lets a
            // completed or failed run be restarted below.
            var hasActiveExecutionTask = runningExecution?.ExecutionTask != null && !runningExecution.ExecutionTask.IsCompleted;

            // Check if execution is in error state or finished - we should allow recovery
            if (runningExecution != null &&
                (hasActiveExecutionTask ||
                 runningExecution.IsInExecutionLoop ||
                 runningExecution.Status == AgentExecutionStatus.Running ||
                 (int)runningExecution.Status == 0 || // Legacy Running
                 runningExecution.Status == AgentExecutionStatus.WaitingForApproval))
            {
                // Allow queueing only when there is a user message to queue
                if (runningExecution.Status == AgentExecutionStatus.Cancelled && hasActiveExecutionTask &&
                    (hasUserMessage || hasUserAttachments))
                {
                    // Cancelled can reach this branch because the outer test also accepts an
                    // unfinished task or an active loop; while cancellation is still unwinding, a
                    // new prompt is refused with 409 instead of queued.
                    return new HttpStatusCodeResult(
                        HttpStatusCode.Conflict,
                        "Agent is still stopping. Please wait a moment before sending another prompt.");
                }

                // Only a prompt that carries text or attachments is queued; an empty request just
                // reports the current status.
                if (hasUserMessage || hasUserAttachments)
                {
                    // Agent is busy - queue the prompt for later
                    try
                    {
                        // Extra data is serialized only when there is something beyond the text,
                        // so a plain text prompt is queued with null data.
                        string queuedDataJson = null;
                        // Queue prompt data also when an attachment has no inline bytes
                        // (persisted-store ref) - the token-only message must still round-trip.
                        if (prompt.Context != null || !string.IsNullOrEmpty(prompt.ClientMessageId) || prompt.Attachments?.Count > 0)
                        {
                            var queuedData = new QueuedPromptDataDto
                            {
                                Context = prompt.Context,
                                ClientMessageId = prompt.ClientMessageId,
                                Attachments = prompt.Attachments
                            };
                            queuedDataJson = JsonConvert.SerializeObject(queuedData);
                        }

                        // A null message is stored as an empty string, so a prompt with
                        // attachments only is still a valid queue entry.
                        var queuedPrompt = await _agentRepository.AddPromptToQueueAsync(
                            prompt.AgentId,
                            prompt.Message ?? string.Empty,  // Allow empty message for notifications
                            null,
                            userName,
                            queuedDataJson);

                        _traceLog.Info($"Queued prompt for running agent {prompt.AgentId} (queue ID: {queuedPrompt.Id})");

                        // The agent is reopened if it was closed before the trigger, so the queued
                        // prompt has an agent to run on.
                        await ReopenIfClosedForQueuedPromptAsync(dbAgent, userName);
                        // Triggering right after the insert covers the case where the running
                        // execution ends before it would check the queue.
                        await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(prompt.AgentId);

                        return JsonResult(new RunAgentResponse
                        {
                            AgentId = prompt.AgentId,
                            Status = AgentExecutionStatus.Queued,
                            Message = "Prompt queued - will be processed when agent is ready",
                            StartedAt = runningExecution.StartedAt
                        });
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error($"Failed to queue prompt for agent {prompt.AgentId}: {ex.Message}", ex);
                        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage($"Failed to queue prompt: {ex.Message}"));
                    }
                }
                else
                {
                    // Status keeps the execution's own value here, not Queued, because nothing was
                    // added to the queue.
                    var message = runningExecution.Status == AgentExecutionStatus.WaitingForApproval
                        ? "Agent is waiting for approval"
                        : "Agent is already running";

                    return JsonResult(new RunAgentResponse
                    {
                        AgentId = prompt.AgentId,
                        Status = runningExecution.Status,
                        Message = message,
                        StartedAt = runningExecution.StartedAt
                    });
                }
            }

            // While prior tool results still await an assistant response, queue the
            // prompt so it is processed after the current pass.
            if (dbAgent != null &&
                (hasUserMessage || hasUserAttachments) &&
                await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(prompt.AgentId))
            {
                // This path runs only for a stored agent that has no live execution blocking
                // above; queueing keeps the new user turn from landing between tool results and
                // the reply they wait for.
                try
                {
                    string queuedDataJson = null;
                    // Queue prompt data also when an attachment has no inline bytes
                    // (persisted-store ref) - the token-only message must still round-trip.
                    if (prompt.Context != null || !string.IsNullOrEmpty(prompt.ClientMessageId) || prompt.Attachments?.Count > 0)
                    {
                        var queuedData = new QueuedPromptDataDto
                        {
                            Context = prompt.Context,
                            ClientMessageId = prompt.ClientMessageId,
                            Attachments = prompt.Attachments
                        };
                        queuedDataJson = JsonConvert.SerializeObject(queuedData);
                    }

                    var queuedPrompt = await _agentRepository.AddPromptToQueueAsync(
                        prompt.AgentId,
                        prompt.Message ?? string.Empty,
                        null,
                        userName,
                        queuedDataJson);

                    _traceLog.Info($"Queued prompt for agent {prompt.AgentId} while prior tool results await an assistant response (queue ID: {queuedPrompt.Id})");

                    await ReopenIfClosedForQueuedPromptAsync(dbAgent, userName);
                    await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(prompt.AgentId);

                    // Reaching this branch usually means no execution record exists, so StartedAt
                    // falls back to the current UTC time.
                    return JsonResult(new RunAgentResponse
                    {
                        AgentId = prompt.AgentId,
                        Status = AgentExecutionStatus.Queued,
                        Message = "Prompt queued - will be processed when agent is ready",
                        StartedAt = runningExecution?.StartedAt ?? DateTime.UtcNow
                    });
                }
                catch (Exception ex)
                {
                    _traceLog.Error($"Failed to queue prompt while prior tool results await response for agent {prompt.AgentId}: {ex.Message}", ex);
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage($"Failed to queue prompt: {ex.Message}"));
                }
            }

            // Start or ensure background agent execution
            try
            {
                // Capture the initial agent name before calling orchestrator (which may update DB)
                var initialAgentName = dbAgent?.Name ?? "New Agent Chat";

                // A stored agent's context is the merge base; the client context is layered on it
                // below.
                var initialContext = dbAgent?.Context;

                // Backward compat: merge item/component context from original payload
                // that the orchestrator doesn't handle
                if (initialContext != null && prompt.Context != null)
                {
                    // When either item reference is sent, both are replaced together, so sending
                    // only one clears the other.
                    if (prompt.Context.CurrentItemId != null || prompt.Context.CurrentItemRef != null)
                    {
                        initialContext.CurrentItemId = prompt.Context.CurrentItemId;
                        initialContext.CurrentItemRef = prompt.Context.CurrentItemRef;
                    }

                    if (prompt.Context.Items != null && prompt.Context.Items.Count > 0)
                    {
                        // Only items the client marks as agent-created are merged; for example,
                        // two such items where one already matches by coordinates add one entry
                        // and flag the other.
                        var existing = initialContext.Items ?? new List<AgentItemDescriptor>();
                        // The webview bundles tool-created items into every prompt's context.
                        // Persist them as agent-created - server-side only, so a client can't spoof it.
                        // Only genuinely new items are added; an existing one is only flagged.
                        var agentCreated = prompt.Context.Items.Where(i => i != null && i.CreatedByAgent && !string.IsNullOrEmpty(i.Id));
                        foreach (var pItem in agentCreated)
                        {
                            var match = existing.FirstOrDefault(i => AgentContextCoordinates.Same(i, pItem));
                            if (match == null) existing.Add(pItem);
                            else match.CreatedByAgent = true;
                        }
                        initialContext.Items = existing;
                    }

                    if (prompt.Context.Components != null && prompt.Context.Components.Count > 0)
                    {
                        var existing = initialContext.Components ?? new List<ComponentContext>();
                        // Same as items - persist agent-created components.
                        var agentCreatedComponents = prompt.Context.Components.Where(c => c != null && c.CreatedByAgent && !string.IsNullOrEmpty(c.ComponentId));
                        foreach (var pComp in agentCreatedComponents)
                        {
                            // Components match on normalized ComponentId plus the same page item,
                            // so one component id on two pages stays as two entries.
                            var persistedComponentId = NormalizeId(pComp.ComponentId);
                            var match = existing.FirstOrDefault(c =>
                                c != null &&
                                NormalizeId(c.ComponentId) == persistedComponentId &&
                                AgentContextCoordinates.Same(c.PageItem, pComp.PageItem));

                            if (match == null)
                            {
                                existing.Add(pComp);
                            }
                            else
                            {
                                match.CreatedByAgent = true;
                            }
                        }
                        initialContext.Components = existing;
                    }

                    // A null Field in the prompt keeps the stored field instead of clearing it.
                    if (prompt.Context.Field != null)
                    {
                        initialContext.Field = prompt.Context.Field;
                    }
                }
                else if (initialContext == null && prompt.Context != null)
                {
                    initialContext = prompt.Context;
                }

                if (initialContext != null)
                {
                    // EditorContext is always taken from the current prompt, and becomes null when
                    // the prompt has no context, so stale editor state is never carried over.
                    initialContext.EditorContext = prompt.Context?.EditorContext;
                }

                // The merged or client context is sanitized before it reaches the orchestrator.
                SanitizeClientContext(initialContext);

                var aiModelId = prompt.Model?.ToString();

                // Determinism is on when either the prompt or the profile asks for it; for
                // example, a deterministic profile with no prompt seed runs with seed 1, and a
                // non-deterministic run sends no seed.
                var deterministic = prompt.Deterministic == true || profile?.Deterministic == true;

                // A blank requested mode falls back to the agent's stored mode before
                // normalization; a new chat with no mode normalizes null.
                var runResponse = await _agentOrchestrator.RunAgentAsync(new RunAgentRequest
                {
                    AgentId = prompt.AgentId,
                    Message = prompt.Message ?? string.Empty,  // Allow empty message for notifications
                    SessionId = prompt.SessionId,
                    ProfileId = prompt.ProfileId,
                    Mode = AgentModes.Normalize(string.IsNullOrWhiteSpace(prompt.Mode) ? dbAgent?.Mode : prompt.Mode),
                    ReasoningEffort = prompt.ReasoningEffort,
                    ModelId = aiModelId,
                    UserId = userName,
                    UserDisplayName = user.FullName,
                    Name = initialAgentName,
                    Deterministic = deterministic,
                    Seed = deterministic ? (prompt.Seed ?? 1) : null,
                    TriggerSource = "AgentController.Start",
                    Context = initialContext,
                    ClientMessageId = prompt.ClientMessageId,
                    Attachments = prompt.Attachments
                }, System.Threading.CancellationToken.None);

                // A startup error is sanitized, logged with the request details, pushed to the
                // user's websocket and returned as 500.
                if (runResponse.Status == AgentExecutionStatus.Error)
                {
                    var errorMessage = string.IsNullOrWhiteSpace(runResponse.Message)
                        ? "Agent failed to start."
                        : SanitizeErrorMessage(runResponse.Message);
                    _traceLog.Error($"Agent startup failed: agentId={prompt.AgentId}, sessionId={prompt.SessionId}, user={userName}, profileId={prompt.ProfileId}, profileName={profile?.Name ?? "unknown"}, mode={prompt.Mode ?? "(null)"}, requestedModel={(string.IsNullOrWhiteSpace(aiModelId) ? "(default)" : aiModelId)}, promptLength={prompt.Message?.Length ?? 0}, hasContext={initialContext != null}, responseMessage={errorMessage}");

                    // A failed websocket notification is only logged as a warning, so the HTTP
                    // error result is still returned.
                    try
                    {
                        var errorPayload = new AgentRunErrorPayload
                        {
                            AgentId = prompt.AgentId.ToString(),
                            Timestamp = DateTime.UtcNow,
                            Error = errorMessage
                        };
                        Ixrovik.Websockets.SendMessageToUser("agent:run:error", errorPayload, userName);
                    }
                    catch (Exception notifyEx)
                    {
                        _traceLog.Warn($"Failed to send agent:run:error message: {notifyEx.Message}");
                    }

                    return ErrorResult(HttpStatusCode.InternalServerError, errorMessage);
                }

                // The agent is already active and no new queued execution was created:
                // queue the prompt instead of dropping it.
                var newQueuedExecution = Ixrovik.Agents.AgentExecutionCapacityPolicy
                    .RepresentsNewQueuedExecution(runResponse.Status == AgentExecutionStatus.Queued, runResponse.Message);

                // Unlike the earlier queue paths, this one needs message text, so an
                // attachments-only prompt returns the run response as is; a response that stands
                // for a newly queued execution is not queued a second time.
                if (!newQueuedExecution
                    && hasUserMessage
                    && (runResponse.Status == AgentExecutionStatus.Running
                        || (int)runResponse.Status == 0
                        || runResponse.Status == AgentExecutionStatus.WaitingForApproval))
                {
                    try
                    {
                        string queuedDataJson = null;
                        // Queue prompt data also when an attachment has no inline bytes
                        // (persisted-store ref) - the token-only message must still round-trip.
                        if (prompt.Context != null || !string.IsNullOrEmpty(prompt.ClientMessageId) || prompt.Attachments?.Count > 0)
                        {
                            var queuedData = new QueuedPromptDataDto
                            {
                                Context = prompt.Context,
                                ClientMessageId = prompt.ClientMessageId,
                                Attachments = prompt.Attachments
                            };
                            queuedDataJson = JsonConvert.SerializeObject(queuedData);
                        }

                        // The message needs no empty-string fallback here because the guard above
                        // proved it has non-whitespace text.
                        var queuedPrompt = await _agentRepository.AddPromptToQueueAsync(
                            prompt.AgentId,
                            prompt.Message,
                            null,
                            userName,
                            queuedDataJson);

                        _traceLog.Info($"Queued prompt for active agent {prompt.AgentId} after RunAgentAsync returned {runResponse.Status} (queue ID: {queuedPrompt.Id})");

                        // Still call TriggerAgentForQueuedPromptsAsync in case agent completes just after this
                        await _agentOrchestrator.TriggerAgentForQueuedPromptsAsync(prompt.AgentId);

                        return JsonResult(new RunAgentResponse
                        {
                            AgentId = prompt.AgentId,
                            Status = AgentExecutionStatus.Queued,
                            Message = "Prompt queued - will be processed when agent is ready",
                            StartedAt = runResponse.StartedAt
                        });
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error($"Failed to queue prompt for active agent {prompt.AgentId} after RunAgentAsync returned {runResponse.Status}: {ex.Message}", ex);
                        return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage($"Failed to queue prompt: {ex.Message}"));
                    }
                }

                // New agent chat gets the normalized primary name.
                if (dbAgent == null && !string.IsNullOrWhiteSpace(prompt.Message))
                {
                    // The background task gets its own profile instance rather than reusing the
                    // one validated above.
                    var chatProfile = AiHelper.GetAgentProfile(prompt.ProfileId);
                    if (chatProfile != null)
                    {
                        // Naming runs in the background without being awaited, so the response
                        // returns at once; passing the initial name lets the update skip an agent
                        // renamed in the meantime.
                        Task.Run(async () =>
                        {
                            var generatedName = await GenerateAgentNameAsync(prompt.Message, chatProfile);
                            // A blank generated name leaves the initial name in place, and a
                            // rename made meanwhile wins over the generated one.
                            if (!string.IsNullOrWhiteSpace(generatedName))
                            {
                                await UpdateAgentNameAsync(prompt.AgentId, generatedName, userName, initialAgentName);
                            }
                        });
                    }
                }

                // The orchestrator's response is returned as is, whether it reports a new run or a
                // newly queued execution.
                return JsonResult(runResponse);
            }
            catch (Exception ex)
            {
                // Any exception from context merging or the orchestrator is logged in full, and
                // only a sanitized message reaches the client.
                _traceLog.Error("Error starting agent: " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, SanitizeErrorMessage(ex.Message));
            }
        }
    }
}
