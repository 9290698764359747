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
    /// The scope is entered and disposed around the read even if the delegate throws.
    /// </summary>
    private static T InSystemContentScope<T>(Func<T> read)
    {
        using (SystemContentScope.Enter())
        {
            return read();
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

    /// <summary>
    /// The cost limit check that cut this agent off — or null when something else stopped it.
    /// </summary>
    private async Task<AgentCostLimitCheck?> GetCostLimitStopAsync(Models.Agent child)
    {
        try
        {
            // ParentAgentId is dereferenced with the null-forgiving operator. A child with no
            // parent throws here and takes the catch path, which returns null, meaning no budget
            // stop.
            var chain = await _agentRepository.GetCostBudgetChainAsync(child.ParentAgentId!.Value);
            var check = AgentCostBudget.Check(McpExecutionPolicy.EffectiveCostLimit(child),
                child.TotalCost, child.DescendantCost, chain);
            // Only a reached check is returned, so a non-null result always identifies a
            // cost-limit stop.
            return check.Reached ? check : null;
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"[CHILD REPORT] Could not tell whose cost budget stopped agent {child.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resumes the descendants stopped by the agent's cost limit once the budget chain
    /// leaves them room to work again.
    /// </summary>
    public async Task<int> ResumeDescendantsStoppedByBudgetAsync(Guid agentId)
    {
        try
        {
            var descendants = await _agentRepository.GetCostBudgetDescendantsAsync(agentId);
            // The budget chain is read only when at least one descendant is actually stopped by a
            // cost limit.
            if (!descendants.Any(d => d.Status == AgentChatStatus.CostLimitReached))
            {
                return 0;
            }
            var chain = await _agentRepository.GetCostBudgetChainAsync(agentId);

            var resumed = 0;
            foreach (var descendant in AgentCostBudget.ResumableDescendants(chain, descendants))
            {
                _traceLog.Info($"[COST LIMIT] Resuming sub-agent {descendant.AgentId}: the cost limit of " +
                               $"agent {agentId} changed and its budget has room again");
                try
                {
                    // Each resume goes through the per-agent guard. A descendant that is already
                    // resuming counts as resumed when its pass is queued.
                    if (await ResumeAgentAsync(descendant.AgentId))
                    {
                        resumed++;
                    }
                }
                catch (Exception ex)
                {
                    // One failing descendant does not stop the rest from being resumed.
                    _traceLog.Warn($"[COST LIMIT] Could not resume sub-agent {descendant.AgentId}: {ex.Message}");
                }
            }
            return resumed;
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"[COST LIMIT] Could not resume the sub-agents of agent {agentId} " +
                           $"after its cost limit changed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Processes queued prompts for idle agents.
    /// </summary>
    private async Task ProcessQueuedPromptsForIdleAgentsAsync()
    {
        // Only one pass runs at a time; overlapping calls return immediately.
        if (Interlocked.CompareExchange(ref _isProcessingQueuedPrompts, 1, 0) != 0)
        {
            // The flag is always reset in the finally block, including on early returns.
            return;
        }

        try
        {
            if (_disposed)
            {
                return;
            }
            // Recovery runs before the gate check, so the first pass also completes startup
            // recovery.
            if (!_recoveryCompleted)
            {
                await EnsureRecoveryAsync();
            }
            // Skip the pass while the background work gate does not allow it.
            if (_backgroundWorkGate is not null && !_backgroundWorkGate.CanRun(AgentQueuedPromptWorkerName, AgentTables))
            {
                return;
            }
            await RetryDeferredRecoveriesAsync();
            if (_agentTriggerService is not null)
            {
                await _agentTriggerService.QueueDueSummariesAsync();
            }
            // Snapshot the connected sessions once for all agents in this pass.
            var connectedSessions = _sessions.GetConnectedSessions()?.ToList();

            // The batch is limited to 100 agents per pass, scoped to this cluster instance.
            var workerInstanceId = GetCurrentClusterInstanceId();
            var gatedAgents = await _agentRepository.GetAgentsWithPendingPromptsAsync(
                100, workerInstanceId);
            if (gatedAgents == null || gatedAgents.Count == 0)
            {
                return;
            }

            foreach (var agent in gatedAgents)
            {
                try
                {
                    // Skip agents still running; drop runners whose execution has finished.
                    if (_runners.TryGetValue(agent.Id, out var idleRuner))
                    {
                        if (IsExecutionStillActive(idleRuner.Execution))
                        {
                            continue;
                        }
                        // A finished runner is dropped so RunAgentAsync can start a fresh
                        // execution for this agent.
                        _runners.TryRemove(agent.Id, out _);
                    }

                    if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty)
                    {
                        _traceLog.Warn($"[QUEUE] Agent {agent.Id} does not have a valid ProfileId. Skipping queued prompt processing.");
                        continue;
                    }

                    // Peek the oldest pending prompt to decide whose account the run acts under.
                    var next = (await _agentRepository.GetPendingPromptsAsync(agent.Id, 1)).FirstOrDefault();
                    if (next == null)
                    {
                        continue;
                    }
                    var (runUserId, runUserDisplayName) = await QueuedRunAccountAsync(agent, next);

                    _traceLog.Info($"[QUEUE] Triggering agent {agent.Id} ({agent.Name}) to process queued prompts as {runUserId}");

                    // Prefer the agent's own session; fall back to a connected session
                    // for the same user when the original isn't active.
                    var sessionId = QueuedRunSession(agent, runUserId, connectedSessions, "[QUEUE]");

                    // Drain through the same prompt-processing entry point as new user messages.
                    // Do not run this on the poll loop: an agent run can take minutes and would
                    // hold up queued prompts of other agents.
                    var agentContext = agent.Context ?? new AgentContextData();
                    var triggerRequest = new RunAgentRequest
                    {
                        AgentId = agent.Id,
                        Message = null,
                        SessionId = sessionId,
                        ProfileId = agent.ProfileId.Value,
                        Mode = AgentModes.Normalize(agent.Mode),
                        ReasoningEffort = agent.ReasoningEffort,
                        ModelId = agent.Model,
                        UserId = runUserId,
                        UserDisplayName = runUserDisplayName,
                        Name = agent.Name,
                        TriggerSource = "AgentOrchestrator.ProcessQueuedPromptsForIdleAgentsAsync",
                        Context = agentContext,
                        SkipInteractiveInstructions = false
                    };
                    // The run is detached so a long run cannot block the next agent or the next
                    // pass. Its failures are only logged or sent to the gate.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await RunAgentAsync(triggerRequest);
                        }
                        catch (Exception ex)
                        {
                            if (_backgroundWorkGate is not null)
                            {
                                if (_backgroundWorkGate.TryHandleSetupException(
                                    AgentQueuedPromptWorkerName, ex, AgentTables))
                                {
                                    return;
                                }
                                _backgroundWorkGate.LogUnexpectedException(AgentQueuedPromptWorkerName, ex);
                                return;
                            }
                            _traceLog.Error($"[QUEUE] Error triggering agent {agent.Id} for queued prompts: {ex.Message}", ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate is not null)
                    {
                        if (_backgroundWorkGate.TryHandleSetupException(
                            AgentQueuedPromptWorkerName, ex, AgentTables))
                        {
                            // When the gate claims an exception, the whole pass ends, not just
                            // this agent.
                            return;
                        }
                        _backgroundWorkGate.LogUnexpectedException(AgentQueuedPromptWorkerName, ex);
                        return;
                    }
                    _traceLog.Error($"[QUEUE] Error checking queued prompts for agent {agent.Id}: {ex.Message}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            if (_backgroundWorkGate is not null)
            {
                if (_backgroundWorkGate.TryHandleSetupException(AgentQueuedPromptWorkerName, ex, AgentTables))
                {
                    return;
                }
                _backgroundWorkGate.LogUnexpectedException(AgentQueuedPromptWorkerName, ex);
                return;
            }
            _traceLog.Error($"[QUEUE] Error processing queued prompts for idle agents: {ex.Message}", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _isProcessingQueuedPrompts, 0);
        }
    }

    /// <summary>
    /// Triggers an agent immediately for queued prompts when it completes execution.
    /// This is called after an agent finishes executing to immediately process any queued prompts.
    /// </summary>
    public async Task TriggerAgentForQueuedPromptsAsync(Guid agentId)
    {
        // This method may be called from the finally block of the same execution, so an execution
        // that still looks active is awaited instead of being replaced.
        System.Threading.Tasks.Task? activeTask = null;
        try
        {
            if (_disposed)
            {
                return;
            }
            // Check if agent is currently running first
            // This is important: we might be in the finally block of an agent execution,
            // and the agent's status might still be Processing even though execution is complete
            // Do NOT remove from _runners while still active
            if (_runners.TryGetValue(agentId, out var runner))
            {
                if (IsExecutionStillActive(runner.Execution))
                {
                    activeTask = runner.Execution?.ExecutionTask;
                    
                    // If execution is still active, re-trigger this method after it completes
                    // This ensures we process queued prompts immediately after execution finishes
                    if (activeTask != null && !activeTask.IsCompleted)
                    {
                        // The retrigger waits for the active task and then calls this method
                        // again. Each call either starts a run or schedules one more wait.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await activeTask;
                                // Re-trigger after execution completes
                                await TriggerAgentForQueuedPromptsAsync(agentId);
                            }
                            catch (Exception ex)
                            {
                                _traceLog.Error($"[QUEUE-IMMEDIATE] Failed to retrigger agent {agentId} after its active run: {ex.Message}", ex);
                            }
                        });
                    }
                    
                    _traceLog.Debug<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Agent {agentId} is already running; queued a trigger for run completion");
                    return;
                }
                else
                {
                    // Runner exists but execution complete -> remove it so we can start a new one
                    _runners.TryRemove(agentId, out _);
                }
            }
            
            // Check if there are queued prompts
            var pendingPrompts = await _agentRepository.GetPendingPromptsAsync(agentId, 1);
            if (pendingPrompts == null || pendingPrompts.Count == 0)
            {
                _traceLog.Debug<AgentOrchestrator>($"[QUEUE-IMMEDIATE] Agent {agentId} has no pending prompts after its active run");
                return; // No queued prompts, nothing to do
            }

            // Get the agent to determine user settings
            var agent = await _agentRepository.GetAgentAsync(agentId, false, true);
            if (agent == null)
            {
                _traceLog.Warn($"[QUEUE-IMMEDIATE] Agent {agentId} not found");
                return;
            }

            if (!agent.ProfileId.HasValue || agent.ProfileId.Value == Guid.Empty)
            {
                _traceLog.Warn($"[QUEUE-IMMEDIATE] Agent {agentId} does not have a valid ProfileId");
                return;
            }

            // Peek the oldest pending prompt's author.
            var (runUserId, runUserDisplayName) =
                await QueuedRunAccountAsync(agent, pendingPrompts[0]);
            var sessionId = QueuedRunSession(agent, runUserId, _sessions.GetConnectedSessions(), "[QUEUE-IMMEDIATE]");

            _traceLog.Info($"[QUEUE-IMMEDIATE] Triggering agent {agentId} ({agent.Name}) to process queued prompts as {runUserId}");

            // Drain through the same prompt-processing path as a newly submitted user message.
            // A null prompt makes RunAgentAsync take the oldest pending row.
            var agentContext = agent.Context ?? new AgentContextData();
            var response = await RunAgentAsync(new RunAgentRequest
            {
                AgentId = agentId,
                Message = null,
                SessionId = sessionId,
                ProfileId = agent.ProfileId.Value,
                Mode = AgentModes.Normalize(agent.Mode),
                ReasoningEffort = agent.ReasoningEffort,
                ModelId = agent.Model,
                UserId = runUserId,
                UserDisplayName = runUserDisplayName,
                Name = agent.Name,
                TriggerSource = "AgentOrchestrator.TriggerAgentForQueuedPromptsAsync",
                Context = agentContext
            });

            // Persist a rejected start instead of leaving the queued row stuck.
            if (response.Status == AgentExecutionStatus.Error)
            {
                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, response.Message);
            }
        }
        catch (Exception ex)
        {
            _traceLog.Error($"[QUEUE-IMMEDIATE] Error in TriggerAgentForQueuedPromptsAsync for agent {agentId}: {ex.Message}", ex);
            // The error is rethrown after logging, so a caller that awaits this method sees the
            // failure.
            throw;
        }
    }

    /// <summary>
    /// Decides whose account a queued run acts under, from the prompt's author. A run-account
    /// author acts under the agent's own account; other authors keep their own name.
    /// </summary>
    private static async Task<(string? runUserId, string? runUserDisplayName)> QueuedRunAccountAsync(
        Ixrovik.Models.Agent agent, AgentPromptQueue next)
    {
        var author = QueuedPromptAuthor.Of(next, agent.UserId);
        // A prompt written by the run account runs under the agent's owner. Example: a display
        // name that is null falls back to the owner's UserId.
        if (QueuedPromptAuthor.IsRunAccount(author, null, agent.UserId))
        {
            return (agent.UserId, agent.UserDisplayName ?? agent.UserId);
        }

        var runUserId = author;
        var runUserDisplayName = await AgentOwnerAccount.DisplayNameAsync(author);
        return (runUserId, runUserDisplayName);
    }

    /// <summary>
    /// The agent's session when that session still exists; otherwise a connected session the
    /// run user is active on; otherwise the stored session.
    /// </summary>
    private Guid QueuedRunSession(
        Ixrovik.Models.Agent agent, string runUserId, IEnumerable<EditSession>? connectedSessions, string logTag)
    {
        // The stored session wins whenever it still exists, even if the run user is not connected
        // to it.
        if (_sessions.GetSessionIfExists(agent.SessionId) != null)
        {
            return agent.SessionId;
        }
        var fallbackSession = connectedSessions?.FirstOrDefault(s =>
            string.Equals(s.User?.Name, runUserId, StringComparison.OrdinalIgnoreCase));
        if (fallbackSession == null)
        {
            _traceLog.Info($"{logTag} No active connected session found for user {runUserId} (agent {agent.Id}). " +
                           $"Continuing with stored session {agent.SessionId}; RunAgentAsync will create an ephemeral session if needed.");
            return agent.SessionId;
        }
        _traceLog.Info($"{logTag} Using fallback session {fallbackSession.SessionId} for agent {agent.Id} " +
                       $"(original session {agent.SessionId} not found)");
        return fallbackSession.SessionId;
    }

    public async Task TryDeleteAgentRunSubscriptionsAsync(Guid agentId)
    {
        if (_notificationService == null)
        {
            return;
        }

        try
        {
            await _notificationService.DeleteSubscriptionsByTargetIdsAsync(
                "agent-run",
                [agentId.ToString()]);
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"Failed to clean agent-run notification subscriptions for {agentId}: {ex.Message}");
        }
    }

    private async Task TryUnsubscribeAgentRunAsync(Guid agentId, string userId)
    {
        if (_notificationService == null || string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        try
        {
            await _notificationService.UnsubscribeAsync(
                userId,
                "agent-run",
                agentId.ToString()
            );
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"Failed to unsubscribe {userId} from agent-run notifications for {agentId}: {ex.Message}");
        }
    }

    /// <summary>
    /// This returns a completed task without subscribing, so callers do not need to check anything.
    /// </summary>
    private Task TryAutoSubscribeAgentRunAsync(Guid agentId, string userId)
    {
        // Automatic agent-run subscriptions are intentionally a no-op; subscriptions are
        // managed explicitly by users.
        return Task.CompletedTask;
    }

    private async Task NotifyAgentRunSubscribersAsync(
        Guid agentId,
        string type,
        string title,
        string message,
        string? excludeUserId)
    {
        if (_notificationService == null)
        {
            return;
        }

        try
        {
            await _notificationService.NotifySubscribersAsync(
                "agent-run",
                agentId.ToString(),
                type,
                title,
                message,
                new AgentRunNotificationContext { AgentId = agentId.ToString() },
                excludeUserId: excludeUserId);
        }
        catch (Exception ex)
        {
            _traceLog.Warn($"Failed to publish agent-run notification for {agentId}: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Register a pending approval request in-memory.
    /// This prevents race conditions where approver gets 404 because message hasn't saved yet.
    /// </summary>
    public void RegisterPendingApprovalRequest(Guid agentId, string toolCallId)
    {
        // An empty tool call id is ignored, so no approval entry is ever keyed by an empty id.
        if (string.IsNullOrEmpty(toolCallId)) return;
        
        var key = (agentId, toolCallId);
        // TryAdd keeps an existing entry, so re-registering does not erase a decision that was
        // already recorded.
        _pendingApprovals.TryAdd(key, new InMemoryApproval { ToolCallId = toolCallId });
        
        _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Registered pending approval request for agent {agentId}, toolCall {toolCallId}");
    }
    
    /// <summary>
    /// Approve a tool call in-memory (fast path for immediate approval processing)
    /// </summary>
    public bool ApproveInMemory(Guid agentId, string toolCallId, string approvedBy)
    {
        if (string.IsNullOrEmpty(toolCallId)) return false;
        
        var key = (agentId, toolCallId);
        if (_pendingApprovals.TryGetValue(key, out var approval))
        {
            // A later approve or reject overwrites the same entry. Rejecting leaves the earlier
            // approval fields in place but sets IsApproved to false.
            approval.IsApproved = true;
            approval.ApprovedBy = approvedBy;
            approval.ApprovedAt = DateTime.UtcNow;
            _traceLog.Info($"[IN-MEMORY APPROVAL] Approved tool call {toolCallId} for agent {agentId} by {approvedBy}");
            return true;
        }
        
        _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Tool call {toolCallId} for agent {agentId} not found in pending approvals");
        return false;
    }
    
    /// <summary>
    /// Reject a tool call in-memory (fast path for immediate rejection processing)
    /// </summary>
    public bool RejectInMemory(Guid agentId, string toolCallId, string? reason, string rejectedBy)
    {
        if (string.IsNullOrEmpty(toolCallId)) return false;
        
        var key = (agentId, toolCallId);
        if (_pendingApprovals.TryGetValue(key, out var approval))
        {
            approval.IsApproved = false;
            approval.RejectedBy = rejectedBy;
            approval.RejectedReason = reason;
            approval.RejectedAt = DateTime.UtcNow;
            _traceLog.Info($"[IN-MEMORY APPROVAL] Rejected tool call {toolCallId} for agent {agentId} by {rejectedBy}: {reason}");
            return true;
        }
        
        _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Tool call {toolCallId} for agent {agentId} not found in pending approvals");
        return false;
    }
    
    /// <summary>
    /// Check if there's an in-memory approval decision for a tool call
    /// </summary>
    public bool TryGetInMemoryApproval(Guid agentId, string toolCallId, out InMemoryApproval? approval)
    {
        approval = null;
        if (string.IsNullOrEmpty(toolCallId)) return false;
        
        var key = (agentId, toolCallId);
        if (_pendingApprovals.TryGetValue(key, out var inMemoryApproval))
        {
            // Only return approval data if there's actually a decision made
            if (inMemoryApproval.IsApproved || inMemoryApproval.RejectedAt.HasValue)
            {
                approval = inMemoryApproval;
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Clear an in-memory approval after it has been processed
    /// </summary>
    public void ClearInMemoryApproval(Guid agentId, string toolCallId)
    {
        if (string.IsNullOrEmpty(toolCallId)) return;
        
        var key = (agentId, toolCallId);
        if (_pendingApprovals.TryRemove(key, out var removed))
        {
            _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Cleared approval for agent {agentId}, toolCall {toolCallId}");
        }
    }
    
    /// <summary>
    /// Clear all in-memory approvals for an agent (called when agent completes/fails)
    /// </summary>
    public void ClearAllInMemoryApprovalsForAgent(Guid agentId)
    {
        // The keys are copied to a list first, so entries can be removed without enumerating the
        // live key set.
        var keysToRemove = _pendingApprovals.Keys.Where(k => k.Item1 == agentId).ToList();
        foreach (var key in keysToRemove)
        {
            _pendingApprovals.TryRemove(key, out _);
        }
        
        if (keysToRemove.Count > 0)
        {
            _traceLog.Debug<AgentOrchestrator>($"[IN-MEMORY APPROVAL] Cleared {keysToRemove.Count} pending approvals for agent {agentId}");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes Dispose idempotent and stops background passes that check it.
        if (_disposed) return;
        _disposed = true;

        if (disposing)
        {
            _cleanupTimer?.Dispose();
            _queuedPromptsTimer?.Dispose();

            // The last orchestrator instance clears the shared runner state so a successor starts clean.
            if (Interlocked.Decrement(ref _orchestratorInstanceCount) == 0)
            {
                // Record and cancel all running executions and dispose their CancellationTokenSources before clearing.
                foreach (var runner in _runners.Values)
                {
                    var execution = runner.Execution;
                    try
                    {
                        AgentRunDiagnosticsStore.RecordCancellationRequest(
                            execution.AgentId,
                            "AgentOrchestrator.Dispose",
                            "Orchestrator disposing",
                            null,
                            "Cancellation token requested during orchestrator disposal");

                        // Cancel comes before Dispose, so running tasks observe the token before
                        // its source is released.
                        execution.CancellationTokenSource?.Cancel();
                        execution.CancellationTokenSource?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error($"Error disposing agent {execution.AgentId}: {ex.Message}", ex);
                    }
                }

                _runners.Clear();
                _pendingApprovals.Clear();
                _activeResumes.Clear();
                _pendingResumes.Clear();
                _deferredRecoveries.Clear();
                // Resetting the flag makes a later instance run recovery again.
                _recoveryCompleted = false;
            }
        }
    }
}
