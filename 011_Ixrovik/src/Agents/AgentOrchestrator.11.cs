/*
 * Starts one agent run on behalf of a caller. It passes the request through an intake gate, an
 * in-memory runner check and a durable per-agent lease. It then admits the run and builds a fresh
 * execution context and runner, registering the runner so only one runner per agent is active.
 * Finally it marks the agent Running, announces the run and hands the lease to a background task
 * that executes the agent. When that task returns or throws, SettleBackgroundRun turns the outcome
 * and the agent's persisted status into the in-memory execution's final or parked state, and only
 * after that is the lease released.
 */
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Models;
using Ixrovik.Utils;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Manages multiple agent runners and their execution sessions
    /// Supports parallel agent execution for dynamic sub-agent management
    /// </summary>
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
    {
        /// <summary>
        /// Returns as soon as the background task is started, with Queued status, and does not wait
        /// for the run. Every early exit says why in Message and, where set, Reason. Any exception
        /// thrown during startup is caught and turned into an Error or Cancelled response rather
        /// than rethrown.
        /// </summary>
        public async Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request, CancellationToken cancellationToken = default)
        {
            // Owned by this method until it is handed to the background task. While it is
            // non-null, the catch block disposes it.
            IDisposable? durableExecutionLease = null;
            CancellationTokenSource? executionCts = null;
            // Captured once the runner exists, so the catch block can settle an execution that was
            // cancelled before the background task took it over.
            AgentExecution? startedExecution = null;
            // Set once the Running status update or the fallback admission path has run. The catch
            // block uses it to tell a run that was cancelled after admission from an earlier
            // failure.
            var admissionConfirmed = false;
            // Becomes true just before Task.Run. After that, the background task owns the lease
            // and cleanup.
            var executionHandedOff = false;
            try
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(AgentOrchestrator));
                }

                if (request?.Context != null)
                {
                    // The intake gate is consulted only when the request carries a Context. A
                    // non-null result is the refusal text, and the run stops there without writing
                    // diagnostics or taking a lease.
                    var intakeRefusal = AgentIntakeGate.RefusalFor(request.AgentId, request.Context, request.UserId);
                    if (intakeRefusal != null)
                    {
                        return new RunAgentResponse
                        {
                            AgentId = request.AgentId,
                            Status = AgentExecutionStatus.Error,
                            Message = intakeRefusal,
                            Reason = "agent-store-scope-refused"
                        };
                    }
                }

                // Falls back to "AgentOrchestrator.RunAgentAsync" when the request gives no
                // trigger source. The same value tags every diagnostic and persistent event for
                // this request.
                var runSource = NormalizeDiagnosticSource(request?.TriggerSource, nameof(AgentOrchestrator) + "." + nameof(RunAgentAsync));
                AgentRunDiagnosticsStore.RecordRunRequest(request.AgentId, runSource, BuildRunRequestDiagnosticsDetail(request), DateTime.UtcNow);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = request.AgentId,
                    RunId = null,
                    SessionId = request.SessionId,
                    UserId = request.UserId,
                    EventType = "run",
                    Stage = "requested",
                    Status = AgentExecutionStatus.Queued.ToString(),
                    Source = runSource,
                    Summary = "Agent run requested",
                    Payload = new
                    {
                        request.Message,
                        request.Mode,
                        request.ModelId,
                        request.ProfileId,
                        request.TriggerSource
                    }
                });

                // Check if agent is already running.
                if (_runners.TryGetValue(request.AgentId, out var existingRunner))
                {
                    // An active runner wins. The caller gets that runner's status and start time
                    // instead of a second run.
                    if (IsExecutionStillActive(existingRunner.Execution))
                    {
                        // Only a note is recorded here. No lease is touched, because none has been
                        // taken yet.
                        AgentRunDiagnosticsStore.RecordNote(request.AgentId, runSource, $"Run request returned existing execution with status={existingRunner.Execution.Status}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = existingRunner.Execution?.RunId,
                            SessionId = request.SessionId,
                            UserId = request.UserId,
                            EventType = "run",
                            Stage = "skipped",
                            Status = existingRunner.Execution?.Status.ToString(),
                            Source = runSource,
                            Summary = "Run request returned existing execution"
                        });
                        // No lease or admission has been taken on this path, so nothing needs to
                        // be released.
                        return new RunAgentResponse
                        {
                            AgentId = request.AgentId,
                            Status = existingRunner.Execution.Status,
                            Message = "Agent is already running",
                            StartedAt = existingRunner.Execution.StartedAt
                        };
                    }

                    // The runner is registered but its execution is no longer active, so the stale
                    // entry is dropped. Otherwise the TryAdd below would fail for this agent.
                    _runners.TryRemove(request.AgentId, out _);
                }

                // This is a durable lease, separate from the in-memory runner map, so it can also
                // see a run held elsewhere. A null result means some other holder owns it.
                durableExecutionLease = await _agentRepository.TryAcquireAgentExecutionLeaseAsync(request.AgentId, cancellationToken);
                // The response reports Running with Reason "execution-lease-held" even though no
                // local runner may exist.
                if (durableExecutionLease is null)
                {
                    AgentRunDiagnosticsStore.RecordNote(request.AgentId, runSource, "Run request skipped because another execution owns the durable agent lease");
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = null,
                        SessionId = request.SessionId,
                        UserId = request.UserId,
                        EventType = "run",
                        Stage = "lease-held",
                        Status = AgentExecutionStatus.Running.ToString(),
                        Source = runSource,
                        Summary = "Run request skipped because another execution owns the durable agent lease"
                    });
                    // Nothing was acquired here, so nothing needs releasing.
                    return new RunAgentResponse
                    {
                        AgentId = request.AgentId,
                        Status = AgentExecutionStatus.Running,
                        Message = "Agent is already running",
                        Reason = "execution-lease-held"
                    };
                }

                // Recovery runs re-read the agent while holding the lease. Its status may have
                // changed after the recovery was scheduled.
                if (IsRecoveryTriggerSource(request.TriggerSource))
                {
                    // Re-reads the agent through the repository, so a deleted agent shows up here
                    // as null.
                    var currentAgent = await _agentRepository.GetAgentAsync(request.AgentId, false, false);
                    if (currentAgent == null || !IsRecoverableStatus(currentAgent.Status))
                    {
                        // No run will start, so the lease is released right away. It is nulled so
                        // the catch block cannot dispose it a second time.
                        durableExecutionLease.Dispose();
                        durableExecutionLease = null;
                        AgentRunDiagnosticsStore.RecordNote(
                            request.AgentId,
                            runSource,
                            $"Recovery skipped because the agent is {currentAgent?.Status.ToString() ?? "deleted"} under the lease");
                        // A deleted agent, or one no longer in a recoverable status, is reported
                        // as Completed rather than as an error.
                        return new RunAgentResponse
                        {
                            AgentId = request.AgentId,
                            Status = AgentExecutionStatus.Completed,
                            Message = "Agent no longer needs recovery",
                            Reason = "recovery-not-needed"
                        };
                    }
                }

                // The admission kind is chosen by exact trigger-source match. For example,
                // "AgentOrchestrator.RestartAgentAsync" or DeferredRecoveryTriggerSource gives
                // Resume, "AgentOrchestrator.TriggerAgentForQueuedPromptsAsync" gives
                // QueuedPrompt, and any other source, including null, gives Fresh.
                var admissionKind =
                    request.TriggerSource == "AgentOrchestrator.RestartAgentAsync" ||
                    request.TriggerSource == "AgentOrchestrator.RecoverRunningAgentsAsync" ||
                    request.TriggerSource == DeferredRecoveryTriggerSource ? AdmissionKind.Resume :
                    request.TriggerSource == "AgentOrchestrator.ProcessQueuedPromptsForIdleAgentsAsync" ||
                    request.TriggerSource == "AgentOrchestrator.TriggerAgentForQueuedPromptsAsync" ? AdmissionKind.QueuedPrompt : AdmissionKind.Fresh;
                // Admission happens before the runner exists and is confirmed later through
                // ConfirmAdmissionAsync, once the agent's Running status is settled.
                await AdmitExecutionAsync(request.AgentId, request.UserId, admissionKind);

                // Create cancellation token source for this execution.
                executionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // Derive RequestId BEFORE building the context. AgentExecutionContext.RequestId
                // is the source of truth for which agent_requests row a turn/note belongs to.
                if (!request.RequestId.HasValue && string.IsNullOrEmpty(request.Message))
                {
                    // Safety net for the queue prompt recovery path, which passes
                    // Message=null: adopt the owning RequestId so the run's note rows
                    // join the existing agent_requests row instead of leaving orphans behind.
                    var inheritedPreserve = (await _agentRepository.GetPendingPromptsAsync(request.AgentId, 1))
                        .FirstOrDefault();
                    // This applies only when no RequestId and no message were given. Usage is read
                    // whichever branch is taken below.
                    var inheritedUsage = await _agentRepository.GetRequestUsageAsync(request.AgentId);
                    // While executed tool calls still await a response, the run stays on the usage
                    // row's request. Otherwise the oldest pending prompt's RequestId is taken,
                    // falling back to the usage row's RequestId when there is no prompt.
                    var inheritedOwner = await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(request.AgentId)
                        ? inheritedUsage?.RequestId
                        : inheritedPreserve?.RequestId ?? inheritedUsage?.RequestId;

                    // This may assign null when neither source has a RequestId. The line below
                    // then mints a new one.
                    request.RequestId = inheritedOwner;
                }

                // From here on the request always has a RequestId, either supplied, inherited or
                // newly generated. The context copies it.
                request.RequestId ??= Guid.NewGuid();

                // Determine RequestOrigin from the request: "user" when no origin is given.
                var requestOrigin = request.MessageOrigin ?? "user";

                // Create execution context
                var context = new AgentExecutionContext
                {
                    RunId = Guid.NewGuid(),
                    RequestId = request.RequestId,
                    RequestAdmittedAt = DateTime.UtcNow,
                    RequestOrigin = requestOrigin,
                    ParentRequestId = request.ParentRequestId,
                    SessionId = request.SessionId,
                    SystemPromptOverride = request.SystemPromptOverride,
                    Mode = AgentModes.Normalize(request.Mode), ReasoningEffort = request.ReasoningEffort, ModelId = request.ModelId,
                    UserId = request.UserId,
                    UserDisplayName = request.UserDisplayName,
                    Deterministic = request.Deterministic,
                    Seed = request.Seed,
                    Context = request.Context ?? new AgentContextData(),
                    SkipInteractiveInstructions = request.SkipInteractiveInstructions,
                    ClientMessageId = request.ClientMessageId,
                    Attachments = request.Attachments,
                    MessageOrigin = string.IsNullOrWhiteSpace(request.MessageOrigin) ? "user" : request.MessageOrigin,
                    SourceAgentName = request.SourceAgentName
                };

                // Issue the per-run settings capability BEFORE the runner is
                // created so the runner sees a fully-formed context on its very
                // first read.
                context.AgentSettingsCapability = IssueAgentSettingsCapability(context.RunId);

                // Create and initialize the runner.
                var runner = new AgentRunner(
                    _agentRepository,
                    _quotaService,
                    _userBrowseHistoryStore,
                    _userFavoritesService,
                    _documentRepository,
                    _traceLog,
                    _agentFunctionsFactory,
                    this,
                    _collectionStore);

                // The runner receives the linked token source, so cancelling either the caller's
                // token or executionCts stops this run.
                runner.InitializeExecution(request.AgentId, context, executionCts);

                // Taken before registration. If TryAdd fails, the runner is simply abandoned and
                // this value only matters to the catch block.
                startedExecution = runner.Execution;

                // Register runner atomically using TryAdd
                if (!_runners.TryAdd(request.AgentId, runner))
                {
                    // Losing the registration race means another runner owns this agent, so the
                    // lease taken above goes back immediately and is nulled.
                    durableExecutionLease.Dispose();
                    durableExecutionLease = null;

                    // Another task already started execution for this agent
                    if (_runners.TryGetValue(request.AgentId, out var existingRunnerForRace) &&
                        IsExecutionStillActive(existingRunnerForRace.Execution))
                    {
                        // The winner is still active, so its status is reported exactly as on the
                        // earlier already-running path.
                        AgentRunDiagnosticsStore.RecordNote(request.AgentId, runSource, $"Run request lost startup race to execution with status={existingRunnerForRace.Execution.Status}");
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = request.AgentId,
                            RunId = existingRunnerForRace.Execution?.RunId,
                            SessionId = request.SessionId,
                            UserId = request.UserId,
                            EventType = "run",
                            Stage = "startup-race",
                            Status = existingRunnerForRace.Execution?.Status.ToString(),
                            Source = runSource,
                            Summary = "Run request lost startup race"
                        });
                        return new RunAgentResponse
                        {
                            AgentId = request.AgentId,
                            Status = existingRunnerForRace.Execution.Status,
                            Message = "Agent is already running",
                            StartedAt = existingRunnerForRace.Execution.StartedAt
                        };
                    }

                    // The winner is already gone. This request still starts nothing and reports
                    // Queued without retrying.
                    AgentRunDiagnosticsStore.RecordNote(request.AgentId, runSource, "Run request startup skipped because another execution won the startup race");
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = request.AgentId,
                        RunId = context.RunId,
                        SessionId = request.SessionId,
                        UserId = request.UserId,
                        EventType = "run",
                        Stage = "startup-skipped",
                        Status = AgentExecutionStatus.Queued.ToString(),
                        Source = runSource,
                        Summary = "Run request startup skipped"
                    });
                    return new RunAgentResponse
                    {
                        AgentId = request.AgentId,
                        Status = AgentExecutionStatus.Queued,
                        Message = "Agent startup skipped because another execution was already started"
                    };
                }

                // Set status to Running in database
                var statusUpdateSucceeded = await _agentRepository.UpdateAgentStatusAsync(request.AgentId, AgentChatStatus.Running);
                // The flag follows the database update. When the update fails, the flag is
                // reconsidered after the agent is loaded below.
                admissionConfirmed = statusUpdateSucceeded;

                if (statusUpdateSucceeded)
                {
                    await ConfirmAdmissionAsync(request.AgentId, request.UserId, admissionKind);
                }

                var execution = runner.Execution;

                // Get or create session and agent for startup instruction loading
                // Get or create session - session should already exist if started via ChatController
                var session = _sessions.GetSessionIfExists(context.SessionId);
                // No live session exists, for example for a background agent. A minimal session is
                // built locally, marked as AI-driven and named after the context's user, so the
                // agent loading and subscription below have a session to use.
                if (session == null)
                {
                    // For background agents, create a minimal session if one doesn't exist
                    session = new EditSession
                    {
                        SessionId = context.SessionId,
                        User = new Operations.User
                        {
                            Name = context.UserId,
                            FullName = context.UserDisplayName,
                            Ai = true
                        }
                    };
                    _traceLog.Debug<AgentOrchestrator>($"Created ephemeral session for startup of agent {request.AgentId}");
                }
                // The agent may come back null. Later lines guard every use of it.
                var (agent, _, _) = await GetOrCreateAgentWithConfigAsync(
                    request.AgentId,
                    request.ProfileId,
                    context,
                    session,
                    request.Name);

                // This is a second attempt at the Running status. It happens only if the first
                // update failed and the loaded agent is not already Running.
                if (agent != null && !statusUpdateSucceeded && agent.Status != AgentChatStatus.Running)
                {
                    var updated = await _agentRepository.UpdateAgentStatusAsync(request.AgentId, AgentChatStatus.Running);
                    // Throwing here lands in the catch block. That block disposes the lease,
                    // removes the runner and returns an Error response.
                    if (!updated)
                        throw new InvalidOperationException($"Could not persist startup state for agent {request.AgentId}");

                    // Keeps the in-memory agent in step with the status that was just persisted.
                    agent.Status = AgentChatStatus.Running;
                }

                // Confirm admission BEFORE any subscribe/audit/task start when the
                // initial status update did not already do so.
                if (!statusUpdateSucceeded)
                {
                    // On this path, admission counts as confirmed only when an agent was loaded.
                    // ConfirmAdmissionAsync is still called either way.
                    admissionConfirmed = agent != null;
                    await ConfirmAdmissionAsync(request.AgentId, request.UserId, admissionKind);
                }

                // Auto-subscribe the session to the agent's output channel.
                await Websockets.TrySubscribeSessionToAgentAsync(session, request.AgentId, "agent startup").ConfigureAwait(false);

                // The display name is the agent's name, then the requested name if it is not
                // blank, then "Agent".
                var agentName = agent?.Name ?? (string.IsNullOrWhiteSpace(request.Name) ? "Agent" : request.Name!);
                // Capture machine-capacity state before the queued status update is broadcast.
                var machineCapacityStatus = IsMachineCapacityReached();

                // Recorded before the persistent start event and the broadcasts, so diagnostics
                // show the start first.
                AgentRunDiagnosticsStore.RecordProduced(request.AgentId, "agent:run:start", null, agentName, DateTime.UtcNow);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = request.AgentId,
                    RunId = execution.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "run",
                    Stage = "started",
                    Status = AgentExecutionStatus.Queued.ToString(),
                    Source = runSource,
                    Summary = $"Agent run started for {agentName}"
                });

                // Notify SignalR hub that agent run started
                Websockets.BroadcastAgentRunStart(
                    request.AgentId,
                    execution.RunId,
                    agentName,
                    request.UserId,
                    request.UserDisplayName ?? request.UserId,
                    DateTime.UtcNow,
                    autoSelect: request.AutoSelect,
                    profileId: request.StartProfileId,
                    profileName: request.StartProfileName);

                // Runs after the run-start broadcast, alongside the session subscription made
                // above.
                await TryAutoSubscribeAgentRunAsync(request.AgentId, request.UserId);

                // Every start is first reported as Queued. With machine capacity reached, the
                // message and the "machineCapacity" reason say the run is waiting for a slot.
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Queued,
                        Message = machineCapacityStatus
                            ? "Agent queued until a machine slot is available"
                            : "Agent queued for execution",
                        Reason = machineCapacityStatus ? "machineCapacity" : null,
                        Timestamp = DateTime.UtcNow
                    }
                });

                // Hand the durable lease over to the background execution. Null the local
                // before starting the worker so the catch block cannot dispose a lease
                // that has already been handed off.
                IDisposable? backgroundExecutionLease = durableExecutionLease;
                // After this line the catch block no longer sees a lease. Only the background
                // task's finally releases it.
                durableExecutionLease = null;
                var executionEntered = false;
                // Set before Task.Run. This keeps the catch block from settling the execution as
                // stopped before it began once the handoff has started.
                executionHandedOff = true;

                // Start execution in background (don't await) - token source already linked.
                execution.ExecutionTask = Task.Run(async () =>
                {
                    // Collects the outcome for SettleBackgroundRun instead of letting an exception
                    // escape the background task.
                    Exception? failure = null;
                    Models.Agent? ended = null;
                    try
                    {
                        executionEntered = true;
                        // Runs with the linked token. Each streamed message is forwarded to all
                        // clients through the same execution.
                        await ExecuteAgentInternalAsync(request.AgentId, request.ProfileId, context, request.Name, request.Message, executionCts.Token,
                            msg => BroadcastMessageToAllClients(execution, msg));
                        // Re-read after a normal return so the settle step can see the persisted
                        // status, for example WaitingForApproval or Error.
                        ended = await _agentRepository.GetAgentAsync(request.AgentId);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        // The failure is logged here and not rethrown, so ExecutionTask finishes
                        // without a fault.
                        _traceLog.Error<AgentOrchestrator>($"Error executing agent {request.AgentId}: {ex.Message}", ex);
                    }
                    finally
                    {
                        // Settling comes before the lease is released. By the time the lease is
                        // free, the execution no longer reads as active, so a newly admitted run
                        // is not turned away as already running.
                        SettleBackgroundRun(execution, ended, failure);
                        backgroundExecutionLease?.Dispose();
                        backgroundExecutionLease = null;
                    }
                });

                // This reports startup only. The run's real result reaches clients through the
                // broadcast stream and, later, through the settled execution.
                return new RunAgentResponse
                {
                    AgentId = request.AgentId,
                    Status = AgentExecutionStatus.Queued,
                    Message = machineCapacityStatus ? "Agent queued until a machine slot is available" : "Agent started successfully",
                    Reason = machineCapacityStatus ? "machineCapacity" : null,
                    StartedAt = execution.StartedAt
                };
            }
            catch (Exception ex)
            {
                // Startup was cancelled after admission but before the background execution took over.
                var stoppedBeforeExecution = admissionConfirmed
                    && !executionHandedOff
                    && (executionCts?.IsCancellationRequested ?? false)
                    && startedExecution != null
                    && durableExecutionLease != null;
                // The run is settled as stopped only if it was admitted, not yet handed off, its
                // token was cancelled, an execution exists and the lease is still held here. For
                // example, a cancellation during the Running status write meets all five
                // conditions.
                if (stoppedBeforeExecution)
                {
                    // Runs before the lease is disposed, so settling happens while this request
                    // still owns the agent.
                    await SettleStartStoppedBeforeExecutionAsync(request.AgentId, startedExecution!, nameof(AgentOrchestrator) + "." + nameof(RunAgentAsync));
                }

                // Does nothing if the lease was already released or handed off, because those
                // paths null the local.
                durableExecutionLease?.Dispose();
                // Drops this agent's runner entry, so a later request does not find the failed
                // startup as the registered runner.
                _runners.TryRemove(request.AgentId, out _);

                _traceLog.Error<AgentOrchestrator>($"Error starting agent {request.AgentId}: {ex.Message}", ex);

                // A cancelled startup reports Cancelled with the execution's cancel reason. Any
                // other failure reports Error with the exception text. StartedAt is the time of
                // the failure.
                return new RunAgentResponse
                {
                    AgentId = request.AgentId,
                    Status = stoppedBeforeExecution
                        ? AgentExecutionStatus.Cancelled
                        : AgentExecutionStatus.Error,
                    Message = stoppedBeforeExecution ? $"Agent execution stopped before it began: {startedExecution!.CancelReason}" : ex.Message,
                    StartedAt = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// Settles a background run's in-memory execution once the run has returned or thrown. The
        /// agent's persisted status, not the return, tells a run parked for the user (approval,
        /// input or a cost limit) from a finished or failed one; a parked run stays open with no
        /// completion time. Without a settled status the execution would keep reading as active,
        /// so no later run of the agent would start and cleanup would never remove it.
        /// </summary>
        internal static void SettleBackgroundRun(AgentExecution execution, Models.Agent? ended, Exception? failure)
        {
            // Cancellation is checked before the general failure branch. A cancelled run therefore
            // reads as Cancelled, with no error text.
            if (failure is OperationCanceledException)
            {
                execution.Status = AgentExecutionStatus.Cancelled;
            }
            else if (failure != null)
            {
                execution.Status = AgentExecutionStatus.Error;
                // Only the message is kept. The exception itself was already logged by the caller.
                execution.Error = failure.Message;
            }
            else if (ended?.Status is AgentChatStatus.WaitingForApproval or AgentChatStatus.WaitingForInput or AgentChatStatus.CostLimitReached)
            {
                // A run parked for approval, input or a cost limit is stored as
                // WaitingForApproval. It returns early, leaving CompletedAt unset because the run
                // is not over.
                execution.Status = AgentExecutionStatus.WaitingForApproval;
                return;
            }
            else if (ended?.Status == AgentChatStatus.Error)
            {
                execution.Status = AgentExecutionStatus.Error;
                // A run that returned normally but left the agent in Error is reported as failed.
                // It uses the agent's status message or a generic text.
                execution.Error = ended.StatusMessage ?? "Agent execution failed";
            }
            else
            {
                // This also covers a null agent with no failure, for example one deleted during
                // the run, which counts as Completed.
                execution.Status = AgentExecutionStatus.Completed;
            }

            // Reached by every outcome except the parked one.
            execution.CompletedAt = DateTime.UtcNow;
        }
    }
}
