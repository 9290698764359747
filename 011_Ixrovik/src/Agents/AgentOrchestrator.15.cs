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
