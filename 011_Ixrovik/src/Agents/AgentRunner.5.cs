using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Agents.Todo;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Settings;

namespace Ixrovik.Agents
{
    public partial class AgentRunner
    {
        /// <summary>
        /// Executes an agent with the provided AI model
        /// </summary>
        public async Task ExecuteAsync(Models.Agent agent, AgentProfile profile, AiModel aiModel,
    AgentExecutionContext context, string prompt, Func<EditorAiResponse, Task> callback, CancellationToken cancellationToken,
    bool inheritToolCallBudget = false, bool suppressPostRunTodoHandling = false, bool suppressStatusUpdates = false,
    bool useManagedTodoMode = false)
        {
            // All four arguments are checked before any state is touched, so a bad call leaves the
            // context and the repository unchanged.
            if (agent == null) throw new ArgumentNullException(nameof(agent));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (aiModel == null) throw new ArgumentNullException(nameof(aiModel));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // The scope check uses the context's user id, or the agent's own user id when the
            // context's is null or whitespace. A refusal becomes an exception before any context
            // merge, persistence or status change takes place.
            var scopeRefusal = Ixrovik.Agents.Execution.AgentIntakeGate.RefusalFor(agent.Id, Ixrovik.Agents.Execution.AgentIntakeGate.EffectivePromptContext(context.Context, agent.Context), !string.IsNullOrWhiteSpace(context.UserId) ? context.UserId : agent.UserId);
            if (scopeRefusal != null)
            {
                throw new Ixrovik.Agents.Execution.AgentStoreScopeRefusedException(scopeRefusal);
            }

            var existingTodoList = GetTodoListFromContext(agent);
            if (ManagedTodoMode.HasPendingItems(existingTodoList) &&
                string.IsNullOrEmpty(prompt) &&
                ManagedTodoMode.ShouldEnterAtStart(profile?.ManagedTodoInstructions, existingTodoList))
            {
                _traceLog.Info($"[MANAGED_TODO] Entering managed todo mode for agent {agent.Id}");
                await ExecuteManagedTodoModeAsync(agent, profile, aiModel, context, callback, cancellationToken);
                return;
            }

            // The active model is recorded on the shared context before any tool calls run.
            // ActiveReasoningModel is only replaced when the model has an ItemId; otherwise it
            // keeps whatever value the context already held.
            context.ActiveModelName = aiModel.Name;
            context.ActiveModelItemId = aiModel.ItemId?.ToString();
            if (aiModel.ItemId != null)
            {
                context.ActiveReasoningModel = AiModelDto.FromModel(aiModel, ChatGptApiClient.UsesAnthropicNativeApi(aiModel));
            }

            // Approved calls run before the context merge and before the messages are built, so
            // their effects come first in the turn.
            await ExecutePendingApprovedToolCallsForAgentAsync(agent, profile, context, callback, cancellationToken);

            // Values from the incoming request take precedence. From the agent's stored context,
            // only entries marked CreatedByAgent are carried forward.
            if (agent.Context != null)
            {
                var currentItemId = context.Context?.CurrentItemId;
                var currentItemRef = context.Context?.CurrentItemRef;
                // Null lists are replaced with empty ones so that the count checks and list copies
                // below need no further null guards.
                var contextItems = context.Context?.Items ?? new List<AgentItemDescriptor>();
                var contextComponents = context.Context?.Components ?? new List<ComponentContext>();
                var contextField = context.Context?.Field;
                var contextEditor = context.Context?.EditorContext;
                var agentContext = agent.Context;
                // The merge runs only when at least one side has items; if both are empty, the
                // stored Items list is left exactly as it was.
                if (contextItems.Count > 0 || (agentContext.Items != null && agentContext.Items.Count > 0))
                {
                    // Example: incoming [A] and stored [A created, B created, C not created] give
                    // [A flagged created, B]. C is dropped because it was not created by the
                    // agent, and entries with an empty Id are never carried forward.
                    var mergedItems = new List<AgentItemDescriptor>(contextItems);
                    foreach (var persistedItem in (agentContext.Items ?? new List<AgentItemDescriptor>()).Where(i => i != null && i.CreatedByAgent && !string.IsNullOrEmpty(i.Id)))
                    {
                        var existing = mergedItems.FirstOrDefault(i => AgentContextCoordinates.Same(i, persistedItem));
                        if (existing == null)
                        {
                            mergedItems.Add(persistedItem);
                        }
                        else
                        {
                            // The flag is set on the incoming descriptor object itself, so a match
                            // keeps the request's copy but marks it as agent-created.
                            existing.CreatedByAgent = true;
                        }
                    }
                    agentContext.Items = mergedItems;
                }
                if (contextComponents.Count > 0 || (agentContext.Components != null && agentContext.Components.Count > 0))
                {
                    var mergedComponents = new List<ComponentContext>(contextComponents);
                    foreach (var persistedComponent in (agentContext.Components ?? new List<ComponentContext>()).Where(c => c != null && c.CreatedByAgent && !string.IsNullOrEmpty(c.ComponentId)))
                    {
                        // A component is treated as the same only when both its normalized id and
                        // its page item coordinates match. The same id on a different page is
                        // added as a separate entry.
                        var persistedComponentId = NormalizeId(persistedComponent.ComponentId);
                        var existing = mergedComponents.FirstOrDefault(c =>
                            c != null &&
                            NormalizeId(c.ComponentId) == persistedComponentId &&
                            AgentContextCoordinates.Same(c.PageItem, persistedComponent.PageItem));
                        if (existing == null)
                        {
                            mergedComponents.Add(persistedComponent);
                        }
                        else
                        {
                            existing.CreatedByAgent = true;
                        }
                    }
                    agentContext.Components = mergedComponents;
                }
                // The current item is overwritten only when the request names one; otherwise the
                // stored current item survives the merge.
                if (!string.IsNullOrEmpty(currentItemId) || currentItemRef != null)
                {
                    agentContext.CurrentItemId = currentItemId;
                    agentContext.CurrentItemRef = currentItemRef;
                }
                // Field is kept unless the request supplies one. EditorContext, by contrast, is
                // always replaced, even with null.
                if (contextField != null) agentContext.Field = contextField;
                agentContext.EditorContext = contextEditor;

                // The context and the agent now share one context object, and the merged result is
                // written back through the repository before the run continues.
                context.Context = agentContext;
                agent.Context = agentContext;

                await _agentRepository.UpdateAgentContextAsync(agent.Id, agentContext);
                _traceLog.Debug<AgentRunner>($"[EXECUTE] Merged context from agent for {agent.Id}");
            }

            // A request with attachments but no text still counts as a prompt.
            var hasPrompt = !string.IsNullOrEmpty(prompt) || (context.Attachments != null && context.Attachments.Count > 0);
            var hasExecutedToolResultsWaiting = false;
            // Queued prompts are only pre-processed when there is no prompt and the queue has not
            // already been prepared for this context.
            if (!hasPrompt && !context.QueuePromptPrepared)
            {
                try
                {
                    // Tool results that were executed but not yet answered by the model normally
                    // defer queued prompts until that assistant turn finishes.
                    hasExecutedToolResultsWaiting = await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(agent.Id);
                    if (hasExecutedToolResultsWaiting)
                    {
                        // When every waiting result is a rejection, queued prompts are delivered
                        // along with them. The waiting flag is then cleared so the loop does not
                        // treat the run as a pure continuation, and the agent is reloaded with its
                        // messages to pick up the new prompts.
                        var hasOnlyRejectedToolResults = await _agentRepository.HasOnlyRejectedToolCallsAwaitingResponseAsync(agent.Id);
                        if (hasOnlyRejectedToolResults)
                        {
                            var queuedProcessed = await ProcessQueuedPromptsAsync(agent.Id, context.UserId, agent.UserId, context);
                            if (queuedProcessed)
                            {
                                _traceLog.Info($"[QUEUE] Agent {agent.Id} delivered queued prompt(s) alongside rejected tool results");
                                hasExecutedToolResultsWaiting = false;
                                var refreshed = await _agentRepository.GetAgentAsync(agent.Id, includeMessages: true);
                                if (refreshed != null)
                                {
                                    agent = refreshed;
                                }
                            }
                        }
                        else
                        {
                            _traceLog.Info($"[QUEUE] Agent {agent.Id} has executed tool results awaiting a model response; deferring queued prompts until the current assistant turn completes");
                        }
                    }
                    else
                    {
                        // With nothing waiting, queued prompts are processed directly, and the
                        // agent is reloaded only if something was actually delivered.
                        var queuedProcessed = await ProcessQueuedPromptsAsync(agent.Id, context.UserId, agent.UserId, context);
                        if (queuedProcessed)
                        {
                            var refreshed = await _agentRepository.GetAgentAsync(agent.Id, includeMessages: true);
                            if (refreshed != null)
                            {
                                agent = refreshed;
                            }
                        }
                    }
                }
                catch (Exception exQueue)
                {
                    // Queue failures are logged and swallowed, so the run continues with whatever
                    // agent object it already holds.
                    _traceLog.Warn($"[QUEUE] Failed to pre-process queued prompts for agent {agent.Id}: {exQueue.Message}");
                }
            }

            // After the refresh, the execution context is pointed at the agent's context whenever
            // that context is non-null, so everything built below uses it.
            await RefreshProjectPropertiesContextAsync(agent);
            if (agent?.Context != null)
            {
                context.Context = agent.Context;
            }

            // The inherited budget applies only to continuations without a prompt; a new prompt
            // starts counting from zero. Example: 7 earlier calls since the last user message
            // means the loop's per-prompt limit starts at 7 used.
            var priorToolCallsInPrompt = 0;
            if (inheritToolCallBudget && !hasPrompt)
            {
                try
                {
                    priorToolCallsInPrompt = await _agentRepository.CountToolCallsSinceLastUserMessageAsync(agent.Id);
                    if (priorToolCallsInPrompt > 0)
                    {
                        _traceLog.Info($"[LOOP] Agent {agent.Id} continues a prompt that already spent {priorToolCallsInPrompt} tool call(s); the per-prompt limit is applied cumulatively.");
                    }
                }
                catch (Exception exPrior)
                {
                    // If loading the budget fails, the count stays at 0 and the run goes on.
                    _traceLog.Warn($"[LOOP] Failed to load the tool-call budget already spent by agent {agent.Id}: {exPrior.Message}");
                }
            }

            // Build messages from profile and context
            var messages = await BuildMessagesAsync(
                agent,
                context,
                profile,
                useManagedTodoMode,
                context.SkipInteractiveInstructions,
                context.SystemPromptOverride,
                hasPrompt,
                aiModel?.MaxContextWindowTokens,
                aiModel);

            // If user prompt provided, add it to messages and persist it
            if (hasPrompt)
            {
                // The user message carries the request id, and its origin defaults to "user" when
                // the context gives none.
                var userMessage = Ixrovik.Agents.Execution.AgentRequestPreparer.UserPromptMessage(prompt ?? string.Empty, context.RequestId);
                var messageOrigin = string.IsNullOrWhiteSpace(context.MessageOrigin) ? "user" : context.MessageOrigin;
                var sourceAgentName = context.SourceAgentName;
                // Metadata is built from the attachments here, before they are cleared further
                // down.
                userMessage.Metadata = BuildUserMessageMetadata(context.Attachments, messageOrigin, sourceAgentName, null, prompt ?? string.Empty);
                messages.Add(userMessage);

                // Persist user message to database
                var userMsgId = await PersistUserMessageAsync(userMessage, agent.Id);

                // Broadcast user message to all connected WebSocket clients
                Websockets.BroadcastAgentUserMessage(agent.Id, context.UserId, userMsgId, prompt ?? string.Empty, context.ClientMessageId, context.Attachments, messageOrigin, sourceAgentName);

                // Clear attachments after first use (they should only be sent once)
                context.Attachments = null;
                // Attachments and the client message id are cleared after being persisted and
                // broadcast. The recursive calls below reuse this context with a null prompt, so
                // leftover attachments would otherwise make them count as a new prompt and send
                // the same attachments again.
                context.ClientMessageId = null;
            }

            // Get appropriate API client and tools
            var apiClient = ChatGptApiClient.Create(aiModel, _traceLog);
            // Determinism settings are copied from the context onto the fresh client for this run.
            apiClient.Deterministic = context.Deterministic;
            apiClient.Seed = context.Seed;
            // The tool set depends on the profile, the context's mode, the agent and the context.
            // The function factory also receives the in-memory approval service.
            var toolsDictionary = await GetToolsForModeAsync(profile, context.Mode, agent, context);
            var functionFactory = _agentFunctionsFactory.Create(toolsDictionary, _inMemoryApprovalService);

            // Get edit session from context if one is being tracked
            var sessions = ServiceLocator.ServiceProvider.GetService<EditSessions>();
            // The edit session is null when the service is not registered or the context's session
            // id has no tracked session.
            var editSession = sessions?.GetSessionIfExists(context.SessionId);

            // Create function call context for this run
            var functionCallContext = AgentFunctionCallContext.CreateForRun(
                agent,
                profile,
                context,
                editSession,
                ct => SendAgentMessageAsync(ct, context.RequestId));

            // Stream messages the tools send during the run reach the caller wrapped in a
            // response, as the approved-call path sends them; without a callback they are dropped.
            async Task SendAgentMessageAsync(AgentStreamMessage message, Guid? requestId)
            {
                // With no callback, or a null message, stream messages are silently dropped.
                if (callback == null || message == null)
                {
                    return;
                }

                // The response State is the stream message's type name, and the message itself is
                // attached unchanged.
                await callback(new EditorAiResponse
                {
                    State = message.Type.ToString(),
                    StreamMessage = message
                });
            }

            // The id is captured once and used by the post-run checks, the catch blocks and the
            // finally block.
            var agentId = agent.Id;

            // Running is set only when status updates are not suppressed and a user id exists to
            // notify. Failures here are logged and never stop the run.
            if (!suppressStatusUpdates && !string.IsNullOrEmpty(context.UserId))
            {
                try
                {
                    await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Running);
                    await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Running.ToString(), context.UserId);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = agentId,
                        ParentAgentId = agent?.ParentAgentId,
                        RunId = context.RunId,
                        SessionId = context.SessionId,
                        UserId = context.UserId,
                        EventType = "lifecycle",
                        Stage = "status-update",
                        Status = AgentChatStatus.Running.ToString(),
                        Source = "AgentRunner.ExecuteAsync",
                        Summary = "Agent status set to Running"
                    });
                }
                catch (Exception ex)
                {
                    _traceLog.Error($"Failed to update agent status to Running at start: {ex.Message}");
                }
            }

            try
            {
                // The waiting flag and the inherited call count from above are passed into the
                // loop alongside the model, client, tools and context.
                await ExecuteToolCallingLoopAsync(
                agentId,
                messages,
                functionFactory,
                callback,
                functionCallContext,
                apiClient,
                aiModel,
                agent,
                profile,
                context,
                null,
                false,
                true,
                cancellationToken,
                context.UserId,
                aiModel.Name,
                useManagedTodoMode,
                suppressStatusUpdates,
                hasExecutedToolResultsWaiting,
                priorToolCallsInPrompt);

                // Check agent status to see if it's waiting for approval
                var currentAgent = await _agentRepository.GetAgentAsync(agentId);
                // Status is re-read from the repository because the loop records it there. On
                // WaitingForApproval the method returns without marking Completed; the finally
                // block still records a non-terminal request status.
                if (currentAgent?.Status == AgentChatStatus.WaitingForApproval)
                {
                    _traceLog.Info($"Agent {agentId} is waiting for approval - pausing execution");
                    // Don't mark as completed, leave in WaitingForApproval status
                    return;
                }

                var effectiveCostLimit = Ixrovik.Ai.McpExecutionPolicy.EffectiveCostLimit(currentAgent);
                if (currentAgent != null && effectiveCostLimit.HasValue)
                {
                    var costLimit = AgentCostBudget.Check(effectiveCostLimit, currentAgent.TotalCost, currentAgent.DescendantCost);
                    if (costLimit.Reached)
                    {
                        _traceLog.Info($"[COST LIMIT] Agent {agentId} stopped: {costLimit.Describe()} - setting to CostLimitReached status");
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.CostLimitReached);
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            ParentAgentId = agent?.ParentAgentId,
                            RunId = context.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            EventType = "lifecycle",
                            Stage = "status-update",
                            Status = AgentChatStatus.CostLimitReached.ToString(),
                            Source = "AgentRunner.ExecuteAsync",
                            Summary = "Agent stopped because cost limit was reached",
                            Success = false
                        });
                        return;
                    }
                }

                // Check for todo list that may need managed mode
                var todoList = suppressPostRunTodoHandling ? null : GetTodoListFromContext(currentAgent);
                if (!suppressPostRunTodoHandling &&
                    ManagedTodoMode.HasPendingItems(todoList) &&
                    ManagedTodoMode.ShouldEnterAfterRun(profile?.ManagedTodoInstructions, todoList))
                {
                    _traceLog.Info("[MANAGED_TODO] Todo list detected after agent response, entering managed mode");
                    await ExecuteManagedTodoModeAsync(currentAgent, profile, aiModel, context, callback, cancellationToken);
                    currentAgent = await _agentRepository.GetAgentAsync(agentId);

                    // The agent is reloaded after managed mode. Queued prompts are only processed
                    // if managed mode did not leave the agent waiting for approval or stopped on
                    // cost.
                    if (currentAgent?.Status != AgentChatStatus.WaitingForApproval &&
                        currentAgent?.Status != AgentChatStatus.CostLimitReached &&
                        await ProcessQueuedPromptsAsync(agentId, context.UserId, currentAgent?.UserId ?? agent.UserId, context))
                    {
                        _traceLog.Info("[QUEUE] Queued prompts processed after managed todo mode, continuing agent execution");
                        currentAgent = await _agentRepository.GetAgentAsync(agentId, includeMessages: true);
                        // The nested call uses a null prompt and leaves inheritToolCallBudget at
                        // its default of false, so it starts with a zero tool-call budget. It does
                        // its own status handling and finalization, and this call's finally block
                        // runs afterwards as well.
                        await ExecuteAsync(currentAgent, profile, aiModel, context, null, callback, cancellationToken, suppressPostRunTodoHandling: suppressPostRunTodoHandling, suppressStatusUpdates: suppressStatusUpdates, useManagedTodoMode: true);
                    }
                }
                else if (currentAgent?.Status != AgentChatStatus.WaitingForApproval &&
                         currentAgent?.Status != AgentChatStatus.CostLimitReached &&
                         await ProcessQueuedPromptsAsync(agentId, context.UserId, currentAgent?.UserId ?? agent.UserId, context))
                {
                    _traceLog.Info("[QUEUE] Queued prompts processed, continuing agent execution");
                    currentAgent = await _agentRepository.GetAgentAsync(agentId);
                    await ExecuteAsync(currentAgent, profile, aiModel, context, null, callback, cancellationToken, suppressPostRunTodoHandling: suppressPostRunTodoHandling, suppressStatusUpdates: suppressStatusUpdates, useManagedTodoMode: true);
                }
                else if (!suppressStatusUpdates && !string.IsNullOrEmpty(context.UserId))
                {
                    // The status is read fresh so that Completed never overwrites cost-limit,
                    // approval, error or closed states set during the run.
                    var finalAgent = await _agentRepository.GetAgentAsync(agentId);
                    if (finalAgent?.Status != AgentChatStatus.CostLimitReached &&
                        finalAgent?.Status != AgentChatStatus.WaitingForApproval &&
                        finalAgent?.Status != AgentChatStatus.Error &&
                        finalAgent?.Status != AgentChatStatus.Closed)
                    {
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Completed);
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            ParentAgentId = agent?.ParentAgentId,
                            RunId = context.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            EventType = "lifecycle",
                            Stage = "status-update",
                            Status = AgentChatStatus.Completed.ToString(),
                            Source = "AgentRunner.ExecuteAsync",
                            Summary = "Agent execution completed",
                            Success = true
                        });
                        await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Completed.ToString(), context.UserId);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, executed tool results that the model has not yet answered get a
                // completed assistant stop marker, so they are followed by an assistant message.
                // Any failure here is only logged.
                try
                {
                    var currentHasToolResults = await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(agentId);
                    if (currentHasToolResults)
                    {
                        await _agentRepository.AddChatMessageAsync(new AgentChatMessage
                        {
                            AgentId = agentId,
                            Role = "assistant",
                            Content = Ixrovik.Agents.Execution.AgentStopMarker.ForReason(Execution?.CancelReason),
                            RequestId = context.RequestId,
                            Name = "assistant",
                            Currency = "USD",
                            IsCompleted = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error($"Failed to persist stop marker for agent {agentId}: {ex.Message}");
                }

                // Only update status here if the agent hasn't already been closed
                try
                {
                    // Idle is set unless the agent is already Closed. The Idle notification is
                    // sent only when a user id is present.
                    if (!suppressStatusUpdates)
                    {
                        var freshAgent = await _agentRepository.GetAgentAsync(agentId);
                        if (freshAgent?.Status != AgentChatStatus.Closed)
                        {
                            // Agent wasn't already stopped by Cancel(), update to Idle
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Idle);
                            await LogPersistentEventAsync(new AgentPersistentLogEvent
                            {
                                AgentId = agentId,
                                ParentAgentId = agent?.ParentAgentId,
                                RunId = context.RunId,
                                SessionId = context.SessionId,
                                UserId = context.UserId,
                                EventType = "lifecycle",
                                Stage = "status-update",
                                Status = AgentChatStatus.Idle.ToString(),
                                Source = "AgentRunner.ExecuteAsync",
                                Summary = "Agent execution cancelled and returned to Idle",
                                Success = false
                            });
                            if (!string.IsNullOrEmpty(context.UserId))
                            {
                                await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Idle.ToString(), context.UserId);
                            }
                        }
                        // If status is already Closed, Cancel() handled the status - do nothing here
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error($"Failed to update agent status to Idle: {ex.Message}");
                }
                // After the status handling, the cancellation is rethrown to the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and recorded as Error with its message, unless
                // status updates are suppressed, and is then rethrown.
                _traceLog.Error($"Error executing agent {agentId}", ex);

                if (!suppressStatusUpdates)
                {
                    // Update agent status to error on exception
                    try
                    {
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, ex.Message);
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            ParentAgentId = agent?.ParentAgentId,
                            RunId = context.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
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
                            await SendAgentStatusNotificationAsync(agentId, AgentChatStatus.Error.ToString(), context.UserId);
                        }
                    }
                    catch (Exception updateEx)
                    {
                        _traceLog.Error($"Failed to update agent status to Error after exception: {updateEx.Message}");
                    }
                }

                throw;
            }
            finally
            {
                // Finalize the request status based on the agent status
                if (context.RequestId != null && !suppressStatusUpdates)
                {
                    try
                    {
                        // The request stays non-terminal while the agent waits for approval or
                        // input. Its status string is "cancelled" when the token was cancelled,
                        // otherwise the agent's status, or "unknown" if the agent is no longer
                        // found.
                        var currentAgent = await _agentRepository.GetAgentAsync(agentId);
                        var statusForFinish = currentAgent?.Status == AgentChatStatus.WaitingForApproval ||
                                              currentAgent?.Status == AgentChatStatus.WaitingForInput;
                        await _agentRepository.SetRequestStatusAsync(agentId, context.RequestId.Value,
                            cancellationToken.IsCancellationRequested ? "cancelled" : currentAgent?.Status.ToString() ?? "unknown",
                            terminal: !statusForFinish);
                    }
                    catch (Exception ex)
                    {
                        // Finalization failures are only logged, so they never replace an
                        // exception already propagating from the try block.
                        _traceLog.Warn($"Could not finalize request status: {ex.Message}");
                    }
                }
            }
        }
    }
}
