/*
 * Starts and resumes agent runs and keeps the in-memory execution record in step with the
 * persisted agent. ResumeAgentAsync takes a queued entry and binds a cancellation token to its
 * context. It then activates background coordination, loads the agent, profile and model, and
 * waits for an execution slot. After calling the runner's ResumeAsync, it copies the persisted
 * status back onto the execution. StartOrResumeAgentAsync checks the persisted waiting state: a
 * waiting agent gets its input persisted and a coalesced session start, and any other agent gets a
 * new queued execution whose RunAsync runs on a background task. Both run paths release the slot
 * lease and the background send signal when they finish and report the run end to the parent
 * through ReportRunEndToParentAsync. _activeResumes and _pendingResumes together fold extra resume
 * requests into one follow-up StartSessionAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Ixrovik.Models;
using Ixrovik.Platform.Filesystem;
using Ixrovik.Search;
using Ixrovik.Services;
using Ixrovik.Licensing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Agents;

public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
{
    /// <summary>
    /// Runs one resume pass for a dequeued entry. The entry's run source chooses the pre-checks:
    /// TriggerApproval and StartSession persist messages first, ChildReport needs a pending batch,
    /// and ParentRefire or ExplicitRefire re-read the DB status. An early return in these checks
    /// skips the runner, but both finally blocks still run.
    /// </summary>
    private async Task ResumeAgentAsync(ExecutionQueueEntry entry)
    {
        var agentId = entry.AgentId;
        var execution = entry.Execution;
        var context = entry.Context;
        var runSource = entry.RunSource;

        // Use cancellation token from START dialog if provided, otherwise create in-memory CTS
        var cts = entry.CancellationTokenSource ?? AgentExecutionCancellationSource.Create(agentId);
        // Writing the source back onto the entry makes the entry and the context share one source.
        // The slot wait and the runner call below take execution.CancellationTokenSource's token
        // directly, so this token reaches the runner only through the context.
        entry.CancellationTokenSource = cts;
        context.CancellationToken = cts.Token;

        // The coalesced trigger-approval and persisted-message parts are added only when the entry
        // carries those ids; otherwise they render as empty text.
        _traceLog.Info($"ResumeAgentAsync called for agent {agentId}{(entry.LastTriggerApprovalId.HasValue ? $" (coalesced trigger approval {entry.LastTriggerApprovalId.Value})" : "")}{(entry.LatestPersistedMessageId.HasValue ? $" (coalesced persisted message {entry.LatestPersistedMessageId.Value})" : "")} from source {runSource}");

        // Only the key's presence matters here, and the value 0 is not read in this file. The key
        // is removed in the inner finally once the inner try has been entered, including after the
        // early returns below.
        _activeResumes[agentId] = 0;

        try
        {
            // With a coordinator the agent is activated for background execution; without one the
            // turn is only marked started. Either way the outer finally releases the send signal.
            var backgroundCoordinator = GetBackgroundCoordinator();
            if (backgroundCoordinator is not null)
            {
                await backgroundCoordinator.ActivateForBackgroundExecutionAsync(agentId, "AgentOrchestrator.ResumeAgentAsync");
            }
            else
            {
                await MarkBackgroundTurnStartedAsync(agentId);
            }
            // These three locals are read by the catch and finally blocks. The lease is disposed
            // in finally. resumeEntered tells the cancel handler whether a slot was obtained. The
            // baseline stays null if a failure happens before it is computed.
            IDisposable? retainedLease = null;
            bool resumeEntered = false;
            int? childReportBaseline = null;
            try
            {
                var agent = await FetchAgentAsync(agentId);
                _traceLog.Info($"[RESUME] ResumeAgentAsync starting for agent {agentId}. RunSource={runSource}");

                // Some approved execution-starting arrivals intentionally resume through
                // the same non-recursive flow as parent re-fires, but still need explicit
                // operator-message persistence before the next runner turn.
                if (runSource == "TriggerApproval" ||
                    runSource == "StartSession")
                {
                    // Messages are persisted before the re-fetch so that the agent object handed
                    // to the runner includes what this step wrote.
                    await PreparePersistedResumeMessagesAsync(agent, entry, runSource);
                    agent = await FetchAgentAsync(agentId);
                }

                // Carried child-report work should not force an empty resume turn.
                if (runSource == "ChildReport" &&
                    !(agent?.ContextData?.PendingChildReportBatch?.Items?.Any() ?? false))
                {
                    _traceLog.Info($"[RESUME] Agent {agentId} has no pending child report batch, skipping resume");
                    return;
                }

                // Lost-wakeup race guard for explicit parent re-fires: if a trigger arrived
                // after our outer claim check but before our in-memory ActiveExecutions
                // registration, its Queued write settled against the outer-loop DB snapshot
                // and the orphan check would skip us. Re-check the DB-persisted Status now
                // and bail out if someone else has re-queued the agent. Non-recursive:
                // armed-only orphan targets depend on their triggers to drive execution,
                // so the orphan strike still applies to recursive runs.
                if (runSource is "ParentRefire" or "ExplicitRefire")
                {
                    var persistedStatus = await GetPersistedAgentStatusAsync(agentId);
                    if (persistedStatus == ChatAgentStatus.Queued)
                    {
                        var lateSource = entry.Context?.IsRecursiveRun == true ? "recursive" : "parent";
                        Trace($"ResumeAgentAsync: Skipping late re-fire for agent {agentId} — DB status is Queued " +
                              $"(another trigger re-queued before our in-memory claim). " +
                              $"The {lateSource} trigger that queued the agent is now responsible for this run.");
                        // Puts the in-memory execution back to Queued with no completion time, so
                        // it matches the DB row and does not read as finished.
                        execution.Status = AgentExecutionStatus.Queued;
                        execution.CompletedAt = null;
                        return;
                    }
                    // Only a non-recursive re-fire that passed the Queued check clears the agent's
                    // orphan strike count.
                    if (entry.Context?.IsRecursiveRun != true)
                    {
                        _orphanTargetRefireStrikes.TryRemove(agentId, out _);
                    }
                }

                // Get profile and model to resume
                var profile = agent.AgentProfileId != null
                    ? await FetchProfileAsync(agent.AgentProfileId.Value)
                    : null;

                // The model is resolved in a fixed order. AiModelId wins; otherwise the first
                // non-empty entry of the comma-separated AiModelsRaw is used, and only if it
                // parses as a Guid. For example, ",x,<guid>" gives the first entry "x", which
                // fails TryParse, so the model stays null and later ids are not tried.
                AIConnection? aiModel = null;
                if (agent.AiModelId.HasValue)
                {
                    aiModel = await FetchModelAsync(agent.AiModelId.Value);
                    _traceLog.Info($"[RESUME] ResumeAgentAsync got model from AiModelId {agent.AiModelId.Value}: Name={aiModel?.Name ?? "null"}");
                }
                else if (!string.IsNullOrEmpty(agent.AiModelsRaw))
                {
                    var firstModelId = agent.AiModelsRaw.Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    _traceLog.Info($"[RESUME] ResumeAgentAsync parsing model IDs from AiModelsRaw: '{agent.AiModelsRaw}', first ID: '{firstModelId ?? "null"}'");
                    if (firstModelId != null && Guid.TryParse(firstModelId, out var parsedModelId))
                    {
                        aiModel = await FetchModelAsync(parsedModelId);
                        _traceLog.Info($"[RESUME] ResumeAgentAsync got model: Name={aiModel?.Name ?? "null"}");
                    }
                }
                else
                {
                    _traceLog.Info($"[RESUME] Agent {agentId} has no model assigned");
                }

                // The returned lease holds a slot keyed by user and parent agent until the inner
                // finally disposes it. Cancellation while waiting throws
                // OperationCanceledException with resumeEntered still false.
                retainedLease = await WaitForExecutionSlotAsync(
                    execution,
                    context.UserId,
                    agent?.ParentAgentId,
                    "AgentOrchestrator.ResumeAgentAsync",
                    execution.CancellationTokenSource.Token);
                // Checking again after the wait means a stop that lands just as the slot is
                // granted is still handled as stopped before entry.
                execution.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                resumeEntered = true;
                // Taken before the runner starts and passed to ReportRunEndToParentAsync when the
                // run ends, including the error path.
                childReportBaseline = await GetChildReportBaselineAsync(agent);

                _traceLog.Info($"[RESUME] ResumeAgentAsync calling StreamToAllClients for agent {agentId}");
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Running,
                        Message = "Agent resumed after approval",
                        Timestamp = DateTime.UtcNow
                    },
                    Timestamp = DateTime.UtcNow
                });

                _traceLog.Info($"[RESUME] Starting runner.ResumeAsync for agent {agentId}");
                // The runner streams through CreateStreamingCallback and is cancelled by the
                // execution's own token source, not by the entry's.
                await _runner.ResumeAsync(
                    agent,
                    profile,
                    aiModel,
                    context,
                    CreateStreamingCallback(agentId, execution),
                    execution.CancellationTokenSource.Token);

                _traceLog.Info($"[RESUME] runner.ResumeAsync completed for agent {agentId}");

                // The final state comes from the repository copy, loaded without log data or
                // children, rather than from the in-memory execution.
                var persistedAgent = await _agentRepository.GetAgentAsync(agentId, includeLogData: false, includeChildren: false);

                // Re-check agent status after resume - it might be waiting for approval
                _traceLog.Info($"[RESUME] Agent {agentId} status after resume: {persistedAgent?.Status}");
                // CompletedAt is set only for Completed. Error text is taken only for Error, from
                // StatusMessage, or "Agent execution failed" when that is null; every other state
                // clears it.
                execution.Status = MapAgentChatStatusToExecutionStatus(persistedAgent?.Status);
                execution.CompletedAt = execution.Status == AgentExecutionStatus.Completed ? DateTime.UtcNow : null;
                execution.Error = execution.Status == AgentExecutionStatus.Error
                    ? persistedAgent?.StatusMessage ?? "Agent execution failed"
                    : null;

                // Only Completed broadcasts a Completed stream message. WaitingForApproval, Error
                // and any other state just log, so clients keep their current view.
                if (execution.Status == AgentExecutionStatus.WaitingForApproval)
                {
                    // Agent is waiting for more approvals, don't send Completed message
                    _traceLog.Info($"[RESUME] Agent {agentId} is waiting for more input/approval after resume");
                }
                else if (execution.Status == AgentExecutionStatus.Completed)
                {
                    // Agent completed normally, send Completed message
                    _traceLog.Info($"[RESUME] Agent {agentId} completed - sending Completed message");
                    await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.Completed,
                        Data = new CompletionStatusData
                        {
                            Status = "completed"
                        }
                    });
                }
                else if (execution.Status == AgentExecutionStatus.Error)
                {
                    _traceLog.Warn($"[RESUME] Agent {agentId} ended resume in Error state");
                }
                else
                {
                    _traceLog.Info($"[RESUME] Agent {agentId} remains in {execution.Status} after resume");
                }

                // Reached only when the runner returned normally; the early returns above skip the
                // parent report.
                await ReportRunEndToParentAsync(agentId, childReportBaseline);
            }
            catch (OperationCanceledException)
            {
                _traceLog.Info($"[RESUME] Agent {agentId} was cancelled during resume");
                // The cancel path marks the execution Cancelled and does not report a run end to
                // the parent.
                execution.Status = AgentExecutionStatus.Cancelled;
                execution.CompletedAt = DateTime.UtcNow;
                // Settle the start when the run was stopped before it entered execution.
                if (!resumeEntered)
                {
                    // Runs only when cancellation came before the slot was held, that is, during
                    // the slot wait, the check after it, or an earlier awaited step.
                    await SettleStartStoppedBeforeExecutionAsync(agentId, execution, "AgentOrchestrator.ResumeAgentAsync");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error($"[RESUME] Error during agent resume: {ex.Message}", ex);
                execution.Status = AgentExecutionStatus.Error;
                execution.CompletedAt = DateTime.UtcNow;
                execution.Error = ex.Message;
                // Broadcast failures are swallowed so that the parent still gets the run-end
                // report with the error text below.
                try
                {
                    await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.Error,
                        Error = ex.Message
                    });
                }
                catch
                {
                }

                await ReportRunEndToParentAsync(agentId, childReportBaseline, ex.Message);
            }
            finally
            {
                // The lease is disposed first, so the slot is returned before any follow-up
                // session is launched below.
                retainedLease?.Dispose();
                _activeResumes.TryRemove(agentId, out _);
                // Consume any pending follow-up resume inside finally so cancellations/errors
                // cannot leave a stale pending marker behind.
                if (_pendingResumes.TryRemove(agentId, out _))
                {
                    _traceLog.Info($"[RESUME] Starting coalesced follow-up resume for agent {agentId}");
                    Task.Run(() => StartSessionAsync(agentId));
                }
            }
        }
        finally
        {
            // This outer finally also covers the skip returns and inner failures, so the
            // background send signal is released for every pass that started coordination.
            await SafelyReleaseBackgroundSendSignalAsync(GetBackgroundCoordinator()!, agentId);
        }
    }

    /// <summary>
    /// Returns before the runner finishes. A new run comes back as a Queued execution while
    /// RunAsync continues on a background task. The waiting path returns the active execution if
    /// one exists, or else a new Idle execution that is not stored anywhere.
    /// </summary>
    public async Task<AgentExecution> StartOrResumeAgentAsync(RunAgentRequest request)
    {
        _traceLog.Info($"StartOrResumeAgentAsync called for AgentId: {request.AgentId}, Input length: {request.Input?.Length ?? 0}, Model override: {(request.ModelOverride != null ? request.ModelOverride.Name : "none")}");

        // One source governs the slot wait, the context token, the skill callback and the
        // background task for a new run.
        var cts = AgentExecutionCancellationSource.Create(request.AgentId);
        _traceLog.Info($"CancellationTokenSource created for agent {request.AgentId}");

        AgentExecution execution;
        AgentExecutionContext context;
        Agent? agent;
        IDisposable? backgroundExecutionLease = null;
        string runSource;
        bool executionEntered = false;
        string agentName = request.AgentId.ToString();

        // The choice depends only on persisted waiting state; in-memory execution state is not
        // consulted here.
        var shouldResume = await IsAgentWaitingAsync(request.AgentId);
        _traceLog.Info($"Agent {request.AgentId} waiting check: {shouldResume}");

        if (shouldResume)
        {
            _traceLog.Info($"Agent {request.AgentId} is waiting - starting coalesced resume via StartSessionAsync");
            AgentChatMessage? persistedMessage = null;
            // A message is persisted only for non-whitespace input or at least one image. For
            // example, input "  " with no images persists nothing, and StartSession gets a null
            // message id.
            if (!string.IsNullOrWhiteSpace(request.Input) || (request.ImageAttachments?.Any() ?? false))
            {
                persistedMessage = await PersistUserMessageAsync(request.AgentId, request.Input ?? string.Empty, request.ImageAttachments);
            }

            StartSession(request.AgentId, ExecutionStartReason.PersistedResume, persistedMessage?.Id);
            execution = _activeExecutions.TryGetValue(request.AgentId, out var resumeExecution)
                ? resumeExecution
                : new AgentExecution
                {
                    Id = Guid.NewGuid(),
                    AgentId = request.AgentId,
                    Status = AgentExecutionStatus.Idle
                };
            return execution;
        }
        else
        {
            _traceLog.Info($"Agent {request.AgentId} has no persisted waiting state - ignoring local-only execution state");
        }

        // Start new execution
        _traceLog.Info($"Starting new agent execution for {request.AgentId}");
        var agentFetchStopwatch = Stopwatch.StartNew();
        agent = await FetchAgentAsync(request.AgentId);
        _traceLog.Info($"StartOrResumeAgentAsync fetched agent {request.AgentId} in {agentFetchStopwatch.ElapsedMilliseconds} ms");
        // A missing agent throws before any slot is taken or state is registered.
        if (agent == null)
        {
            _traceLog.Error($"Agent {request.AgentId} not found in repository");
            throw new InvalidOperationException($"Agent {request.AgentId} not found");
        }

        // Here the override is only checked and logged; it does not change the path taken below.
        var resumeOverrideEnabled = await IsResumeOverrideEnabledForAgentAsync(request.AgentId);
        if (resumeOverrideEnabled)
        {
            _traceLog.Info($"Agent {request.AgentId} has manual resume override enabled for inactive execution start");
        }

        agentName = agent.Name;
        // A new run always starts Queued in Build mode with a fresh id.
        execution = new AgentExecution
        {
            Id = Guid.NewGuid(),
            AgentId = request.AgentId,
            Status = AgentExecutionStatus.Queued,
            Mode = ExecutionMode.Build
        };

        // The slot wait happens only when BackgroundService is set. A cancelled wait aborts the
        // queued execution with "queue-cancelled" and rethrows, so the caller sees the
        // cancellation.
        if (BackgroundService is not null)
        {
            try
            {
                backgroundExecutionLease = await WaitForExecutionSlotAsync(execution, request.UserIdentifier, agent.ParentAgentId, "AgentOrchestrator.StartOrResumeAgentAsync", cts.Token);
            }
            catch (OperationCanceledException)
            {
                await AbortQueuedExecutionAsync(request.AgentId, execution, "AgentOrchestrator.StartOrResumeAgentAsync", "queue-cancelled");
                throw;
            }
        }

        // Build complete input from request (merges any leftover queued messages for safety)
        var (completeInput, currentImages, _) = await BuildCompleteInputAsync(request.AgentId, request.Input, request.ImageAttachments);

        // Create context
        context = new AgentExecutionContext
        {
            AgentId = request.AgentId,
            UserId = request.UserIdentifier,
            Input = completeInput,
            CancellationToken = cts.Token,
            ModelOverride = request.ModelOverride
        };
        _traceLog.Info($"Created context for agent {request.AgentId}");

        // A Trigger of "ChildReport" in any case, such as "childreport", wins and gives
        // "ChildReport". Otherwise a ManualRefire start reason gives "ExplicitRefire", and
        // anything else gives "InactiveExecutionStart".
        runSource = string.Equals(request.Trigger, "ChildReport", StringComparison.OrdinalIgnoreCase)
            ? "ChildReport"
            : (request.StartReason == ExecutionStartReason.ManualRefire ? "ExplicitRefire" : "InactiveExecutionStart");

        // The daemon thread is set up before the start messages are persisted.
        await InitializeDaemonThreadForExecutionAsync(agent, execution, request.UserIdentifier, "AgentOrchestrator.StartOrResumeAgentAsync");

        _traceLog.Info($"StartOrResumeAgentAsync: Initializing integrated messaging for agent {request.AgentId}, input length={completeInput?.Length ?? 0}");
        await PersistExecutionStartMessagesAsync(request.AgentId, request.StartReason, request.Input, currentImages);

        // Invoke skill message handler before execution starts if skills are attached
        if (currentImages is { Count: > 0 })
        {
            var sources = agent?.ContextData?.AttachedSources ?? new List<string>();
            _traceLog.Info($"StartOrResumeAgentAsync: Checking SkillsExecutionAttachment for image feedback (sources={(sources.Count > 0 ? string.Join(",", sources) : "none")})");

            var skillHandlers = await ToolMessageHandlerLoader.GetMessageHandlers(sources);
            var skillsHandler = skillHandlers
                .FirstOrDefault(a => a.GetType().Name == "SkillsExecutionAttachment");

            if (skillsHandler != null)
            {
                _traceLog.Info($"StartOrResumeAgentAsync: Found SkillsExecutionAttachment, passing {currentImages.Count} images for agent {request.AgentId}");
                // Guid.Empty is passed as the message id. The handler receives FetchAgentAsync to
                // read the agent and a callback that writes updated context data back.
                skillsHandler.OnAfterUserMessagePersisted(
                    request.AgentId,
                    Guid.Empty,
                    currentImages,
                    new Func<Guid, CancellationToken, Task<Agent>>(FetchAgentAsync),
                    new Func<AgentContextData, Task>(async (updatedContextData) =>
                    {
                        _traceLog.Info($"StartOrResumeAgentAsync: ContextDataCallback invoked for agent {request.AgentId}");
                        // Each retry attempt creates its own DI scope and repository. If the agent
                        // is not found, it returns without writing, and that is not counted as a
                        // failure.
                        await ExecuteWithRetryAsync(async () =>
                        {
                            using var scope = _dbScopeFactory.CreateScope();
                            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                            var logger = scope.ServiceProvider.GetService<ILogger<SqlServerAgentRepository>>();
                            var repository = new SqlServerAgentRepository(settings, logger, _traceLog);

                            var agentToUpdate = await repository.GetAgentAsync(request.AgentId);
                            if (agentToUpdate == null)
                            {
                                _traceLog.Warn($"StartOrResumeAgentAsync: Agent {request.AgentId} not found for context data update");
                                return;
                            }

                            _traceLog.Info($"StartOrResumeAgentAsync: Updating agent context data for agent {request.AgentId}");
                            agentToUpdate.ContextData = updatedContextData;
                            await repository.UpdateAgentAsync(agentToUpdate);
                        }, "UpdateAgentContextDataAsync");
                    }),
                    cts.Token
                );
            }
            else
            {
                _traceLog.Info($"StartOrResumeAgentAsync: SkillsExecutionAttachment handler not found");
            }
        }
        else
        {
            _traceLog.Info($"StartOrResumeAgentAsync: No images in request");
        }

        // The execution is registered as active only after every pre-run step has succeeded, so a
        // throw above leaves no entry in _activeExecutions.
        executionEntered = true;
        _activeExecutions.TryAdd(request.AgentId, execution);

        _traceLog.Info($"StartOrResumeAgentAsync: About to fetch profile and model for new agent. AgentProfileId: {agent.AgentProfileId}, AiModelId: {agent.AiModelId}");

        // A missing profile or model is only logged; the runner is still called, with null for
        // whichever is absent.
        if (agent.AgentProfileId == null)
        {
            _traceLog.Warn($"StartOrResumeAgentAsync: Agent profile is null for agent {request.AgentId}");
        }

        if (agent.AiModelId == null)
        {
            _traceLog.Warn($"StartOrResumeAgentAsync: AI model ID is null for agent {request.AgentId}");
        }

        // Fetch AI model by ID from assigned model
        AIConnection? aiModel = null;
        if (agent.AiModelId.HasValue)
        {
            aiModel = await FetchModelAsync(agent.AiModelId.Value);
            _traceLog.Info($"StartOrResumeAgentAsync: FetchModelAsync called for ID {agent.AiModelId.Value}, returned {(aiModel?.Name ?? "null")}");
            
            if (aiModel == null)
            {
                _traceLog.Error($"StartOrResumeAgentAsync: Model not found for agent {request.AgentId}: ModelId={agent.AiModelId.Value}. Model may have been deleted from GlobalSettings.");
            }
            else
            {
                _traceLog.Info($"StartOrResumeAgentAsync: Model fetched successfully for agent {request.AgentId}: ID={aiModel.Id}, Name={aiModel.Name}, TrefoilConnectionType={aiModel.TrefoilConnectionType}, ConnectionString length={aiModel.ConnectionString?.Length ?? 0}");
            }
        }

        var profile = agent.AgentProfileId != null
            ? await FetchProfileAsync(agent.AgentProfileId.Value)
            : null;

        _traceLog.Info($"StartOrResumeAgentAsync: Profile fetched: {(profile != null ? profile.Name : "null")} for agent {request.AgentId}");
        _traceLog.Info($"StartOrResumeAgentAsync: Model fetched: {(aiModel != null ? aiModel.Name : "null")} for agent {request.AgentId}");

        if (profile == null)
        {
            _traceLog.Error($"StartOrResumeAgentAsync: Agent profile not found for agent {request.AgentId}, ProfileId: {agent.AgentProfileId}");
        }

        if (aiModel == null)
        {
            _traceLog.Warn($"StartOrResumeAgentAsync: AI model not found or not assigned for agent {request.AgentId}, ModelId: {agent.AiModelId}");
        }

        _traceLog.Info($"Calling runner.RunAsync for new agent {request.AgentId}");

        // Copies captured by the background closure and the streaming callback below.
        var request_ = request;

        var trackedAgent = agent;
        var trackedRunSource = runSource;
        // New runs stream by agent id through BroadcastMessage, while resumes use
        // CreateStreamingCallback bound to the execution.
        var streamingMessageCallback = new Func<AgentStreamMessage, Task>(async message =>
            {
                await BroadcastMessage(request_.AgentId, message);
            });

        // Fire-and-forget: the caller gets the execution back at once, and all outcome handling
        // for the run happens inside this task.
        _ = Task.Run(async () =>
        {
            Stopwatch? backgroundRunStopwatch = null;
            int? childReportBaseline = null;
            try
            {
                // Queue time is measured from StartedAt and clamped at zero; it is 0 when
                // StartedAt is unset. For example, a StartedAt 250 ms before this point logs
                // queuedMs=250.
                var backgroundQueuedMs = execution.StartedAt.HasValue
                    ? Math.Max(0d, (DateTime.UtcNow - execution.StartedAt.Value).TotalMilliseconds)
                    : 0d;
                _traceLog.Info($"[RUN_AGENT_BACKGROUND] Entering background run for agent {request_.AgentId}, executionId={execution.Id}, source={trackedRunSource}, queuedMs={backgroundQueuedMs:F0}");
                backgroundRunStopwatch = Stopwatch.StartNew();
                var backgroundCoordinator = GetBackgroundCoordinator();
                if (backgroundCoordinator is not null)
                {
                    await backgroundCoordinator.ActivateForBackgroundExecutionAsync(request_.AgentId, "AgentOrchestrator.RunAgentInBackground");
                }
                else
                {
                    await MarkBackgroundTurnStartedAsync(request_.AgentId);
                }
                _traceLog.Info($"[RUN_TIMING] Entering runner.RunAsync for agent {request_.AgentId} after background coordination in {backgroundRunStopwatch.ElapsedMilliseconds} ms");
                // The baseline is captured before RunAsync and handed to the parent report in
                // finally.
                childReportBaseline = await GetChildReportBaselineAsync(trackedAgent);

                await _runner.RunAsync(
                    trackedAgent,
                    profile,
                    aiModel,
                    context,
                    streamingMessageCallback,
                    cts.Token);
            }
            catch (OperationCanceledException)
            {
                _traceLog.Info($"[RUN_TIMING] runner.RunAsync was cancelled for agent {request_.AgentId}");
                // Unlike the resume path, cancellation here only marks the execution Cancelled and
                // has no separate settle step.
                execution.Status = AgentExecutionStatus.Cancelled;
                execution.CompletedAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _traceLog.Error($"Error running agent {request_.AgentId}: {ex.Message}", ex);
                execution.Status = AgentExecutionStatus.Error;
                execution.CompletedAt = DateTime.UtcNow;
                execution.Error = ex.Message;

                try
                {
                    await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.Error,
                        Error = ex.Message
                    });
                }
                catch
                {
                }
            }
            finally
            {
                _traceLog.Info($"[DRENCH-FLOW][AgentOrchestrator] Starting finally for background run execution {execution.Id}, agent {request_.AgentId}.");

                // Writes one pipe-separated cancellation-log record per run: agent id, name,
                // execution id, a fixed marker and the run source.
                _cancellationLog.Info($"{agent.Id}|{agent.Name}|{execution.Id}|END_A|{runSource}");

                // Cleanup order: leave _activeExecutions, release the slot, report the run end to
                // the parent, then release the background send signal. The parent report runs on
                // every outcome here, including cancellation.
                _activeExecutions.TryRemove(request_.AgentId, out _);
                backgroundExecutionLease?.Dispose();
                _traceLog.Info($"[DRENCH-FLOW][AgentOrchestrator] Removed from active. Pre-terminal store complete for background run execution {execution.Id}, agent {request_.AgentId}.");

                await ReportRunEndToParentAsync(request_.AgentId, childReportBaseline);

                await SafelyReleaseBackgroundSendSignalAsync(GetBackgroundCoordinator()!, request_.AgentId);
                _traceLog.Info($"ReleaseBackgroundSendSignal completed for run execution {execution.Id}.");

                if (backgroundRunStopwatch is not null)
                {
                    _traceLog.Info($"[RUN_TIMING] RunAgentAsync background lifetime completed for agent {request_.AgentId} in {backgroundRunStopwatch.ElapsedMilliseconds} ms");
                }
            }
        }, cts.Token);
        
        // The caller receives the same execution object that the background task later updates on
        // cancel or error.
        return execution;
    }
}
