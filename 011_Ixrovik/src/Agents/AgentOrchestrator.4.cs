using System.Collections.Concurrent;
using System.Text.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Collections;
using Ixrovik.Ai.Mcp;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Agents;

public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
{
    /// <summary>
    /// Resumes an agent from its saved conversation state.
    /// Continues execution from where it was interrupted.
    /// Emits SSE events to notify clients of resume.
    /// </summary>
    public async Task<bool> ResumeAgentAsync(Guid agentId)
    {
        IDisposable? executionLease = null;
        bool ownsResume = false;
        bool dispatched = false;
        try
        {
            // _activeResumes admits one resume per agent at a time. A second caller sets the
            // _pendingResumes marker instead, so concurrent requests collapse into a single
            // follow-up pass.
            if (!_activeResumes.TryAdd(agentId, 0))
            {
                _pendingResumes[agentId] = 0;
                _traceLog.Info($"[RESUME] Resume already in progress for agent {agentId} - queued one follow-up pass");
                // A follow-up pass is recorded only when the owning call is still active. If the
                // owner has already finished and the marker can be removed here, this call runs
                // the resume itself. Otherwise it reports success, because the owner will see the
                // marker and run the pass.
                return _activeResumes.ContainsKey(agentId) || !_pendingResumes.TryRemove(agentId, out _)
                    || await ResumeAgentAsync(agentId);
            }
            // From here on this call owns the guard. The finally block releases it unless a
            // detached task has taken it over.
            ownsResume = true;

            var priorExecutionTask = GetAgentExecution(agentId)?.ExecutionTask;
            if (priorExecutionTask is { IsCompleted: false })
            {
                // A previous attempt is still running. Resume after that
                // operation has actually stopped; starting a second assistant call would race it.
                dispatched = true;
                _ = Task.Run(async () =>
                {
                    try { await priorExecutionTask; }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        _traceLog.Warn($"[RESUME] Previous execution for agent {agentId} ended with an error: {ex.Message}");
                    }

                    // This nested call runs while the guard is still held, so its TryAdd fails and
                    // it only sets the pending marker. The resume that actually runs comes later,
                    // from whoever picks that marker up.
                    try { await ResumeAgentAsync(agentId); }
                    catch (Exception ex)
                    {
                        _traceLog.Error($"[RESUME] Deferred resume for agent {agentId} failed: {ex.Message}", ex);
                    }
                    finally { _activeResumes.TryRemove(agentId, out _); }
                });
                return true;
            }

            const string resumeSource = "AgentOrchestrator.ResumeAgentAsync";
            // The lease limits execution of this agent to one holder. A null lease means another
            // holder is running it, so the method returns false without touching any state.
            executionLease = await _agentRepository.TryAcquireAgentExecutionLeaseAsync(agentId);
            if (executionLease == null)
            {
                return false;
            }

            // Without an in-memory runner the run account recorded for the interrupted run
            // is admitted here before execution.
            UserDirectoryEntry? recordedRunAccount = null;
            // A surviving runner already carries the admitted user. Only a run with no runner
            // falls back to the account recorded for the interrupted run.
            var admittedUserId = _runners.TryGetValue(agentId, out var staleRunner)
                ? staleRunner.Execution?.Context?.UserId : null;
            if (staleRunner == null)
            {
                var (recordedOwner, refusal) = await InterruptedRunAccountAsync(agentId);
                if (refusal != null)
                {
                    await RefuseAdmissionAsync(agentId, AdmissionKind.Resume, resumeSource, refusal);
                    // The refusal is recorded before the throw. The outer catch then releases the
                    // guard and the lease, and it runs a queued follow-up pass if one exists.
                    throw new InvalidOperationException(refusal);
                }
                recordedRunAccount = recordedOwner;
                admittedUserId = recordedOwner?.UserName;
            }
            await AdmitExecutionAsync(agentId, admittedUserId, AdmissionKind.Resume);
            _traceLog.Info($"[RESUME] ResumeAgent called for agent {agentId}");
            
            var agent = await _agentRepository.GetAgentAsync(agentId, false, true);
            if (agent == null)
            {
                _traceLog.Error($"[RESUME] Agent {agentId} not found in database");
                return false;
            }

            if (!agent.ProfileId.HasValue)
            {
                _traceLog.Error($"[RESUME] Agent {agentId} has no profile");
                return false;
            }

            var profile = AiHelper.GetAgentProfile(agent.ProfileId.Value);
            if (profile == null)
            {
                _traceLog.Error($"[RESUME] Profile not found for agent {agentId}");
                return false;
            }

            // Try to get existing execution context first (most recent state)
            // If not found in memory, load from database
            AgentExecutionContext context;
            AgentRunner runner;
            bool reconstructed = false;
            
            if (_runners.TryGetValue(agentId, out runner))
            {
                context = runner.Execution.Context;
                _traceLog.Info($"[RESUME] Using existing execution context for agent {agentId}");
            }
            else
            {
                // Reconstruct context from persisted agent state instead of failing.
                _traceLog.Info($"[RESUME] Agent execution not found in memory for {agentId} - reconstructing context");

                // Reuse the retained request boundary when there is one.
                var agentContext = agent.Context;
                var retainedRequest = await _agentRepository.GetRequestUsageAsync(agentId);
                // Passing the retained request id keeps usage accounting on the same request
                // boundary. A new boundary is created only when nothing was retained.
                var requestId = await _agentRepository.EnsureRequestAsync(
                    agentId,
                    retainedRequest?.RequestId,
                    "legacy-resume",
                    null);

                context = new AgentExecutionContext
                {
                    RequestId = requestId,
                    RunId = Guid.NewGuid(),
                    SessionId = agent.SessionId,
                    Mode = AgentModes.Normalize(agent.Mode),
                    ReasoningEffort = agent.ReasoningEffort,
                    ModelId = null,
                    UserId = recordedRunAccount?.UserName ?? agent.UserId,
                    UserDisplayName = recordedRunAccount != null ? recordedRunAccount.DisplayName : agent.UserDisplayName,
                    Deterministic = false,
                    Seed = null,
                    Context = agentContext ?? new AgentContextData()
                };

                runner = new AgentRunner(_agentRepository, _quotaService, _userBrowseHistoryStore, _userFavoritesService, _documentRepository, _traceLog, _agentFunctionsFactory, this, _collectionStore);
                runner.InitializeExecution(agentId, context, new CancellationTokenSource());

                // Register the new runner immediately so RunAgentInternalAsync can continue
                // using the existing persisted execution state instead of creating a replacement context/execution.
                reconstructed = _runners.TryAdd(agentId, runner);
            }

            // Resume admission is deliberately re-read at this boundary; the account may have
            // lost resume permission since the pending resume was recorded.
            try
            {
                // A refusal here must not leave a reconstructed runner registered. Otherwise it
                // would look like a live execution to the queue and trigger paths.
                await ConfirmAdmissionAsync(agentId, context.UserId, AdmissionKind.Resume);
            }
            catch (Exception)
            {
                if (reconstructed)
                {
                    _runners.TryRemove(agentId, out _);
                }
                throw;
            }

            var execution = runner.Execution;

            // Capacity is read before the status is reset. The queued status message is broadcast
            // only when no machine slot is free.
            var awaitingStopDeliveredOnRestart = IsMachineCapacityReached();
            execution.Status = AgentExecutionStatus.Queued;
            execution.CompletedAt = null;
            execution.Error = null;
            // The cost limit is recomputed from the agent on each resume, so a limit changed while
            // the agent was stopped applies to this attempt.
            execution.CostLimit = McpExecutionPolicy.EffectiveCostLimit(agent);

            // Send status update
            if (awaitingStopDeliveredOnRestart)
            {
                await BroadcastMessageToAllClients(execution, new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.StatusUpdate,
                    Data = new AgentStatusUpdate
                    {
                        Status = AgentExecutionStatus.Queued,
                        Message = "Agent queued until a machine slot is available",
                        Reason = "machineCapacity",
                        Timestamp = DateTime.UtcNow
                    },
                    Timestamp = DateTime.UtcNow
                });
            }

            // Use the context's stored ModelId if available, otherwise use default (first) model
            var aiModel = InSystemContentScope(() =>
            {
                Guid? modelId = null;
                if (!string.IsNullOrWhiteSpace(context.ModelId) && Guid.TryParse(context.ModelId, out var parsedModelId))
                {
                    modelId = parsedModelId;
                }
                return profile.GetModel(modelId); // Gets specified model or first model
            });

            if (aiModel == null)
            {
                _traceLog.Error($"[RESUME] Model not found for agent {agentId}");
                return false;
            }

            // Ownership of the execution lease passes to the detached runner now.
            var retainedLease = executionLease;
            executionLease = null;
            // From this point the guard stays held after return, and the ExecutionTask shows the
            // run as active to the queue and trigger paths.
            dispatched = true;
            execution.ExecutionTask = Task.Run(async () =>
            {
                bool resumeEntered = false;
                try
                {
                    await _agentHistoryService.SyncAgentSummariesAsync(Guid.Parse(execution.AgentId), execution.Context.SessionId);
                    var unreadMailMark = _agentSubscriptionService != null
                        ? await _agentRepository.GetAgentUnreadMailMarkAsync(Guid.Parse(execution.AgentId))
                        : null;
                    runner.SeedAwayMailDeliveryMarks(unreadMailMark);

                    // resumeEntered separates failures during setup (summary sync, mail marks)
                    // from failures of the run itself. Only the latter mark the attempt ended and
                    // report to the parent.
                    resumeEntered = true;
                    var resumeResponse = await runner.RunAgentInternalAsync(aiModel, runResult =>
                    {
                        execution.LastActivityAt = DateTime.UtcNow;
                        execution.LastActivityType = runResult.Type;
                        execution.LastActivityMessage = runResult.Message;
                        return Task.CompletedTask;
                    }, retainedLease);
                    await NoteTopicRunOutcomeAsync(Guid.Parse(execution.AgentId),
                        resumeResponse.Status, execution.Error, default);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is intentional. A budget stop needs its reason
                    // stamped and must still be reported.
                    var reportBaseline = execution.ChildReportBaseline;
                    var agentId = Guid.Parse(execution.AgentId);
                    string? outcomeDescription = null;
                    // A non-null description means this cancellation was a cost-limit stop. Any
                    // other cancellation leaves the stored status alone and resumes no
                    // descendants.
                    try { outcomeDescription = (await GetCostLimitStopAsync(agent))?.ToString(); }
                    catch (Exception ex) { _traceLog.Warn($"[RESUME] Could not stamp the budget stop of agent {agentId}: {ex.Message}"); }
                    if (outcomeDescription != null)
                    {
                        try
                        {
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.CostLimitReached, outcomeDescription);
                        }
                        catch (Exception ex) { _traceLog.Warn($"[RESUME] Could not stamp the budget stop of agent {agentId}: {ex.Message}"); }
                    }
                    // The in-memory status changes to Stopped only after the budget stamp has been
                    // attempted. Each persistence step is wrapped on its own so one failure does
                    // not skip the rest.
                    execution.Status = AgentExecutionStatus.Stopped;
                    _traceLog.Info($"[RESUME] Execution cancelled for agent {execution.AgentId}");
                    if (outcomeDescription != null)
                    {
                        try { await PersistOutcomeAsync(agentId, execution.Context.RequestId, AgentChatStatus.CostLimitReached, outcomeDescription); }
                        catch (Exception ex) { _traceLog.Warn($"[RESUME] Could not persist the budget stop of agent {agentId}: {ex.Message}"); }
                    }
                    if (resumeEntered)
                    {
                        // Mark the end of this attempt, not the end of the run.
                        RemoveIndexedPendingInstruction(agentId, IndexedMessageType.Stop);
                        await _agentRepository.MarkAttemptEndedAsync(agentId);
                        await _agentHistoryService.SyncAgentSummariesAsync(agentId);
                        await ReportRunEndToParentAsync(agentId, reportBaseline, outcomeDescription);
                    }
                    // Only a budget stop brings stopped sub-agents back.
                    if (outcomeDescription != null)
                    {
                        await ResumeDescendantsStoppedByBudgetAsync(agentId);
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error($"[RESUME] Error in resume execution: {ex.Message}", ex);
                    var reportBaseline = execution.ChildReportBaseline;
                    var agentId = Guid.Parse(execution.AgentId);
                    // The error status is persisted even when the run never started. The parent is
                    // notified only when resumeEntered is true.
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, ex.Message);
                    if (resumeEntered)
                    {
                        RemoveIndexedPendingInstruction(agentId, IndexedMessageType.Stop);
                        await _agentRepository.MarkAttemptEndedAsync(Guid.Parse(execution.AgentId));
                        await _agentHistoryService.SyncAgentSummariesAsync(agentId);
                        await ReportRunEndToParentAsync(agentId, reportBaseline, ex.Message);
                    }
                }
            }, execution.CancellationTokenSource.Token);
            
            _traceLog.Info($"[RESUME] Successfully started resume task for agent {agentId}");
            return true;
        }
        catch (Exception ex)
        {
            // The guard is released before checking for a pending pass. The recursive resume below
            // can then take the guard itself instead of just queuing behind this failed call.
            _activeResumes.TryRemove(agentId, out _);
            ownsResume = false;
            _traceLog.Error($"[RESUME] Error resuming agent {agentId}: {ex.Message}", ex);
            executionLease?.Dispose();
            executionLease = null;

            if (_pendingResumes.TryRemove(agentId, out _))
            {
                // One queued follow-up is consumed per failure. The recursion stops once no new
                // marker has been set.
                return await ResumeAgentAsync(agentId);
            }

            return false;
        }
        finally
        {
            // This disposes the lease only when it was never handed to the runner. Early returns
            // after acquisition release it here.
            executionLease?.Dispose();

            // The resume guard stays while a dispatched task still owns the execution.
            if (ownsResume && !dispatched)
            {
                _activeResumes.TryRemove(agentId, out _);
            }
        }
    }

    /// <summary>
    /// The end report's sequence baseline, taken before the run starts while its last
    /// completed message is known. Returns null when there is no parent to report to,
    /// no settled message yet, or the read fails.
    /// </summary>
    private async Task<int?> GetChildReportBaselineAsync(Models.Agent agent)
    {
        // A report is only prepared when the agent has a parent that still exists as far as
        // AgentLifecycle is concerned.
        if (!agent.ParentAgentId.HasValue || !AgentLifecycle.IsDispoable(agent.ParentAgentId.Value))
        {
            // No parent (or one that is itself gone for good), so there's nothing to deliver to.
            return null;
        }
        if (!agent.TotalInteractions.HasValue || agent.TotalInteractions <= 0)
        {
            // The agent has no settled message yet; the end report then carries the entire conversation.
            return null;
        }
        try
        {
            // Exclude this agent's own report so it is not delivered a second time.
            var lastMessage = await _agentRepository.GetLastCompletedMessageSequenceAsync(
                agent.Id, excludeReportsFromAgent: agent.Id);
            // Example: if the last completed message has sequence 42, the end report covers
            // messages after 42. Without a baseline it covers the whole conversation.
            return lastMessage.Sequence;
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"[CHILD REPORT] Could not take the transcript end of agent {agent.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reports a settled run of a child agent to the conversation of the agent that created it.
    /// </summary>
    private async Task ReportRunEndToParentAsync(Guid agentId, int? reportBaseline, string? failure = null)
    {
        try
        {
            var agent = await _agentRepository.GetAgentAsync(agentId, false, false);
            // A child that was deleted during the run reports nothing, even when its parent still
            // exists.
            if (agent == null || !AgentLifecycle.IsDispoable(agentId))
            {
                // The run was deleted, so there is nobody to report as or to.
                return;
            }
            if (!agent.ParentAgentId.HasValue)
            {
                // No parent means nobody to report to.
                return;
            }

            var recoveryReason = "AgentOrchestrator.SubmitChildReportOutcomeAsync("
                + AgentKind.Sub + ", " + BackgroundRecoveryFeature.SubAgent + ", child "
                + agentId + ", report to " + agent.ParentAgentId.Value + ")";
            // The delivery goes through the submit path that checks the parent's own state.
            var (notice, queued, refusal) = await SubmitChildReportOutcomeAsync(
                agent.ParentAgentId.Value, BuildChildReportNotice(agent, failure), reportBaseline);
            // QueueIfRefused runs before the notice check. A refused delivery can then be retried
            // through background recovery under the reason built above.
            QueueIfRefused(queued, refusal, AdmissionKind.Automatic, recoveryReason);

            if (notice == null)
            {
                return;
            }

            // The report is the parent's input now; open the run that carries it.
            if (queued == null)
            {
                // Nothing to open — the report is already the parent's input.
                return;
            }
            // Enqueueing happens before QueueAgentForRunAsync, so the run that opens finds the
            // report already queued.
            EnqueueQueued(queued);
            await QueueAgentForRunAsync(agent.ParentAgentId.Value);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Every other failure is logged and swallowed,
            // so a failed report never fails the child's own end handling.
            throw;
        }
        catch (Exception ex)
        {
            _traceLog.Error($"[CHILD REPORT] Deliver report for agent {agentId} to parent failed: {ex.Message}", ex);
        }
    }
}
