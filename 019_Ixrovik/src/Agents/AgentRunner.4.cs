using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.AiInstructions;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Data;
using Ixrovik.Data.Repositories;
using Ixrovik.Jint;
using Ixrovik.Licensing;
using Ixrovik.Logging;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Sdns;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DependencyInjection;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Support.Data.Items;

namespace Ixrovik.Agents;

public partial class AgentRunner
{
    public async Task ExecuteAsync(Agent agent, SpecializedProfile profile, AiConfiguration aiModel, AgentContext context, string? prompt, Func<AgentStreamMessage, Task> callback, CancellationToken cancellationToken, bool useManagedTodoMode = false, bool suppressPostRunTodoHandling = false, bool suppressStatusUpdates = false)
    {
        if (agent == null) throw new ArgumentNullException(nameof(agent));
        if (profile == null) throw new ArgumentNullException(nameof(profile));
        if (aiModel == null) throw new ArgumentNullException(nameof(aiModel));
        if (context == null) throw new ArgumentNullException(nameof(context));

        var todoListBeforePrompt = GetTodoListFromContext(agent);
        // An item counts as open unless its status is exactly "completed" or "cancelled". A
        // missing list or missing items count as no open items.
        var hasOpenTodoItems = todoListBeforePrompt?.Items?.Any(item => item.Status != "completed" && item.Status != "cancelled") == true;
        if (hasOpenTodoItems && string.IsNullOrEmpty(prompt) && IsManagedTodoEnabled(profile))
        {
            _traceLog.Info($"[MANAGED_TODO] Entering managed todo mode for agent {agent.Id}");
            await ExecuteManagedTodoModeAsync(agent, profile, aiModel, context, callback, cancellationToken);
            return;
        }

        // Captured before any re-fetch or recursion so the loop always gets the model name of the
        // configuration passed in.
        var profileAiModelName = aiModel.Name;

        // Approved tool calls left from an earlier pause run before context is merged and messages
        // are built, so their results are in place when the history is assembled.
        await ExecutePendingApprovedToolCallsForAgentAsync(agent, profile, context, callback, cancellationToken);

        // Merge context from agent if it exists (for ping/resume scenarios)
        // The agent was re-fetched with fresh context from the database
        // We need to preserve the fresh CurrentItemId and Items, but also keep any new context from the request
        if (agent.Context != null)
        {
            // These are read before context.Context is replaced further down. Reading them
            // afterwards would return the persisted values, not the fresh ones.
            var freshCurrentItemId = context.Context?.CurrentItemId;
            var freshItems = context.Context?.Items ?? new List<AgentItemDescriptor>();
            var freshComponents = context.Context?.Components ?? new List<ComponentContext>();
            var freshField = context.Context?.Field;

            // This is the same instance as agent.Context, not a copy, so every assignment below
            // also changes the agent object.
            var mergedContext = agent.Context;

            // Preserve CreatedByAgent flag from existing agent context when merging environment items.
            if ((freshItems.Count > 0) || (mergedContext.Items != null && mergedContext.Items.Count > 0))
            {
                // Fresh items win. Persisted items are carried over only when CreatedByAgent is
                // set, so items the agent created stay visible even when the request no longer
                // sends them.
                var mergedItems = new List<AgentItemDescriptor>(freshItems);
                var persistedItems = mergedContext.Items ?? new List<AgentItemDescriptor>();

                foreach (var persistedItem in persistedItems.Where(i => i != null && i.CreatedByAgent && !string.IsNullOrEmpty(i.Id)))
                {
                    // Ids are compared as stored. Persisted ids that differ only in format from
                    // the fresh ones will not match, and the item is added again.
                    var existing = mergedItems.FirstOrDefault(i => i.Id == persistedItem.Id);
                    if (existing == null)
                    {
                        mergedItems.Add(persistedItem);
                    }
                    else
                    {
                        // A fresh descriptor for an item the agent created keeps the fresh data
                        // but takes on the CreatedByAgent flag.
                        existing.CreatedByAgent = true;
                    }
                }

                mergedContext.Items = mergedItems;
            }

            // Preserve CreatedByAgent flag from existing agent context when merging components.
            if ((freshComponents.Count > 0) || (mergedContext.Components != null && mergedContext.Components.Count > 0))
            {
                var mergedComponents = new List<ComponentContext>(freshComponents);
                var persistedComponents = mergedContext.Components ?? new List<ComponentContext>();

                foreach (var persistedComponent in persistedComponents.Where(c => c != null && c.CreatedByAgent && !string.IsNullOrEmpty(c.ComponentId)))
                {
                    // Only the persisted id is normalized. A match needs fresh ComponentIds to
                    // already be in the normalized form.
                    var persistedComponentId = NormalizeId(persistedComponent.ComponentId);
                    var existing = mergedComponents.FirstOrDefault(c => c.ComponentId == persistedComponentId);

                    if (existing == null)
                    {
                        mergedComponents.Add(persistedComponent);
                    }
                    else
                    {
                        existing.CreatedByAgent = true;
                    }
                }

                mergedContext.Components = mergedComponents;
            }

            // Preserve fresh CurrentItemId if provided
            if (!string.IsNullOrEmpty(freshCurrentItemId))
            {
                mergedContext.CurrentItemId = freshCurrentItemId;
            }

            // Preserve fresh Field if provided
            if (freshField != null)
            {
                mergedContext.Field = freshField;
            }

            // Use the merged context
            context.Context = mergedContext;
            // Both sides point at the merged object so the tool-calling loop and the persisted
            // agent see the same context.
            agent.Context = mergedContext;
            _traceLog.Debug($"[EXECUTE] Merged context from agent for {agent.Id}");
        }

        // Process queued prompts at the start (before building messages and executing)
        // This ensures queued prompts are processed before the first agent execution
        // Only process if there's no prompt
        if (string.IsNullOrEmpty(prompt))
        {
            // A failure while handling the queue is logged and ignored, and the run goes on with
            // the agent it already has.
            try
            {
                var queuedProcessed = await ProcessQueuedPromptsAsync(agent.Id, context.UserId);
                if (queuedProcessed)
                {
                    // Re-fetch agent to ensure we have the latest state including any merged context
                    var freshAgent = await _agentRepository.GetAgentAsync(agent.Id, false, true);
                    if (freshAgent != null)
                    {
                        // After the queue is processed the agent is re-read, which replaces the
                        // context merged above with what the repository returns.
                        agent = freshAgent;
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn($"[QUEUE] Failed to pre-process queued prompts for agent {agent.Id}: {ex.Message}");
            }
        }

        // This runs after any re-fetch so it acts on the agent object actually used to build
        // messages.
        await RefreshProjectPropertiesContextAsync(agent);

        // Build messages
        var messages = await BuildMessagesAsync(agent, context, profile, useManagedTodoMode: useManagedTodoMode, skipInteractiveInstructions: context.SkipInteractiveInstructions, systemPromptOverride: context.SystemPromptOverride);

        // Add user message if provided
        if (!string.IsNullOrEmpty(prompt))
        {
            var userMessage = new ChatMessage
            {
                Role = "user",
                Name = "user",
                Content = prompt
            };
            // The message is added to the in-memory list and also saved, because the loop runs
            // with saveMessageHistory false. The saved id is then broadcast so clients can show
            // the message.
            messages.Add(userMessage);

            var storedUserMessageId = await PersistUserMessageAsync(userMessage, agent.Id);
            Websockets.BroadcastAgentUserMessage(agent.Id, context.UserId, storedUserMessageId, prompt);
        }

        // Create AI client
        var aiClient = ChatGptApiClient.Create(
          aiModel,
          _traceLog,
          profile.Database
        );

        // Deterministic and Seed come from the request, so repeated runs can ask the model for the
        // same output.
        aiClient.Deterministic = context.Deterministic;
        aiClient.Seed = context.Seed;

        // Setup tools based on mode
        var allTools = await GetToolsForModeAsync(profile, context.Mode, agent);

        // Create agent function factory with agent context
        var agentFunctions = _agentFunctionsFactory.Create(allTools, _inMemoryApprovalService);

        // Get or create EditSession for tracking all edits during this agent run
        var session = ServiceLocator.ServiceProvider.GetService<EditSessions>()
            ?.GetSessionIfExists(context.SessionId);

        // Create function call context from AgentFunctionCallContext factory method
        var callContext = AgentFunctionCallContext.Create(agent, context, session, callback);
        // profile was checked for null at the top, so this always runs.
        if (profile != null)
        {
            callContext.ImpersonatedUserName = profile.GetImpersonatedUserName();
        }

        // Set agent status to Running (skip for child spawns running inside a parent's session)
        var runningAgentId = agent.Id;

        // Status writes need a user id for the notification. Without one, the agent is never
        // marked Running here, and the completion block below is skipped for the same reason.
        if (!suppressStatusUpdates && !string.IsNullOrEmpty(context.UserId))
        {
            try
            {
                await _agentRepository.UpdateAgentStatusAsync(runningAgentId, AgentChatStatus.Running, null);
                await SendAgentStatusNotificationAsync(runningAgentId, "Running", context.UserId);
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = runningAgentId,
                    RunId = context.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    EventType = "lifecycle",
                    Stage = "status-update",
                    Status = AgentChatStatus.Running.ToString(),
                    Source = "AgentRunner.ExecuteAsync",
                    Summary = "Agent status set to Running"
                });
            }
            catch (Exception ex)
            {
                // Failing to mark Running does not stop the run.
                _traceLog.Error($"Failed to update agent status to Running at start: {ex.Message}");
            }
        }

        // Execute tool calling loop
        try
        {
            // runningAgentId is captured here because agent may be replaced by recursive calls and
            // re-fetches, while status updates must always target this id.
            await ExecuteToolCallingLoopAsync(
              runningAgentId,
              messages,
              agentFunctions,
              callback,
              callContext,
              aiClient,
              aiModel,
              agent,
              profile,
              context,
              maxIterations: null,  // Agents can run indefinitely until cost limit, user stops, checkpoint stop, denial, or queued prompt
              saveMessageHistory: false,
              autoStartNewRun: true,
              cancellationToken: cancellationToken,
              userId: context.UserId,
              profileAiModelName: profileAiModelName,
              useManagedTodoMode: useManagedTodoMode,
              suppressStatusUpdates: suppressStatusUpdates
            );

            // After execution, check if agent is waiting for approval or hit cost limit
            var updatedAgent = await _agentRepository.GetAgentAsync(runningAgentId);
            // The status is read back from the repository, since the loop changes it there and the
            // local agent object is stale.
            if (updatedAgent?.Status == AgentChatStatus.WaitingForApproval)
            {
                // Agent is waiting for approval - don't update status, keep it as WaitingForApproval
                // The approval handler will resume execution after approval/denial
                _traceLog.Info($"Agent {runningAgentId} is waiting for approval - pausing execution");
                // Returning here leaves WaitingForApproval in place. Going on would overwrite it
                // with Completed.
                return; // Exit early, don't set status to Completed
            }

            // Cost limit check is now handled in ExecuteToolCallingLoopAsync, but double-check here
            // in case the agent was updated during execution
            if (updatedAgent != null && updatedAgent.CostLimit.HasValue)
            {
                // The check uses >=, so a run that lands exactly on the limit counts as reached.
                // For example, TotalCost 5.0000 with CostLimit 5.0000 stops.
                if (updatedAgent.TotalCost >= updatedAgent.CostLimit.Value)
                {
                    _traceLog.Info($"[COST LIMIT] Agent {runningAgentId} stopped due to cost limit (${updatedAgent.TotalCost:F4} >= ${updatedAgent.CostLimit.Value:F4}) - setting to CostLimitReached status");
                    await _agentRepository.UpdateAgentStatusAsync(runningAgentId, AgentChatStatus.CostLimitReached, null);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = runningAgentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "lifecycle",
                        Stage = "status-update",
                        Status = AgentChatStatus.CostLimitReached.ToString(),
                        Source = "AgentRunner.ExecuteAsync",
                        Summary = "Agent stopped because cost limit was reached",
                        Success = false
                    });
                    return; // Exit early, don't set status to Completed
                }
            }

