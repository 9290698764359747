/*
 * Stops, closes, reopens and recovers agent runs, and reports on the in-memory executions held in
 * _runners, which is keyed by agent id. A stop first looks for a live runner: if one exists it
 * cancels the runner's token and marks the execution Cancelled. If none exists, or the execution
 * already ended and settled, it asks OrphanedRunStop to settle a run the database still records as
 * running. Closing reuses the stop path with CloseAfterCancellation set, then marks the agent
 * Closed and tidies subscriptions and notifications. Recovery runs once behind a semaphore and a
 * completion flag, hands each persisted Running or WaitingForInput agent to RecoverAgentAsync, and
 * records deferred agents in _deferredRecoveries, which a successful orphaned-run stop clears
 * again.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Triggers;
using Ixrovik.Users;
using static Ixrovik.Websockets;

namespace Ixrovik.Agents;

public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable {
    /// <summary>
    /// There are three outcomes: no runner, a runner already in a terminal status, or a live runner
    /// to cancel. Unsettled is true only when the database check itself failed (a null orphan
    /// result), which tells the caller to retry rather than treat the agent as stopped.
    /// </summary>
    public async Task<StopAgentResponse> StopAgentAsync(StopAgentRequest request) {
        // The source is worked out once here, so every diagnostic record and persistent log event
        // below carries the same value.
        string stopSource = NormalizeDiagnosticSource(request?.Source, nameof(AgentOrchestrator) + "." + nameof(StopAgentAsync));
        if (request != null) {
            // This runs before the runner lookup, so it happens on every branch, including when no
            // execution exists in memory.
            await AdvanceApprovalGenerationAsync(request.AgentId, "stop");
        }

        if (!_runners.TryGetValue(request.AgentId, out AgentRunner? runner)) {
            // No execution owns this agent here. Still settle a run a crashed or exited instance left recorded
            // as running, so the caller gets the runner stop's accurate result instead of "not running".
            OrphanedRunStopResult? orphanedResult = await TryStopOrphanedRunAsync(request, stopSource);
            // A diagnostic record is written whatever the orphan result is; its text ends with the
            // DescribeOrphanedRunStop phrase, for example "...; agent is assigned to another
            // instance".
            AgentRunDiagnosticsStore.RecordCancellationRequest(
                request.AgentId,
                stopSource,
                request?.Reason,
                request?.RequestedBy,
                $"Stop requested but no in-memory execution was found; {DescribeOrphanedRunStop(orphanedResult)}");

            // Only a Stopped result counts as success. NotRunning, AssignedElsewhere and LeaseHeld
            // all fall through to "not currently running".
            if (orphanedResult == OrphanedRunStopResult.Stopped) {
                return OrphanedRunStoppedResponse(request);
            }

            // When even the database could not be asked, the honest answer is "try again", not "already stopped".
            return new StopAgentResponse {
                AgentId = request.AgentId,
                Success = false,
                Message = orphanedResult == null ? OrphanCheckFailedMessage : "Agent is not currently running",
                Unsettled = orphanedResult == null
            };
        }

        var execution = runner.Execution;
        // These three statuses are terminal, so cancelling the token again would do nothing; these
        // cases are answered here instead.
        if (execution.Status == AgentExecutionStatus.Completed ||
            execution.Status == AgentExecutionStatus.Error ||
            execution.Status == AgentExecutionStatus.Cancelled) {
            // The database is consulted only once the execution is no longer active. Example:
            // status Cancelled but still active gives finished = false, no database call,
            // Unsettled = false and the message "Agent is already cancelled". Status Error,
            // settled, with a database call that throws gives OrphanCheckFailedMessage and
            // Unsettled = true.
            bool finished = !IsExecutionStillActive(execution);
            // An execution whose resources settled may still leave a persisted running state: ask the database too.
            OrphanedRunStopResult? orphanedResult = finished
                ? await TryStopOrphanedRunAsync(request, stopSource)
                : null;
            AgentRunDiagnosticsStore.RecordCancellationRequest(
                request.AgentId,
                stopSource,
                request?.Reason,
                request?.RequestedBy,
                $"Stop requested but execution was already {execution.Status}{(finished ? "; " + DescribeOrphanedRunStop(orphanedResult) : "")}");

            if (orphanedResult == OrphanedRunStopResult.Stopped) {
                return OrphanedRunStoppedResponse(request);
            }

            return new StopAgentResponse {
                AgentId = request.AgentId,
                Success = false,
                Message = finished && orphanedResult == null
                    ? OrphanCheckFailedMessage
                    : "Agent is already " + execution.Status.ToString().ToLower(),
                Unsettled = finished && orphanedResult == null
            };
        }

        try {
            // A blank reason becomes "user", the same default the orphan-path wrapper applies, so
            // both paths record the same reason.
            execution.CancelReason = string.IsNullOrWhiteSpace(request.Reason) ? "user" : request.Reason;
            // The flag is kept on the execution so the code that finishes the cancellation can
            // read it; CloseAgentAsync is the caller here that sets it true.
            execution.CloseAfterCancellation = request.CloseAfterCancellation;
            AgentRunDiagnosticsStore.RecordCancellationRequest(
                request.AgentId,
                stopSource,
                execution.CancelReason,
                request.RequestedBy,
                "Cancellation token requested");

            // Cancel the execution's CancellationTokenSource.
            execution.CancellationTokenSource.Cancel();

            // The status is set straight after the token is signalled, without waiting for the run
            // to unwind. A second stop request therefore takes the terminal-status branch above.
            execution.Status = AgentExecutionStatus.Cancelled;
            execution.CompletedAt = DateTime.UtcNow;
            // Record the stop request in the persistent log
            await LogPersistentEventAsync(new AgentPersistentLogEvent {
                AgentId = request.AgentId,
                RunId = execution.RunId,
                SessionId = execution.Context?.SessionId,
                UserId = execution.Context?.UserId,
                EventType = "run",
                Stage = "cancellation-requested",
                Status = AgentExecutionStatus.Cancelled.ToString(),
                Source = stopSource,
                Summary = "Stop requested for agent execution",
                Success = false,
                Error = execution.CancelReason,
                Metadata = new AgentStopRequestMetadata { RequestedBy = request.RequestedBy }
            });

            // Message shows the raw request reason, while Reason carries the defaulted
            // CancelReason. Example: a null reason gives the message "Agent execution stopped: No
            // reason provided" with Reason "user".
            await BroadcastMessageToAllClients(execution, new AgentStreamMessage {
                Type = AgentStreamMessageType.StatusUpdate,
                Data = new AgentStatusUpdate {
                    Status = AgentExecutionStatus.Cancelled,
                    Message = "Agent execution stopped: " + (request.Reason ?? "No reason provided"),
                    Reason = execution.CancelReason,
                    Timestamp = DateTime.UtcNow
                }
            }, null);

            _traceLog.Info<AgentOrchestrator>($"Stopped agent execution {request.AgentId}. Reason: {request.Reason}");

            return new StopAgentResponse {
                AgentId = request.AgentId,
                Success = true,
                Message = "Agent stopped successfully" + (string.IsNullOrWhiteSpace(request.Reason) ? "" : ": " + request.Reason)
            };
        } catch (Exception ex) {
            // The token is cancelled before the logging and broadcast, so a failure reported here
            // can follow a cancellation that already took effect.
            _traceLog.Error<AgentOrchestrator>($"Error stopping agent {request.AgentId}: {ex.Message}", ex);
            return new StopAgentResponse {
                AgentId = request.AgentId,
                Success = false,
                Message = "Failed to stop agent: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Applies the same "user" default for a blank reason as the live-runner path, then forwards
    /// the request's close flag and requester.
    /// </summary>
    private Task<OrphanedRunStopResult?> TryStopOrphanedRunAsync(StopAgentRequest request, string stopSource) {
        return TryStopOrphanedRunAsync(
            request.AgentId,
            string.IsNullOrWhiteSpace(request.Reason) ? "user" : request.Reason,
            request.CloseAfterCancellation,
            stopSource,
            request.RequestedBy);
    }

    /// <summary>
    /// Settles a persisted running state that no execution owns.
    /// </summary>
    private async Task<OrphanedRunStopResult?> TryStopOrphanedRunAsync(
        Guid agentId,
        string cancelReason,
        bool close,
        string source,
        string? requestedBy) {
        try {
            // Passes this instance's cluster id and a host object that carries this orchestrator
            // plus the reason, source and requester. DescribeOrphanedRunStop lists the results
            // this code handles.
            var result = await OrphanedRunStop.TryStopAsync(
                agentId,
                GetCurrentClusterInstanceId(),
                cancelReason,
                close,
                new OrphanedRunStopHost(this, cancelReason, source, requestedBy));

            if (result == OrphanedRunStopResult.Stopped) {
                // Once the persisted run is stopped, the agent is dropped from the deferred set so
                // recovery no longer revisits it.
                _deferredRecoveries.Remove(agentId);
                _traceLog.Info<AgentOrchestrator>($"Stopped orphaned run of agent {agentId}: no execution owned its lease. Reason: {cancelReason}");
            }

            return result;
        } catch (Exception ex) {
            _traceLog.Error<AgentOrchestrator>($"Error stopping orphaned run of agent {agentId}: {ex.Message}", ex);
            // Null means the check itself failed. Callers turn it into OrphanCheckFailedMessage
            // with Unsettled = true, never into "not running".
            return null;
        }
    }

    private static string DescribeOrphanedRunStop(OrphanedRunStopResult? result) {
        // Null, and any value not listed, falls to the last arm, so the diagnostic text still says
        // the check failed.
        return result switch {
            OrphanedRunStopResult.NotRunning => "persisted status is not running",
            OrphanedRunStopResult.AssignedElsewhere => "agent is assigned to another instance",
            OrphanedRunStopResult.LeaseHeld => "a live execution elsewhere owns the lease",
            OrphanedRunStopResult.Stopped => "no execution owned the lease, persisted run stopped",
            _ => "orphaned-run check failed"
        };
    }

    private static StopAgentResponse OrphanedRunStoppedResponse(StopAgentRequest request) {
        // Example: a reason of "timeout" gives "Agent stopped; its run was no longer executing:
        // timeout"; a blank reason adds no suffix.
        return new StopAgentResponse {
            AgentId = request.AgentId,
            Success = true,
            Message = "Agent stopped; its run was no longer executing" +
                      (string.IsNullOrWhiteSpace(request.Reason) ? "" : ": " + request.Reason)
        };
    }

    /// <summary>
    /// Unlike CloseAgentAsync, this does not call StopAgentAsync; it changes only the persisted
    /// status and runs the cleanup steps. The result is the repository's update result, and any
    /// exception turns into false.
    /// </summary>
    public async Task<bool> SoftCloseAgentAsync(Guid agentId, string? reason = null, string? userId = null) {
        try {
            // Update the agent status in the database to Closed
            var updated = await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed, null);
            // The subscription step catches and logs its own failures, so a failure there does not
            // stop the steps after it.
            await TryDeactivateAgentSubscriptionsAsync(agentId);
            await TryUnsubscribeAgentRunAsync(agentId, userId);
            await TrySendAgentClosedNotificationAsync(agentId, userId);

            LogAgentClosure("Soft-closed", agentId, reason);
            return updated;
        } catch (Exception ex) {
            _traceLog.Error<AgentOrchestrator>($"Error soft-closing agent {agentId}: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// The StopAgentResponse is not checked, so closing goes ahead even when nothing was running or
    /// the stop failed.
    /// </summary>
    public async Task<bool> CloseAgentAsync(Guid agentId, string? reason = null, string? userId = null) {
        try {
            // First, stop any running execution and close sandbox after cancellation
            await StopAgentAsync(new StopAgentRequest {
                AgentId = agentId,
                Reason = reason ?? "Agent closed",
                Source = nameof(AgentOrchestrator) + "." + nameof(CloseAgentAsync),
                RequestedBy = userId,
                CloseAfterCancellation = true // Close sandbox after cancellation completes
            });

            // Update the agent status in the database to Closed (execution already stopped above)
            var updated = await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Closed, null);
            await TryDeactivateAgentSubscriptionsAsync(agentId);
            await TryUnsubscribeAgentRunAsync(agentId, userId);
            await TrySendAgentClosedNotificationAsync(agentId, userId);

            LogAgentClosure("Closed", agentId, reason);
            return updated;
        } catch (Exception ex) {
            _traceLog.Error<AgentOrchestrator>($"Error closing agent {agentId}: {ex.Message}", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns early when _agentTriggerService is null, even though the call itself goes through
    /// _agentRepository. Failures are only logged as warnings so that closing can finish.
    /// </summary>
    private async Task TryDeactivateAgentSubscriptionsAsync(Guid agentId) {
        if (_agentTriggerService == null) {
            return;
        }

        try {
            await _agentRepository.DeactivateSubscriptionsForAgentAsync(agentId);
        } catch (Exception ex) {
            _traceLog.Warn<AgentOrchestrator>($"Failed to deactivate trigger subscriptions for closed agent {agentId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; without a user id no "agent:run:closed"
    /// message is sent.
    /// </summary>
    private static Task TrySendAgentClosedNotificationAsync(Guid agentId, string? userId) {
        if (string.IsNullOrWhiteSpace(userId)) {
            return Task.CompletedTask;
        }

        SendMessageToUser("agent:run:closed", new AgentRunClosedPayload { AgentId = agentId.ToString() }, userId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the persisted status back to Running and resubscribes the user; no runner is created in
    /// this method. An exception returns false.
    /// </summary>
    public async Task<bool> ReopenClosedAgentAsync(Guid agentId, string? userId) {
        try {
            var updated = await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Running, null);
            await TryAutoSubscribeAgentRunAsync(agentId, userId);

            _traceLog.Info<AgentOrchestrator>($"[REOPEN] Reopened closed agent {agentId} for user {userId}");
            return updated;
        } catch (Exception ex) {
            _traceLog.Error<AgentOrchestrator>($"Error reopening closed agent {agentId}: {ex.Message}", ex);
            return false;
        }
    }

    public AgentExecution? GetAgentExecution(Guid agentId) {
        // Returns null when no runner is registered for the agent.
        _runners.TryGetValue(agentId, out var runner);
        return runner?.Execution;
    }

    /// <summary>
    /// Updates the cost limit for a running execution.
    /// </summary>
    public void UpdateExecutionCostLimit(Guid agentId, decimal? costLimit) {
        // Only a live in-memory execution is changed, and nothing is persisted here. A null limit
        // is stored as is.
        if (_runners.TryGetValue(agentId, out var runner) && runner.Execution != null) {
            runner.Execution.CostLimit = costLimit;
        }
    }

    /// <summary>
    /// Whether the execution uses machine capacity is decided by the shared capacity policy applied
    /// to a one-element list, so a count above zero means this execution counts. An empty RunId or
    /// SessionId is reported as null.
    /// </summary>
    private static MachineCapacityOccupantSnapshot? BuildMachineCapacityOccupantSnapshot(AgentRunner? runner) {
        var execution = runner?.Execution;
        if (execution == null) {
            return null;
        }

        var executionTask = execution.ExecutionTask;
        bool hasActiveExecutionTask = executionTask != null && !executionTask.IsCompleted;
        bool isInExecutionLoop = execution.IsInExecutionLoop;
        bool consumesMachineCapacity = AgentExecutionCapacityPolicy.CountActivelyRunningExecutions(
            new[] {
                new AgentExecutionCapacityPolicy.ExecutionSlotSnapshot(
                    execution.Status.ToString(),
                    hasActiveExecutionTask,
                    isInExecutionLoop)
            }) > 0;

        return new MachineCapacityOccupantSnapshot {
            AgentId = execution.AgentId,
            RunId = execution.RunId == Guid.Empty ? null : execution.RunId,
            Status = execution.Status.ToString(),
            StartedAt = execution.StartedAt,
            CompletedAt = execution.CompletedAt,
            UserId = execution.Context?.UserId,
            SessionId = execution.Context?.SessionId == Guid.Empty ? null : execution.Context?.SessionId,
            Mode = AgentModes.Normalize(execution.Context?.Mode),
            HasActiveExecutionTask = hasActiveExecutionTask,
            IsInExecutionLoop = isInExecutionLoop,
            ExecutionTaskStatus = executionTask?.Status.ToString(),
            ConsumesMachineCapacity = consumesMachineCapacity
        };
    }

    public MachineCapacitySnapshot GetMachineCapacitySnapshot() {
        // Runners that yield no snapshot or do not use capacity are dropped. Executions with no
        // StartedAt sort last because they take DateTime.MaxValue.
        var occupants = _runners.Values
            .Select(BuildMachineCapacityOccupantSnapshot)
            .Where(x => x is { ConsumesMachineCapacity: true })
            .OrderBy(x => x!.StartedAt ?? DateTime.MaxValue)
            .ToList();

        return new MachineCapacitySnapshot {
            MaxRunningAgents = GetMaxRunningAgents(),
            RunningExecutions = occupants.Count,
            Occupants = occupants
        };
    }

    public LiveExecutionSettingsUpdateResult UpdateLiveExecutionSettings(
        Guid agentId,
        string? mode = null,
        string? modelId = null,
        string? reasoningEffort = null) {
        // Everything starts false or null, so an agent without a runner or context comes back with
        // HasInMemoryExecution = false and nothing changed.
        var result = new LiveExecutionSettingsUpdateResult {
            HasInMemoryExecution = false,
            ExecutionStatus = null,
            PreviousMode = null,
            CurrentMode = null,
            PreviousModelId = null,
            CurrentModelId = null,
            ModeUpdated = false,
            ModelUpdated = false
        };

        if (!_runners.TryGetValue(agentId, out var runner)) {
            return result;
        }

        var execution = runner?.Execution;
        var context = execution?.Context;
        if (execution == null || context == null) {
            return result;
        }

        result.HasInMemoryExecution = true;
        result.ExecutionStatus = execution.Status.ToString();
        result.PreviousMode = AgentModes.Normalize(context.Mode);
        result.PreviousModelId = context.ModelId;

        if (!string.IsNullOrWhiteSpace(mode)) {
            var normalizedMode = AgentModes.Normalize(mode);
            // Both sides are normalized and compared case-insensitively, so a request that differs
            // only in letter case leaves the mode and ModeUpdated untouched.
            if (!string.Equals(result.PreviousMode, normalizedMode, StringComparison.InvariantCultureIgnoreCase)) {
                context.Mode = normalizedMode;
                result.ModeUpdated = true;
            }
        }

        // The model id is not normalized. A blank value is ignored, and a value matching the
        // current one case-insensitively is not written.
        if (!string.IsNullOrWhiteSpace(modelId) &&
            !string.Equals(result.PreviousModelId, modelId, StringComparison.InvariantCultureIgnoreCase)) {
            context.ModelId = modelId;
            result.ModelUpdated = true;
        }

        // Null leaves the effort alone, but any other value, even an empty string, goes through
        // Normalize and is always assigned. ReasoningEffortUpdated is set only inside this branch.
        if (reasoningEffort != null) {
            var normalizedReasoningEffort = ReasoningEffortLevels.Normalize(reasoningEffort);
            result.ReasoningEffortUpdated = context.ReasoningEffort != normalizedReasoningEffort;
            context.ReasoningEffort = normalizedReasoningEffort;
        }

        // The current values are read back from the context after the changes, so they show what
        // the execution will actually use.
        result.CurrentReasoningEffort = context.ReasoningEffort;
        result.CurrentMode = AgentModes.Normalize(context.Mode);
        result.CurrentModelId = context.ModelId;

        return result;
    }

    public IReadOnlyCollection<AgentExecution> GetRunningAgents() {
        // Queued and WaitingForApproval executions count as running here, alongside Running.
        return _runners.Values
            .Select(r => r.Execution)
            .Where(e => e.Status == AgentExecutionStatus.Running ||
                        e.Status == AgentExecutionStatus.WaitingForApproval ||
                        e.Status == AgentExecutionStatus.Queued)
            .ToList();
    }

    private static AgentExecutionStatus MapAgentChatStatusToExecutionStatus(AgentChatStatus? status) {
        // Any status not listed, including null, maps to Completed.
        return status switch {
            AgentChatStatus.WaitingForApproval => AgentExecutionStatus.WaitingForApproval,
            AgentChatStatus.CostLimitReached => AgentExecutionStatus.WaitingForApproval,
            AgentChatStatus.WaitingForInput => AgentExecutionStatus.WaitingForApproval, // Map to WaitingForApproval so approve/deny commands work
            AgentChatStatus.Error => AgentExecutionStatus.Error,
            AgentChatStatus.Running => AgentExecutionStatus.Running,
            AgentChatStatus.New => AgentExecutionStatus.Running, // "New" means agent is starting/created, treat as running
            _ => AgentExecutionStatus.Completed
        };
    }

    /// <summary>
    /// Restarts a pending agent from its persisted state in the database.
    /// Used when a pending agent needs to be executed but the execution context was lost (e.g., after server restart).
    /// </summary>
    public async Task<RunAgentResponse> RestartAgentAsync(Guid agentId) {
        // Failures are logged and rethrown, while a refused account gets an Error response instead
        // of an exception.
        try {
            _traceLog.Info<AgentOrchestrator>($"RestartAgentAsync: Restarting agent {agentId} from persisted state");

            // Retrieve agent from database
            var agent = await _agentRepository.GetAgentAsync(agentId, false, true);
            if (agent == null) {
                throw new InvalidOperationException($"Agent {agentId} not found in database");
            }

            // Verify we have the necessary information
            if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty) {
                throw new InvalidOperationException($"Agent {agentId} does not have a valid ProfileId. Cannot restart without profile information.");
            }

            // Refuse the restart when the originating account may not run agents.
            var (runUser, runAccountRefusal) = await InterruptedRunAccountAsync(agentId);
            if (runAccountRefusal != null) {
                await RefuseInterruptedRunAsync(agentId, AdmissionKind.Restart, nameof(AgentOrchestrator) + "." + nameof(RestartAgentAsync), runAccountRefusal);
                return new RunAgentResponse {
                    AgentId = agentId,
                    Status = AgentExecutionStatus.Error,
                    Message = runAccountRefusal
                };
            }
            // Keep agent ownership tied to the original account username.
            var runUserId = runUser?.UserName ?? agent.UserId;

            // Try to find the session that was used to create this agent
            // First, try to find the exact session
            var originalSession = _sessions.GetSessionIfExists(agent.SessionId);
            var sessionIdToUse = agent.SessionId;

            if (originalSession == null) {
                // Session not found on this server - this happens after server restart
                // Try to find any active session for the same user
                var connectedSessions = _sessions.GetConnectedSessions();
                // The first connected session whose user name matches, ignoring case, is used;
                // when none matches, the restart throws.
                var fallbackSession = connectedSessions?.FirstOrDefault(s =>
                    string.Equals(s.User?.Name, runUserId, StringComparison.OrdinalIgnoreCase));

                if (fallbackSession != null) {
                    sessionIdToUse = fallbackSession.SessionId;
                    _traceLog.Info<AgentOrchestrator>($"Using fallback session {sessionIdToUse} for agent {agentId} restart (original session {agent.SessionId} not found)");
                } else {
                    _traceLog.Warn<AgentOrchestrator>($"No active session found for user {runUserId}. Agent restart requires an active session.");
                    throw new InvalidOperationException($"No active session found for user {runUserId}. Please refresh the page to create a new session.");
                }
            }

            // Restart with the original agent context from persisted state
            var context = agent.Context;
            var request = new RunAgentRequest {
                AgentId = agentId,
                Message = "", // Empty message signals resume from agent context
                SessionId = sessionIdToUse,
                ProfileId = agent.ProfileId.Value, // We verified this has a value above
                Mode = AgentModes.Normalize(agent.Mode),
                ReasoningEffort = agent.ReasoningEffort,
                ModelId = null, // Use profile/context model
                UserId = runUserId,
                UserDisplayName = runUser != null ? runUser.DisplayName : agent.UserDisplayName,
                Name = agent.Name,
                TriggerSource = nameof(AgentOrchestrator) + "." + nameof(RestartAgentAsync),
                Context = context
            };

            // Passes CancellationToken.None, so the restarted run is not tied to any caller's
            // cancellation.
            var response = await RunAgentAsync(request, CancellationToken.None);
            _traceLog.Info<AgentOrchestrator>($"RestartAgentAsync: Successfully restarted agent {agentId}");
            return response;
        } catch (Exception ex) {
            _traceLog.Error<AgentOrchestrator>($"RestartAgentAsync: Failed to restart agent {agentId}: {ex.Message}", ex);
            throw;
        }
    }

    /// <summary>
    /// This uses double-checked locking: the flag is tested before and after taking the semaphore,
    /// so concurrent callers run recovery at most once. The gate is checked again after recovery;
    /// if it closed meanwhile, the flag stays false and a later call retries.
    /// </summary>
    private async Task EnsureRecoveryAsync() {
        if (_recoveryCompleted) {
            return;
        }

        if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(AgentRecoveryWorkerName, AgentTables)) {
            return;
        }

        await _recoverySemaphore.WaitAsync();
        try {
            if (_recoveryCompleted) {
                return;
            }

            if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(AgentRecoveryWorkerName, AgentTables)) {
                return;
            }

            await RecoverRunningAgentsAsync();
            if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(AgentRecoveryWorkerName, AgentTables)) {
                return;
            }

            _recoveryCompleted = true;
        } finally {
            _recoverySemaphore.Release();
        }
    }

    /// <summary>
    /// Scans for agents in 'Running' or 'WaitingForInput' status from this cluster instance and attempts to restart them.
    /// This recovers agents that were interrupted by app restart or cluster failover.
    /// </summary>
    public async Task<int> RecoverRunningAgentsAsync() {
        try {
            // The gate is checked here as well, so a direct call from outside EnsureRecoveryAsync
            // also respects it.
            if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(AgentRecoveryWorkerName, AgentTables)) {
                return 0;
            }

            _traceLog.Info<AgentOrchestrator>("Starting automatic recovery of running agents...");

            // Get agents from this cluster instance that were in "Running" status
            // These indicate the app was restarted while execution was in-progress
            var instanceId = GetCurrentClusterInstanceId();
            // Only agents recorded against this cluster instance are fetched, at most 1000 per
            // status.
            var runningAgents = await _agentRepository.GetAgentsWithStatusAsync(AgentChatStatus.Running, limit: 1000, includeMessages: false, instanceId: instanceId);

            // Also recover agents in "WaitingForInput" status - these were interrupted mid-execution
            // and need to be restarted from their persisted ProviderChatLog
            var waitingForInputAgents = await _agentRepository.GetAgentsWithStatusAsync(AgentChatStatus.WaitingForInput, limit: 1000, includeMessages: false, instanceId: instanceId);
            // An agent returned for both statuses is kept once; its Running entry wins because
            // that list comes first.
            var agentsToRecover = runningAgents
                .Concat(waitingForInputAgents)
                .GroupBy(agent => agent.Id)
                .Select(group => group.First())
                .ToList();

            if (!agentsToRecover.Any()) {
                _traceLog.Info<AgentOrchestrator>("No agents in Running or WaitingForInput status found. Recovery complete.");
                return 0;
            }

            // These counts are taken before de-duplication, so together they can exceed the Total
            // logged at the end.
            _traceLog.Info<AgentOrchestrator>($"Found {runningAgents.Count} agents in Running status and {waitingForInputAgents.Count} in WaitingForInput status. Attempting recovery...");

            int recoveredCount = 0;
            int deferredCount = 0;
            int notNeededCount = 0;
            int failedCount = 0;

            // Agents are recovered one at a time, each awaited before the next starts.
            foreach (var agent in agentsToRecover) {
                var outcome = await RecoverAgentAsync(agent, nameof(AgentOrchestrator) + "." + nameof(RecoverRunningAgentsAsync));
                switch (outcome) {
                    case AgentRecoveryOutcome.Recovered:
                        recoveredCount++;
                        break;
                    case AgentRecoveryOutcome.Deferred:
                        // Still running under a live owner, so revisit once its lease ages out.
                        deferredCount++;
                        // The deferral time is the time of this scan.
                        _deferredRecoveries.Defer(agent.Id, DateTime.UtcNow);
                        break;
                    case AgentRecoveryOutcome.NotNeeded:
                        notNeededCount++;
                        break;
                    default:
                        failedCount++;
                        break;
                }
            }

            _traceLog.Info<AgentOrchestrator>(
                $"Recovery complete. Restarted: {recoveredCount}, Deferred (lease still held): {deferredCount}, "
                + $"No longer needed: {notNeededCount}, Failed: {failedCount}, Total: {agentsToRecover.Count}");

            // Only restarts are counted in the return value; deferred, not-needed and failed
            // agents appear only in the log.
            return recoveredCount;
        } catch (Exception ex) {
            // Every exception ends with 0. When a gate exists it first gets the chance to treat
            // the exception as a setup problem; otherwise the gate logs it as unexpected.
            if (_backgroundWorkGate != null) {
                if (_backgroundWorkGate.TryHandleSetupException(AgentRecoveryWorkerName, ex, AgentTables)) {
                    return 0;
                }

                _backgroundWorkGate.LogUnexpectedException(AgentRecoveryWorkerName, ex);
                return 0;
            }

            _traceLog.Error<AgentOrchestrator>("Error during agent recovery", ex);
            return 0;
        }
    }
}
