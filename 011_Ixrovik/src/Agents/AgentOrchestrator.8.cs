/*
 * Starts an agent run and returns before the run finishes. The method checks the configuration and
 * the request, loads the agent or creates it, resolves the profile and model, and builds the
 * execution context. It then registers an AgentRunner for the agent and starts a background task
 * without awaiting it. That task waits for an execution slot and runs the agent through
 * ExecuteAgentInternalAsync. It turns the agent's final stored status into an execution status,
 * broadcasts progress to clients, writes persistent run events and reports the end of the run to
 * the parent. Its diagnostics lease is released when the task ends, whatever the outcome.
 */
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Core.Validation.Results;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Orchestrates agent execution and manages agent lifecycle
    /// </summary>
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {
        /// <summary>
        /// Starts an agent execution and runs it in the background.
        /// </summary>
        private async Task<StartAgentResult> RunAgentAsyncInternal(StartAgentExecutionRequest request)
        {
            _traceLog.Info($"ORCHESTRATOR: RunAgentAsyncInternal called for agent {request.AgentId}");

            // Validate configuration using Validator
            var configResult = Validator.StartAgentExecution()
                .ValidateConfiguration(_configuration);

            // A configuration failure is logged and thrown before the request is looked at, so a
            // bad configuration is reported even when the request is also invalid.
            if (!configResult.Success)
            {
                configResult.LogFailure(_traceLog, "RunAgentAsync");
                throw new ValidationException(configResult);
            }

            // Validate request using Validator
            var requestResult = Validator.StartAgentExecution()
                .ValidateRequest(request);

            // The request is checked before any repository access, so an invalid request never
            // leads to an agent being created.
            if (!requestResult.Success)
            {
                requestResult.LogFailure(_traceLog, "RunAgentAsync");
                throw new ValidationException(requestResult);
            }

            // Get the agent first (needed for profile resolution)
            var agent = await _agentRepository.GetAgentAsync(request.AgentId);

            // A new agent is built and saved only when the repository returned nothing and
            // IsInitialized() is false for the requested id. If the repository returned nothing
            // and IsInitialized() is true, this block is skipped and the null check below throws.
            if (agent == null && !request.AgentId.IsInitialized())
            {
                _traceLog.Info($"ORCHESTRATOR: Creating new agent {request.AgentId}");

                // A run counts as a sub-agent only when ParentAgentId holds a value other than
                // Guid.Empty. Without an explicit profile, a sub-agent gets AgentProfile.CoreAgent
                // and a top-level agent gets AgentProfile.Invalid. The resolve and validate steps
                // below then decide whether that profile is accepted.
                var isSubAgent =
                    request.ParentAgentId.HasValue
                    && request.ParentAgentId.Value != Guid.Empty;

                // Determine the profile to use (will be validated after agent is persisted)
                var effectiveProfileId = request.ProfileId.IsNullOrEmpty()
                    ? (isSubAgent ? AgentProfile.CoreAgent : AgentProfile.Invalid)
                    : request.ProfileId;

                // Only top-level agents use this fallback. A blank top-level name becomes "New
                // Agent". A sub-agent with a null name becomes "Sub Agent", but a sub-agent with
                // an empty or whitespace name keeps it as given.
                string HandleNullString(string str)
                {
                    if (str.IsNullOrEmptyOrWhiteSpace())
                    {
                        return $"New Agent";
                    }

                    return str;
                }

                // Pre-create the agent (profileId may be agent profile ID, will be validated after save)
                agent = new Agent
                {
                    Id = request.AgentId,
                    ProfileId = effectiveProfileId,
                    UserId = request.UserId,
                    ParentAgentId = request.ParentAgentId,
                    Name = isSubAgent ? (request.Name ?? "Sub Agent") : HandleNullString(request.Name),
                    Description = "Agent created on demand",
                    Metadata = new Dictionary<string, object>
                    {
                        { FormImport.MetadataKey, false }
                    },
                    Status = AgentChatStatus.Idle,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // The agent is saved before access is propagated, so the propagation step works
                // with an agent that already exists in the repository.
                await _agentRepository.SaveAgentAsync(agent);
                _traceLog.Info($"ORCHESTRATOR: Pre-created agent {request.AgentId} with profile {request.ProfileId}");

                if (isSubAgent)
                {
                    // isSubAgent has already shown that ParentAgentId has a value, so reading
                    // Value here cannot hit an empty nullable.
                    await PropagateParentAccessAsync(agent.Id, request.ParentAgentId!.Value);
                }
            }

            // Reached with a null agent only when the lookup found nothing and the creation block
            // was skipped.
            if (agent == null)
            {
                _traceLog.Error($"ORCHESTRATOR: Unable to create new agent {request.AgentId}");

                throw new Exception($"Unable to create new agent {request.AgentId}");
            }

            // Determine AI profile and model, or use provided inlineProfile
            (agent, var resolvedProfile, var aiModel) = await ResolveProfileAndModelAsync(agent, request.ProfileId);

            // Validate resolved profile and model using Validator
            var profileValidator = Validator.StartAgentExecution();

            // Validation runs on the profile returned by resolution, which can differ from the
            // requested one, for example a default profile chosen for a new agent. The same
            // validator instance is used again for the model check below.
            var profileResult = profileValidator
                .ValidateResolvedProfile(
                    resolvedProfile,
                    request.ProfileId);

            if (!profileResult.Success)
            {
                profileResult.LogFailure(_traceLog, "RunAgentAsync");
                throw new ValidationException(profileResult);
            }

            // A profile with no model only produces a warning. The run goes on with an empty
            // aiModel, and the model check is skipped.
            if (!aiModel.HasValue)
            {
                _traceLog.Warn($"ORCHESTRATOR: Profile does not specify a model. Profile: {resolvedProfile.Id}, Name: {resolvedProfile.Name}");
            }
            else
            {
                var modelResult = profileValidator
                    .ValidateResolvedModel(
                        aiModel,
                        request.ProfileId,
                        resolvedProfile.Name,
                        resolvedProfile.Model.ModelId,
                        resolvedProfile.Model.ProviderId);

                if (!modelResult.Success)
                {
                    modelResult.LogFailure(_traceLog, "RunAgentAsync");
                    throw new ValidationException(modelResult);
                }
            }

            // Build execution context using helper
            // Resolve sub-agent token budget template before building context
            var effectiveBudgetTemplate = request.TokenBudgetTemplate ?? resolvedProfile.TokenBudgetTemplate;
            // The budget template is taken from the request first, then from the resolved profile.
            // This fallback tests ParentAgentId.HasValue, not isSubAgent, so a parent id of
            // Guid.Empty also gets the default sub-agent budget. If the repository has no "gpt41"
            // model, the template stays null and the context is built without one.
            if (effectiveBudgetTemplate == null && request.ParentAgentId.HasValue)
            {
                var gpt41 = _aiModelRepository.GetModel("gpt41");
                if (gpt41 != null)
                {
                    // The context window is resolved from the "gpt41" model together with the
                    // profile's model settings. SubAgentDefault then derives the per-provider
                    // token limits that are logged below.
                    var ctxWindow = ModelContextWindowResolver.Resolve(gpt41, resolvedProfile.Model);
                    effectiveBudgetTemplate = TokenBudgetCalculator.SubAgentDefault(ctxWindow);
                    _traceLog.Info($"TOKEN BUDGET: Default sub-agent template → ctx={ctxWindow:N0}" +
                        $"→ Claude={effectiveBudgetTemplate.ClaudeMaxTokens:N0}, OpenAI={effectiveBudgetTemplate.OpenAiMaxTokens:N0}, Gemini={effectiveBudgetTemplate.GeminiMaxTokens:N0}");
                }
            }

            // Everything the background task needs is captured here. The local function closes
            // over executionContext, agent and request, so these values must not be reassigned
            // after this point.
            var (messages, executionContext) = ExecutionContextBuilder.BuildContext(
                agent: agent,
                prompt: request.Message,
                images: request.Images,
                profile: resolvedProfile,
                aiModel: aiModel,
                parameters: request.Parameters,
                inlineProfile: request.InlineProfile,
                enableTools: request.EnableTools,
                runSource: request.RunSource,
                initialMessages: null, // No initial messages in current flow
                tokenBudgetTemplate: effectiveBudgetTemplate);

            // This scope is disposed when the method returns, which happens right after the
            // background task is started. It therefore covers only the part of the task that runs
            // before its first await, not the whole run.
            using var __runScope = TraceScope("StartAgentExecution");

            // The run source on the request takes precedence over the one in the built context.
            // Without either, nothing is logged here and the execution's RunSource is null.
            var effectiveRunSource = request.RunSource ?? executionContext?.RunSource;
            if (effectiveRunSource != null)
            {
                // File info is turned off, so only method names are collected. The method at frame
                // 1 is recorded, or "<unknown>" when that frame has no method.
                var stackTrace = new StackTrace(fNeedFileInfo: false);
                var callerMethod = stackTrace.GetFrame(1)?.GetMethod();
                var caller = callerMethod is null
                    ? "<unknown>"
                    : $"{callerMethod.DeclaringType?.FullName}.{callerMethod.Name}";

                _traceLog.InfoFormat(
                    "RUN_SOURCE_PROPAGATION caller={0} agentId={1} source={2} reason={3} operationId={4} taskId={5} modifiedBy={6}",
                    caller,
                    agent.Id,
                    effectiveRunSource.Source ?? "<none>",
                    effectiveRunSource.Reason ?? "<none>",
                    effectiveRunSource.OperationId ?? "<none>",
                    effectiveRunSource.TaskId ?? "<none>",
                    effectiveRunSource.LastModifiedBy ?? "<none>");
            }
            // If the builder returned no context, the execution gets an empty one. The background
            // task still reads executionContext directly, not execution.Context, for user and
            // session ids.
            var execution = new AgentExecution(context: executionContext ?? new AgentExecutionContext())
            {
                RunSource = effectiveRunSource
            };
            // The runner is registered before the background task starts, so it is already in
            // place when the caller gets the start result.
            _runners.TryAdd(agent.Id, new AgentRunner(execution));

            var agentName = agent?.Name;
            // The lease is disposed in the background task's finally block. Its span therefore
            // covers the slot wait, the run itself and all end-of-run reporting.
            var backgroundExecutionLease = AgentRunDiagnosticsStore.BeginBackgroundExecution(
                request.AgentId,
                "AgentOrchestrator.RunAgentAsync");
            // This flag becomes true only after a slot is obtained and cancellation is checked.
            // The cancellation handler uses it to tell a run that never started from one stopped
            // while running.
            var executionEntered = false;

            // The task is deliberately not awaited. Its own catch blocks handle failures and
            // record them on the execution, not on this method's caller.
            _ = RunInBackgroundAsync();

            // The status returned is the one at start time. Because the background task has only
            // just begun, it is normally not yet Running, Completed or Error.
            return new StartAgentResult(agent.Id, execution.Id)
            {
                Status = execution.Status
            };

            async Task RunInBackgroundAsync()
            {
                // The baseline stays null if an exception happens before
                // GetChildReportBaselineAsync finishes, and the error path then passes null to the
                // parent report.
                int? parentReportBaseline = null;
                // The slot wait can take time. Cancelling _cts during the wait leads to the
                // OperationCanceledException handler with executionEntered still false.
                try
                {
                    // Wait for a free execution slot before the run starts
                    await WaitForExecutionSlotAsync(
                        execution,
                        executionContext.UserId,
                        agent?.ParentAgentId,
                        effectiveRunSource,
                        _cts.Token);

                    // This also catches a cancellation that arrives right after the slot is
                    // granted, before the run is marked as entered.
                    _cts.Token.ThrowIfCancellationRequested();
                    executionEntered = true;

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = execution.RunId,
                        SessionId = executionContext.SessionId,
                        UserId = executionContext.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "run",
                        Stage = "executing",
                        Status = AgentExecutionStatus.Running.ToString(),
                        Source = "AgentOrchestrator.RunAgentAsync",
                        Summary = "Background execution started"
                    });

                    // The baseline is taken before the agent runs, so the parent report at the end
                    // can be compared with the state at the start of this run.
                    parentReportBaseline = await GetChildReportBaselineAsync(agent);

                    // Each message streamed by the agent is relayed to every client attached to
                    // this execution through the onMessage callback.
                    await ExecuteAgentInternalAsync(
                        request.AgentId,
                        request.ProfileId,
                        request.Message,
                        execution.Context,
                        onMessage: async msg =>
                        {
                            // The agent id is logged with each message type so interleaved runs
                            // can be told apart in the trace.
                            _traceLog.Debug<AgentOrchestrator>($"EXECUTION: Broadcasting message Type={msg.Type} for agent {request.AgentId}");
                            await BroadcastMessageToAllClients(execution, msg);
                        },
                        cancellationToken: _cts.Token,
                        name: request.Name);

                    // Only mark as completed if agent finished normally (not waiting for user input or approval)
                    // Check the actual agent status to determine if execution truly completed
                    var agentStatus = await _agentRepository.GetAgentAsync(request.AgentId);
                    // The agent is read again from the repository because
                    // ExecuteAgentInternalAsync returns no status. Waiting for input and waiting
                    // for approval both map to WaitingForApproval. After any of these branches,
                    // the parent gets a report with no error.
                    if (agentStatus?.Status == AgentChatStatus.WaitingForApproval ||
                        agentStatus?.Status == AgentChatStatus.WaitingForInput)
                    {
                        _traceLog.Info($"EXECUTION: Agent {request.AgentId} is waiting for user input/approval - not marking as completed");
                        execution.Status = AgentExecutionStatus.WaitingForApproval;
                    }
                    else if (agentStatus?.Status == AgentChatStatus.CostLimitReached)
                    {
                        // A cost limit is treated like a pending approval, not as completion. No
                        // completion event, broadcast or subscriber notification is sent, so
                        // clients stay connected and the user can extend the limit.
                        _traceLog.Info($"EXECUTION: Agent {request.AgentId} reached cost limit - keeping streams open for user to extend");
                        execution.Status = AgentExecutionStatus.WaitingForApproval;
                    }
                    else if (agentStatus?.Status == AgentChatStatus.Error)
                    {
                        // Agent finished in an error state - mark execution as failed
                        _traceLog.Warn($"EXECUTION: Agent {request.AgentId} finished with Error status - marking as Failed");
                        // An Error status stored by the agent is recorded as a failed execution,
                        // using the agent's status message or a generic text. This branch
                        // broadcasts nothing itself, and the parent report still passes no error.
                        execution.Status = AgentExecutionStatus.Error;
                        execution.Error = agentStatus?.StatusMessage ?? "Agent execution failed";
                    }
                    else
                    {
                        // Only the normal-finish branch writes a completed event, broadcasts
                        // Completed and notifies run subscribers.
                        execution.Status = AgentExecutionStatus.Completed;
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = execution.RunId,
                            SessionId = executionContext.SessionId,
                            UserId = executionContext.UserId,
                            ParentAgentId = agent?.ParentAgentId,
                            EventType = "run",
                            Stage = "completed",
                            Status = AgentExecutionStatus.Completed.ToString(),
                            Source = "AgentOrchestrator.RunAgentAsync",
                            Summary = "Agent execution completed successfully",
                            Success = true
                        });
                        await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.StatusUpdate,
                            Data = new AgentStatusUpdate
                            {
                                Status = AgentExecutionStatus.Completed,
                                Message = "Agent execution completed successfully",
                                Timestamp = DateTime.UtcNow
                            }
                        });
                        // Notify agent-run subscribers of completion via broadcast events
                        await NotifyAgentRunSubscribersAsync(request.AgentId, "agent-notification", "Agent completed",
                            $"Agent '{agentName}' completed successfully.", request.UserId);
                    }

                    // Report final status to parent on success
                    await ReportRunEndToParentAsync(request.AgentId, parentReportBaseline, agentError: null);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the run as Cancelled. Unlike the error path, it neither
                    // notifies run subscribers nor reports to the parent.
                    execution.Status = AgentExecutionStatus.Cancelled;
                    AgentRunDiagnosticsStore.RecordCancellationObserved(
                        request.AgentId,
                        "AgentOrchestrator.RunAgentAsync",
                        $"Background execution observed cancellation. cancelReason={execution.CancelReason ?? "cancellation"}");
                    // A run cancelled before it got a slot never started, so the separate settle
                    // step runs for it first.
                    if (!executionEntered)
                    {
                        await SettleStartStoppedBeforeExecutionAsync(
                            request.AgentId,
                            execution,
                            "AgentOrchestrator.RunAgentAsync");
                    }
                    // The broadcast reason falls back to "cancellation" when no CancelReason was
                    // set, the same fallback used in the diagnostics record above.
                    await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.StatusUpdate,
                        Data = new AgentStatusUpdate
                        {
                            Status = AgentExecutionStatus.Cancelled,
                            Message = "Agent execution was cancelled",
                            Reason = execution.CancelReason ?? "cancellation",
                            Timestamp = DateTime.UtcNow
                        }
                    });
                    // The persistent event stores the raw CancelReason, which can be null here,
                    // unlike the broadcast fallback.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = execution.RunId,
                        SessionId = executionContext.SessionId,
                        UserId = executionContext.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "run",
                        Stage = "cancelled",
                        Status = AgentExecutionStatus.Cancelled.ToString(),
                        Source = "AgentOrchestrator.RunAgentAsync",
                        Summary = "Background execution observed cancellation",
                        Success = false,
                        Error = execution.CancelReason
                    });
                }
                catch (Exception ex)
                {
                    // Any other exception marks the execution as Error and keeps only the
                    // exception message on the execution.
                    _traceLog.Error($"Error executing agent {request.AgentId}: {ex.Message}", ex);
                    execution.Status = AgentExecutionStatus.Error;
                    execution.Error = ex.Message;
                    // Clients first get a status update with the short message, then a separate
                    // Error message with the full exception text.
                    await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.StatusUpdate,
                        Data = new AgentStatusUpdate
                        {
                            Status = AgentExecutionStatus.Error,
                            Message = $"Agent execution failed: {ex.Message}",
                            Timestamp = DateTime.UtcNow
                        }
                    });
                    // The stored failure event holds only ex.Message, not the stack trace.
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = execution.RunId,
                        SessionId = executionContext.SessionId,
                        UserId = executionContext.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "run",
                        Stage = "failed",
                        Status = AgentExecutionStatus.Error.ToString(),
                        Source = "AgentOrchestrator.RunAgentAsync",
                        Summary = "Background execution failed",
                        Success = false,
                        Error = ex.Message
                    });
                    // This second broadcast uses ex.ToString(), so it includes the exception type,
                    // the stack trace and any inner exceptions.
                    await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.Error,
                        Error = ex.ToString()
                    });
                    // Notify agent-run subscribers of error via broadcast events
                    await NotifyAgentRunSubscribersAsync(request.AgentId, "agent-notification", "Agent error",
                        $"Agent '{agentName}' failed: {ex.Message}", request.UserId);

                    // Report error to parent
                    await ReportRunEndToParentAsync(request.AgentId, parentReportBaseline, agentError: ex.Message);
                }
                finally
                {
                    // The diagnostics lease is released on success, cancellation and failure
                    // alike. If an await inside a catch block throws, the finally block still
                    // runs.
                    backgroundExecutionLease.Dispose();
                }
            }
        }
    }
}