            // Skip all post-run TODO handling when coming from Threads spawns.
            // Thread spawn runs start fresh planning and must not consume/continue
            // the current agent's existing TODO list.
            if (!suppressPostRunTodoHandling)
            {
                // Check if there are open todo items after execution - if so, go to managed todo mode
                // This is because todo lists don't come from buttons, they are always autogenerated by the agent.
                var todoListAfterExecution = GetTodoListFromContext(updatedAgent);
                var hasOpenTodoAfterExecution = todoListAfterExecution?.Items?.Any(item => item.Status != "completed" && item.Status != "cancelled") == true;
                if (hasOpenTodoAfterExecution && IsManagedTodoEnabled(profile))
                {
                    _traceLog.Info("[MANAGED_TODO] Todo list detected after agent response, entering managed mode");
                    await ExecuteManagedTodoModeAsync(updatedAgent, profile, aiModel, context, callback, cancellationToken);
                    // Re-fetch agent to get updated status
                    updatedAgent = await _agentRepository.GetAgentAsync(runningAgentId);
                    // After managed todo mode completes, check if there are queued prompts that need processing
                    if (updatedAgent?.Status != AgentChatStatus.WaitingForApproval
                        && updatedAgent?.Status != AgentChatStatus.CostLimitReached)
                    {
                        var queuedProcessed = await ProcessQueuedPromptsAsync(runningAgentId, context.UserId);
                        if (queuedProcessed)
                        {
                            _traceLog.Info("[QUEUE] Queued prompts processed after managed todo mode, continuing agent execution");
                            // Continue execution with queued prompts
                            var finalAgent = await _agentRepository.GetAgentAsync(runningAgentId, false, true);
                            // Recursion with a null prompt continues the conversation with the
                            // queued prompts that were just merged. Each level returns only after
                            // its nested run finishes, so a long queue grows the call depth.
                            await ExecuteAsync(finalAgent, profile, aiModel, context, null, callback, cancellationToken, suppressPostRunTodoHandling: suppressPostRunTodoHandling, suppressStatusUpdates: suppressStatusUpdates);
                        }
                    }
                    return; // Exit after managed todo mode
                }
            }

