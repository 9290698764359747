/*
 * Resumes an interrupted agent run on a detached task. The _activeResumes map acts as a per-agent
 * guard so only one resume proceeds at a time, and _pendingResumes records one follow-up request
 * that arrives while the guard is held. The owning call waits out any unfinished prior execution,
 * takes the repository execution lease, admits the run account, reuses the in-memory runner or
 * rebuilds one from persisted state, resets the execution and starts it. Once started, the
 * detached task holds both the lease and the guard until it settles; the method returns false when
 * the lease, agent, profile or model is unavailable or a step throws.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Ixrovik.Ai;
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
        // These three flags decide cleanup in the catch and finally blocks. The lease is disposed
        // only while this call still holds it, and the guard is released only by a call that added
        // it and did not hand it to a background task.
        IDisposable? executionLease = null;
        bool ownsResume = false;
        bool dispatched = false;
        try
        {
            // TryAdd is the atomic claim on the agent; the stored value is unused and only the
            // key's presence matters.
            if (!_activeResumes.TryAdd(agentId, 0))
            {
                _pendingResumes[agentId] = 0;
                _traceLog.Info($"[RESUME] Resume already in progress for agent {agentId} - queued one follow-up pass");
                // After queuing, the request counts as handled (true) while another resume still
                // holds the guard, or when another call has already taken the pending flag. Only
                // if the guard is gone and this call removes its own flag does it run the resume
                // itself.
                return _activeResumes.ContainsKey(agentId) || !_pendingResumes.TryRemove(agentId, out _)
                    || await ResumeAgentAsync(agentId);
            }
            ownsResume = true;

            // A null execution or task falls through the pattern, so waiting happens only when an
            // earlier task exists and has not completed.
            var priorExecutionTask = GetAgentExecution(agentId)?.ExecutionTask;
            if (priorExecutionTask is { IsCompleted: false })
            {
                // A previous attempt is still running. Resume after that
                // operation has actually stopped; starting a second assistant call would race it.
                dispatched = true;
                // Marking dispatched keeps the guard held past this method's finally block; the
                // background task releases it in its own finally after the deferred call returns.
                _ = Task.Run(async () =>
                {
                    // Cancellation of the earlier run is expected and ignored, and other failures
                    // are only logged, so the deferred resume still runs.
                    try { await priorExecutionTask; }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        _traceLog.Warn($"[RESUME] Previous execution for agent {agentId} ended with an error: {ex.Message}");
                    }

                    // Nothing awaits this task, so failures of the deferred call are logged rather
                    // than thrown; the guard is still held by this task when the call is made.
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
            // A null lease means the repository did not grant the execution lease, and the resume
            // returns false without touching the agent.
            executionLease = await _agentRepository.TryAcquireAgentExecutionLeaseAsync(agentId);
            if (executionLease == null)
            {
                return false;
            }

            // Without an in-memory runner the run account recorded for the interrupted run
            // is admitted here before execution.
            UserDirectoryEntry? recordedRunAccount = null;
            // With a live runner, the account already admitted for that execution is reused. When
            // TryGetValue fails, staleRunner is null and admittedUserId stays null until the
            // recorded account is looked up.
            var admittedUserId = _runners.TryGetValue(agentId, out var staleRunner)
                ? staleRunner.Execution?.Context?.UserId : null;
            if (staleRunner == null)
            {
                // A refusal is reported through RefuseAdmissionAsync and then thrown into the
                // outer catch, which releases the guard and lease and tries any queued follow-up.
                var (recordedOwner, refusal) = await InterruptedRunAccountAsync(agentId);
                if (refusal != null)
                {
                    await RefuseAdmissionAsync(agentId, AdmissionKind.Resume, resumeSource, refusal);
                    throw new InvalidOperationException(refusal);
                }
                recordedRunAccount = recordedOwner;
                // If no run account was recorded, admission proceeds with a null user id.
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
                // A retained request id is passed to EnsureRequestAsync so the rebuilt context
                // keeps the earlier request boundary; without one, the call gets only the
                // "legacy-resume" source.
                var retainedRequest = await _agentRepository.GetRequestUsageAsync(agentId);
                var requestId = await _agentRepository.EnsureRequestAsync(
                    agentId,
                    retainedRequest?.RequestId,
                    "legacy-resume",
                    null);

                // The rebuilt run gets a fresh RunId. ModelId is left null, so model selection
                // below falls back to the profile's default. A recorded run account, when found,
                // overrides the agent's stored user name and display name.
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
                // The new runner gets its own CancellationTokenSource, whose token later cancels
                // the detached resume task.
                runner.InitializeExecution(agentId, context, new CancellationTokenSource());

                // Register the new runner immediately so RunAgentInternalAsync can continue
                // using the existing persisted execution state instead of creating a replacement context/execution.
                reconstructed = _runners.TryAdd(agentId, runner);
            }

            // Resume admission is deliberately re-read at this boundary; the account may have
            // lost resume permission since the pending resume was recorded.
            try
            {
                await ConfirmAdmissionAsync(agentId, context.UserId, AdmissionKind.Resume);
            }
            catch (Exception)
            {
                // Only a runner this call registered is removed after a failed admission. A runner
                // that was already in memory, or that lost the TryAdd race, stays registered.
                if (reconstructed)
                {
                    _runners.TryRemove(agentId, out _);
                }
                throw;
            }

            var execution = runner.Execution;

            // Capacity is checked before the status reset so clients can be told why the run sits
            // in Queued; when a slot is free, no status message is broadcast here.
            var awaitingStopDeliveredOnRestart = IsMachineCapacityReached();
            // Clearing CompletedAt and Error removes leftovers of the interrupted run, and the
            // cost limit is recomputed from the current agent record.
            execution.Status = AgentExecutionStatus.Queued;
            execution.CompletedAt = null;
            execution.Error = null;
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
                // A ModelId that is blank or not a valid Guid counts as no model. For example, ""
                // or "abc" both leave modelId null and select the profile's default model.
                if (!string.IsNullOrWhiteSpace(context.ModelId) && Guid.TryParse(context.ModelId, out var parsedModelId))
                {
                    modelId = parsedModelId;
                }
                return profile.GetModel(modelId); // Gets specified model or first model
            });

            // Returning here leaves the lease with this call, so the finally block disposes it.
            if (aiModel == null)
            {
                _traceLog.Error($"[RESUME] Model not found for agent {agentId}");
                return false;
            }

            // Ownership of the execution lease passes to the detached runner now.
            var retainedLease = executionLease;
            // Nulling executionLease keeps the catch and finally blocks from disposing the lease
            // the detached task now owns; dispatched likewise stops the finally block from
            // releasing the guard.
            executionLease = null;
            dispatched = true;
            // The task is not awaited. The method returns true once the task is scheduled, and the
            // task's outcome is reported through SettleBackgroundRun.
            execution.ExecutionTask = Task.Run(async () =>
            {
                Exception? failure = null;
                Models.Agent? ended = null;
                try
                {
                    await runner.ResumeAsync(agent, profile, aiModel, context, CreateStreamingCallback(agentId, execution), execution.CancellationTokenSource.Token);
                    // The agent is re-read only after a normal finish, so ended stays null
                    // whenever failure is set.
                    ended = await _agentRepository.GetAgentAsync(agentId);
                }
                catch (OperationCanceledException ex)
                {
                    failure = ex;
                    _traceLog.Info($"[RESUME] Execution cancelled for agent {execution.AgentId}");
                }
                catch (Exception ex)
                {
                    failure = ex;
                    _traceLog.Error($"[RESUME] Error in resume execution: {ex.Message}", ex);
                    // Cancellation is only logged, while any other exception also marks the agent
                    // as Error with the exception message.
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, ex.Message);
                }
                finally
                {
                    // Settling happens before the lease and guard are released, so a new resume
                    // cannot claim the agent while the finished run is still being recorded.
                    SettleBackgroundRun(execution, ended, failure);
                    retainedLease?.Dispose();
                    // The detached run has held the resume guard since dispatch; releasing it
                    // once the run is over admits the agent's next resume.
                    _activeResumes.TryRemove(agentId, out _);
                }
            }, execution.CancellationTokenSource.Token);
            
            _traceLog.Info($"[RESUME] Successfully started resume task for agent {agentId}");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception before dispatch releases the guard here; clearing ownsResume stops the
            // finally block from removing it a second time.
            _activeResumes.TryRemove(agentId, out _);
            ownsResume = false;
            _traceLog.Error($"[RESUME] Error resuming agent {agentId}: {ex.Message}", ex);
            executionLease?.Dispose();
            executionLease = null;

            // A follow-up queued by a concurrent call is consumed here and retried after this
            // failure, so a second request is not dropped when the first one fails.
            if (_pendingResumes.TryRemove(agentId, out _))
            {
                return await ResumeAgentAsync(agentId);
            }

            return false;
        }
        finally
        {
            // Disposes the lease on the early false returns after it was acquired, such as a
            // missing agent, profile or model. It is null once handed off or already disposed in
            // the catch block.
            executionLease?.Dispose();

            // The resume guard stays while a dispatched task still owns the execution.
            if (ownsResume && !dispatched)
            {
                _activeResumes.TryRemove(agentId, out _);
            }
        }
    }

    /// <summary>
    /// Runs read inside a SystemContentScope and returns its result; the using block disposes the
    /// scope whether read returns or throws.
    /// </summary>
    private static T InSystemContentScope<T>(Func<T> read)
    {
        using (SystemContentScope.Enter())
        {
            return read();
        }
    }

}