            // Check for queued prompts after regular execution completes (without todo list)
            // Only process if agent is not waiting for approval or hit cost limit
            if (updatedAgent?.Status != AgentChatStatus.WaitingForApproval
                && updatedAgent?.Status != AgentChatStatus.CostLimitReached)
            {
                // Queued prompts are skipped while waiting for approval or after the cost limit,
                // so they are not run past a pause or a stop.
                var queuedProcessed = await ProcessQueuedPromptsAsync(runningAgentId, context.UserId);
                if (queuedProcessed)
                {
                    _traceLog.Info("[QUEUE] Queued prompts processed, continuing agent execution");
                    // Re-fetch agent to ensure we have the latest state including any merged context
                    var freshAgent = await _agentRepository.GetAgentAsync(runningAgentId);
                    // Continue execution with queued prompts
                    await ExecuteAsync(freshAgent, profile, aiModel, context, null, callback, cancellationToken, suppressPostRunTodoHandling: suppressPostRunTodoHandling, suppressStatusUpdates: suppressStatusUpdates);
                    // The nested run has already set the final status, so falling through would
                    // write Completed a second time.
                    return; // Exit after processing queued prompts
                }
            }

            // Set status to Completed when done
            // Always update status - we just executed, so agent was Running
            if (!suppressStatusUpdates && !string.IsNullOrEmpty(context.UserId))
            {
                // Read again because the status may have changed since updatedAgent was fetched,
                // for example to Closed by a user stop or to Error.
                var finalAgent = await _agentRepository.GetAgentAsync(runningAgentId);

                // Completed is written only over a status this run may replace. A null agent also
                // passes this check and is marked Completed.
                if (finalAgent?.Status != AgentChatStatus.CostLimitReached
                    && finalAgent?.Status != AgentChatStatus.WaitingForApproval
                    && finalAgent?.Status != AgentChatStatus.Error
                    //if interrupted don't send message to say the agent stopped with a SUCCESS completion.
                    && finalAgent?.Status != AgentChatStatus.Closed)
                {
                    await _agentRepository.UpdateAgentStatusAsync(runningAgentId, AgentChatStatus.Completed, null);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = runningAgentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "lifecycle",
                        Stage = "status-update",
                        Status = AgentChatStatus.Completed.ToString(),
                        Source = "AgentRunner.ExecuteAsync",
                        Summary = "Agent execution completed",
                        Success = true
                    });
                    await SendAgentStatusNotificationAsync(runningAgentId, "Completed", context.UserId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is always rethrown. Only the status write is skipped when updates are
            // suppressed.
            if (!suppressStatusUpdates)
            {
                // Agent was interrupted by user - set status back to Idle so conversation is preserved
                try
                {
                    var agentStatus = await _agentRepository.GetAgentAsync(runningAgentId);

                    // Closed is kept as is, so cancelling never reopens a closed conversation.
                    if (agentStatus?.Status != AgentChatStatus.Closed)
                    {
                        await _agentRepository.UpdateAgentStatusAsync(runningAgentId, AgentChatStatus.Idle, null);
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = runningAgentId,
                            RunId = context.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            ParentAgentId = agent?.ParentAgentId,
                            EventType = "lifecycle",
                            Stage = "status-update",
                            Status = AgentChatStatus.Idle.ToString(),
                            Source = "AgentRunner.ExecuteAsync",
                            Summary = "Agent execution cancelled and returned to Idle",
                            Success = false
                        });
                        if (!string.IsNullOrEmpty(context.UserId))
                        {
                            // The Idle status is saved even without a user id. Only the
                            // notification needs one.
                            await SendAgentStatusNotificationAsync(runningAgentId, AgentChatStatus.Idle.ToString(), context.UserId);
                        }
                    }
                }
                catch (Exception updateEx)
                {
                    _traceLog.Error($"Failed to update agent status to Idle: {updateEx.Message}");
                }
            }
            // Rethrown so callers see the cancellation, not a normal return.
            throw; // Re-throw cancellation
        }
        catch (Exception ex)
        {
            _traceLog.Error($"Error executing agent {runningAgentId}", ex);
            if (!suppressStatusUpdates)
            {
                // Update agent status to Error
                try
                {
                    // ex.Message is stored with the Error status. The full exception goes only to
                    // the trace log above.
                    await _agentRepository.UpdateAgentStatusAsync(runningAgentId, AgentChatStatus.Error, ex.Message);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = runningAgentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        ParentAgentId = agent?.ParentAgentId,
                        EventType = "lifecycle",
                        Stage = "status-update",
                        Status = AgentChatStatus.Error.ToString(),
                        Source = "AgentRunner.ExecuteAsync",
                        Summary = "Agent execution failed",
                        Success = false,
                        Error = ex.Message
                    });
                    if (!string.IsNullOrEmpty(context.UserId))
                    {
                        await SendAgentStatusNotificationAsync(runningAgentId, "Error", context.UserId);
                    }
                }
                catch (Exception updateEx)
                {
                    // A failure to save the Error status is only logged, so the first exception
                    // below is the one rethrown.
                    _traceLog.Error($"Failed to update agent status to Error after exception: {updateEx.Message}");
                }
            }
            // Rethrown after the status update so the caller still sees the failure.
            throw;
        }
    }
}
