using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Agents.Todo;
using Ixrovik.Media;
using Ixrovik.Models;
using Ixrovik;
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Notifications;
using Ixrovik.Agents.Persistence;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Settings.Services;

namespace Ixrovik.Agents
{
    public partial class AgentRunner
    {
        /// <summary>
        /// Adds a breakdown's markup, reported, audio and image costs and its audio, image and
        /// reasoning token counts to the agent's stored running totals. A null breakdown, or a
        /// policy answer of false, writes nothing.
        /// </summary>
        private async Task PersistExtendedTotalsAsync(Guid agentId, Ixrovik.Services.TokenCostBreakdown breakdown)
        {
            if (breakdown == null) return;
            // The policy sees the same nine values that the increment below would write; when it
            // returns false the repository is not called.
            if (!ExtendedCostPersistencePolicy.ShouldPersist(
                    breakdown.MarkupCost,
                    breakdown.ReportedCost,
                    breakdown.InputAudioCost,
                    breakdown.OutputAudioCost,
                    breakdown.OutputImageCost,
                    breakdown.InputAudioTokens,
                    breakdown.OutputAudioTokens,
                    breakdown.OutputImageTokens,
                    breakdown.ReasoningTokens))
                return;

            // A repository failure is logged with the agent id and swallowed, so cost bookkeeping
            // never throws into the caller's run.
            try
            {
                await _agentRepository.IncrementAgentExtendedTotalsAsync(
                    agentId,
                    breakdown.MarkupCost,
                    breakdown.ReportedCost,
                    breakdown.InputAudioCost,
                    breakdown.OutputAudioCost,
                    breakdown.OutputImageCost,
                    breakdown.InputAudioTokens,
                    breakdown.OutputAudioTokens,
                    breakdown.OutputImageTokens,
                    breakdown.ReasoningTokens);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRunner>($"Failed to persist extended cost totals for agent {agentId}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Hands the response, model and the four token counts to
        /// ProviderCostReconciler.FromResponse and returns only the Breakdown of its result.
        /// </summary>
        private Ixrovik.Services.TokenCostBreakdown GetCostBreakdown(
            Ixrovik.Ai.Clients.GptResponse response,
            Ixrovik.Ai.AiModel aiModel,
            int inputTokens,
            int outputTokens,
            int cachedTokens,
            int cacheWriteTokens)
        {
            return Ixrovik.Services.ProviderCostReconciler
                .FromResponse(
                    response,
                    aiModel,
                    inputTokens,
                    outputTokens,
                    cachedTokens,
                    cacheWriteTokens)
                .Breakdown;
        }

        /// <summary>
        /// The loop continues when a retry is in progress or the response asked for tools. Example:
        /// retryCount 0 and two tool calls gives true; retryCount 0 and a text-only or null
        /// response gives false; retryCount 1 gives true whatever the response holds.
        /// </summary>
        private bool ShouldContinueAgentLoop(
            Ixrovik.Ai.Clients.GptResponse response,
            int retryCount,
            int iterationsSinceLastToolCall)
        {
            if (retryCount > 0)
                return true;

            if (response?.ToolCalls != null && response.ToolCalls.Any())
                return true;

            return false;
        }

        /// <summary>
        /// A null response counts as empty; otherwise the policy gets the content, the reasoning
        /// text and two flags, where a null list and an empty list both count as having no tool
        /// calls or reasoning details.
        /// </summary>
        private static bool IsEmptyAssistantResponse(Ixrovik.Ai.Clients.GptResponse response)
        {
            if (response == null)
                return true;

            return AssistantResponseOutputPolicy.IsEmpty(
                response.Content,
                response.ToolCalls != null && response.ToolCalls.Any(),
                response.Reasoning,
                response.ReasoningDetails != null && response.ReasoningDetails.Any());
        }

        /// <summary>
        /// Changes the given messages in place and returns how many items were removed. Example:
        /// one message with 3 reasoning details and 2 tool calls that carry signatures returns 5. A
        /// null or empty list returns 0, and null messages are skipped.
        /// </summary>
        private static int StripThoughtSignatureReplayMetadata(List<Ixrovik.Ai.Clients.ChatMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return 0;

            int strippedCount = 0;
            foreach (var message in messages)
            {
                if (message == null)
                    continue;

                if (message.ReasoningDetails != null && message.ReasoningDetails.Any())
                {
                    // Each reasoning detail entry counts once, not each message, and the list is
                    // replaced by null rather than emptied.
                    strippedCount += message.ReasoningDetails.Count;
                    message.ReasoningDetails = null;
                }

                if (message.tool_calls != null)
                {
                    foreach (var toolCall in message.tool_calls)
                    {
                        // Tool calls without a Function and signatures that are null or empty are
                        // skipped and not counted.
                        if (!string.IsNullOrEmpty(toolCall?.Function?.ThoughtSignature))
                        {
                            toolCall.Function.ThoughtSignature = null;
                            strippedCount++;
                        }
                    }
                }
            }

            return strippedCount;
        }
        private AgentTodoList GetTodoListFromContext(Ixrovik.Models.Agent agent)
        {
            return _todoListService.GetTodoListFromContext(agent);
        }

        /// <summary>
        /// Builds the request messages through <see cref="AgentRequestPreparer"/>.
        /// </summary>
        private async Task<List<Ixrovik.Ai.Clients.ChatMessage>> BuildMessagesAsync(
            Ixrovik.Models.Agent agent,
            AgentExecutionContext context,
            AgentProfile profile,
            bool useManagedTodoMode = false,
            bool skipInteractiveInstructions = false,
            string systemPromptOverride = null,
            bool hasCurrentUserMessage = false,
            int? contextWindowTokens = null,
            Ixrovik.Ai.AiModel aiModel = null)
        {
            // Every argument, including the defaults, is forwarded unchanged and in the same
            // order.
            return await RequestPreparer.BuildMessagesAsync(
                agent, context, profile, useManagedTodoMode, skipInteractiveInstructions,
                systemPromptOverride, hasCurrentUserMessage, contextWindowTokens, aiModel);
        }

        /// <summary>
        /// Returns the id the persistence service assigns; ProcessQueuedPromptsAsync logs that id
        /// and sends it in the client broadcast.
        /// </summary>
        private async Task<Guid> PersistUserMessageAsync(Ixrovik.Ai.Clients.ChatMessage userMessage, Guid agentId)
        {
            return await _messagePersistenceService.PersistUserMessageAsync(userMessage, agentId);
        }

        /// <summary>
        /// Builds the message_metadata JSON column for a delivered user message. Returns null when the delivery carries no envelope
        /// metadata -- no attachments and a plain USER origin with no reserved-prefix content to reclassify -- so the persistence
        /// service emits no metadata at all and legacy messages keep their existing footprint.
        /// </summary>
        private static string BuildUserMessageMetadata(
            List<AgentMessageAttachment> attachments,
            string messageOrigin,
            string sourceAgentName,
            string triggerName,
            string content)
        {
            var hasAttachments = attachments != null && attachments.Count > 0;
            // A blank origin counts as "user", and the comparison ignores case, so "User" is
            // treated as a plain user origin too.
            var origin = string.IsNullOrWhiteSpace(messageOrigin) ? "user" : messageOrigin;
            var isPlainUser = string.Equals(origin, "user", StringComparison.OrdinalIgnoreCase);
            // The reserved-prefix check runs only for plain user messages. Content of other
            // origins gets an origin record anyway.
            var hasReservedEnvelope = isPlainUser && !string.IsNullOrEmpty(content) && ReservedPrefixRegex.IsMatch(content);

            // Example: no attachments, origin null, and content that does not match the regex
            // returns null.
            if (!hasAttachments && isPlainUser && !hasReservedEnvelope)
            {
                return null;
            }

            // The origin stays null for a plain user message that has only attachments, so its
            // JSON carries attachments and no origin.
            MessageOriginMetadataDto origin_ = null;
            if (!isPlainUser || hasReservedEnvelope)
            {
                // Blank source agent and trigger names are stored as null rather than as empty or
                // whitespace strings.
                origin_ = new MessageOriginMetadataDto
                {
                    Type = origin,
                    SourceAgentName = string.IsNullOrWhiteSpace(sourceAgentName) ? null : sourceAgentName,
                    TriggerName = string.IsNullOrWhiteSpace(triggerName) ? null : triggerName
                };
            }

            var dto = new MessageAttachmentsMetadataDto
            {
                Attachments = hasAttachments ? attachments : null,
                Origin = origin_
            };

            // An empty attachment list is written as null, like a missing one, before serializing
            // with the shared Agent.CamelCaseSettings.
            return JsonConvert.SerializeObject(dto, Agent.CamelCaseSettings);
        }

        /// <summary>
        /// Processes queued prompts for an agent, allowing events to send messages to agents while they're running.
        /// The queued prompts delivered in this turn are persisted as messages and added to the context. Returns false if the agent has no queued prompts to deliver.
        /// </summary>
        private async Task<bool> ProcessQueuedPromptsAsync(Guid agentId, string userId, string ownerUserName, AgentExecutionContext context, List<Ixrovik.Ai.Clients.ChatMessage> deliveredMessages = null)
        {
            try
            {
                // A null or empty result returns false before anything is written or marked.
                var unreadPrompts = await _agentRepository.GetPendingPromptsAsync(agentId, QueuedPromptsReadForTheRunAccount, false, true);
                if (unreadPrompts == null || unreadPrompts.Count == 0)
                {
                    return false;
                }

                // Only prompts written by the account this run acts as are delivered here.
                var unreadPromptsByAuthor = QueuedPromptAuthor.OwnFor(unreadPrompts, userId, ownerUserName);
                // When every pending prompt belongs to another account, the method returns false
                // and leaves all of them pending.
                if (unreadPromptsByAuthor.Count == 0)
                {
                    _traceLog.Info<AgentRunner>($"[QUEUE] Agent {agentId}: the {unreadPrompts.Count} queued prompt(s) were written by other accounts than the one this run acts as; each runs in a run of its own as its author");
                    return false;
                }

                // CountForTurn gets the source agent ids in queue order plus this agent's id and
                // picks how many prompts from the front are delivered now. The rest stay pending,
                // because only delivered prompts reach MarkPromptProcessedAsync.
                var pendingPrompts = unreadPromptsByAuthor
                    .Take(QueuedPromptDelivery.CountForTurn(unreadPromptsByAuthor.Select(prompt => prompt.SourceAgentId).ToList(), agentId))
                    .ToList();

                _traceLog.Info<AgentRunner>($"[QUEUE] Found {pendingPrompts.Count} pending prompt(s) for agent {agentId}");

                // Names are fetched in one batch, only for prompts that have a source agent.
                var sourceAgentNames = await _agentRepository.GetAgentNamesAsync(
                    pendingPrompts.Where(prompt => prompt.SourceAgentId.HasValue).Select(prompt => prompt.SourceAgentId.Value).ToList());

                // Process each prompt
                foreach (var prompt in pendingPrompts)
                {
                    // A failure here is logged and the loop moves to the next prompt. Marking the
                    // prompt processed is the last step, so a prompt that fails before it stays
                    // pending.
                    try
                    {
                        QueuedPromptDataDto queueData = null;
                        // Queue metadata is optional. Malformed JSON leaves queueData null, and
                        // the prompt is then handled as if it had no metadata.
                        if (!string.IsNullOrWhiteSpace(prompt.Data))
                        {
                            try
                            {
                                queueData = JsonConvert.DeserializeObject<QueuedPromptDataDto>(prompt.Data);
                            }
                            catch
                            {
                                // Ignore malformed queue metadata and preserve legacy prompt handling.
                            }
                        }

                        // Defaults for a prompt with no source agent, no trigger name and no agent
                        // origin in its metadata.
                        string messageOrigin = "user";
                        string sourceAgentName = null;
                        string triggerName = null;

                        // Format the message with attribution
                        string formattedPrompt;
                        // Attribution precedence: a source agent id wins over a trigger name,
                        // which wins over an origin recorded in the metadata.
                        if (prompt.SourceAgentId.HasValue)
                        {
                            // [agent] -> agent brace
                            sourceAgentNames.TryGetValue(prompt.SourceAgentId.Value, out sourceAgentName);
                            // When the batch lookup has no name for the id, the fallback is "Agent
                            // " followed by the id.
                            sourceAgentName ??= $"Agent {prompt.SourceAgentId.Value}";
                            messageOrigin = "agent";

                            // Example: prompt "hi" from an agent named Scout to a different agent
                            // becomes "[From Scout]: hi". A prompt the agent queued to itself
                            // keeps its bare text but still has origin "agent".
                            if (prompt.SourceAgentId.Value != agentId)
                            {
                                formattedPrompt = $"[From {sourceAgentName}]: {prompt.Prompt}";
                            }
                            else
                            {
                                formattedPrompt = prompt.Prompt ?? string.Empty;
                            }
                        }
                        else
                        {
                            // [trigger, etc] -> trigger brace
                            triggerName = queueData?.TriggerName;
                            if (!string.IsNullOrWhiteSpace(triggerName))
                            {
                                messageOrigin = "trigger";
                                // Example: trigger "Nightly" with prompt "run" gives "[Trigger:
                                // Nightly]: run" and origin "trigger".
                                formattedPrompt = $"[Trigger: {triggerName}]: {prompt.Prompt ?? string.Empty}";
                            }
                            else
                            {
                                // Keep an agent origin recorded in the queue metadata rather than flattening it to user.
                                var queuedOrigin = queueData?.MessageOrigin;
                                // Only the origin and source name are taken from the metadata
                                // here. No prefix is added, and the name may stay null.
                                if (string.Equals(queuedOrigin, "agent", StringComparison.OrdinalIgnoreCase))
                                {
                                    messageOrigin = "agent";
                                    sourceAgentName = queueData?.SourceAgentName;
                                }

                                formattedPrompt = prompt.Prompt ?? string.Empty;
                            }
                        }
                        //Set the request type to the queue prompt
                        if (context.RequestId != null && context.RequestId != prompt.RequestId)
                        {
                            // When the context is bound to another request, that request is marked
                            // completed before the switch. Example: context on request A and
                            // prompt on request B marks A completed, and the context moves to B.
                            await _agentRepository.SetRequestStatusAsync(agentId, (Guid)context.RequestId, "completed", true);
                        }
                        // The request type is "scheduled" when the prompt has ScheduledFor;
                        // otherwise it is the origin chosen above ("user", "agent" or "trigger").
                        // The returned id replaces the context's request id.
                        context.RequestId = await _agentRepository.EnsureRequestAsync(agentId, prompt.RequestId, prompt.ScheduledFor != null ? "scheduled" : messageOrigin);
                        context.QueuePromptPrepared = true;
                        // The request is set to running before the message is created, and the
                        // message carries the same request id.
                        await _agentRepository.SetRequestStatusAsync(agentId, (Guid)context.RequestId, "running", false);
                        // Create a user message from the queued prompt
                        var userMessage = new Ixrovik.Ai.Clients.ChatMessage
                        {
                            Role = "user",
                            Name = "user",
                            Content = formattedPrompt,
                            RequestId = context.RequestId
                        };
                        // The metadata check sees the formatted text, so for agent and trigger
                        // origins the prefix added above is part of the content. Those origins are
                        // not plain user origins, so they get an origin record anyway.
                        userMessage.Metadata = BuildUserMessageMetadata(
                            queueData?.Attachments, messageOrigin, sourceAgentName, triggerName, formattedPrompt);

                        // Persist the message
                        var messageId = await PersistUserMessageAsync(userMessage, agentId);
                        // deliveredMessages is optional. When given, it receives each persisted
                        // message in delivery order.
                        deliveredMessages?.Add(userMessage);
                        _traceLog.Info<AgentRunner>($"[QUEUE] Processed prompt {prompt.Id} from queue, persisted as message {messageId}");

                        // Send WebSocket notification for mobile sync (web clients already have it via SignalR)
                        if (!string.IsNullOrEmpty(userId))
                        {
                            // The broadcast is sent only when a user id is known. It includes the
                            // metadata's ClientMessageId and attachments along with the
                            // attribution chosen above.
                            Ixrovik.Websockets.BroadcastAgentUserMessage(agentId, userId, messageId, formattedPrompt, queueData?.ClientMessageId, queueData?.Attachments, messageOrigin, sourceAgentName, triggerName);
                        }

                        // Mark prompt as processed
                        await _agentRepository.MarkPromptProcessedAsync(prompt.Id);
                        // These per-prompt values are reset after the prompt is marked processed.
                        queueData = null;
                        sourceAgentName = null;
                        triggerName = null;
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentRunner>($"[QUEUE] Error processing prompt {prompt.Id}: {ex.Message}", ex);
                    }
                }

                // Returns true once prompts were selected for this turn, even if every one of them
                // failed inside the loop.
                return true;
            }
            catch (Exception ex)
            {
                // A failure while reading prompts or agent names ends delivery with false; prompts
                // that were not yet marked stay pending.
                _traceLog.Error<AgentRunner>($"[QUEUE] Error retrieving queued prompts for agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the unapproved tool calls that still block the run, after the persisted calls have been validated for resume.
        /// </summary>
        private async Task<System.Collections.Generic.List<Ixrovik.Models.AgentToolCall>> GetBlockingUnapprovedToolCallsAsync(
            Guid agentId,
            string mode,
            Ixrovik.Ai.EditFunctions functions,
            Ixrovik.Ai.Clients.FunctionCallContext functionCallContext,
            Func<Ixrovik.Ai.EditorAiResponse, Task> callback)
        {
            // The validator may resolve some persisted calls. Only the calls it returns are
            // checked against the approval policy below.
            var unapprovedToolCalls = await _agentRepository.GetUnapprovedToolCallsAsync(agentId);
            var resolvedToolCalls = await _toolCallProcessor.ValidatePersistedToolCallsForResumeAsync(
                unapprovedToolCalls,
                functionCallContext,
                callback);
            // When functions is not AgentFunctions, the cast gives null, the `== true` check gives
            // false, and the policy decides from the mode alone.
            var agentFunctions = functions as Ixrovik.Ai.Functions.AgentFunctions;
            // A call stays blocking only when the policy says the run should park for it, given
            // the mode and whether that function needs approval in autonomous mode.
            return resolvedToolCalls
                .Where(toolCall => AgentApprovalPolicy.ShouldParkOnUnapprovedToolCalls(
                    mode,
                    agentFunctions?.RequiresApprovalInAutonomousMode(toolCall.FunctionName) == true))
                .ToList();
        }

        /// <summary>
        /// Changes something only when status updates are not suppressed, the stored status is
        /// WaitingForApproval, and no unapproved calls remain. It then sets Running, notifies the
        /// user if one is known, and logs a lifecycle event. In every other case it returns without
        /// writing.
        /// </summary>
        private async Task ReconcileDrainedApprovalStatusAsync(
            Guid agentId,
            string userId,
            bool suppressStatusUpdates,
            AgentExecutionContext context)
        {
            if (suppressStatusUpdates)
                return;

            // The status is read from the repository, not from an in-memory agent, so the check
            // sees what was last stored.
            var currentAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
            if (currentAgent?.Status != AgentChatStatus.WaitingForApproval)
                return;

            var remainingUnapprovedCalls = await _agentRepository.GetUnapprovedToolCallsAsync(agentId);
            if (remainingUnapprovedCalls.Any())
                return;

            _traceLog.Info<AgentRunner>($"[APPROVAL] Clearing stale WaitingForApproval status for agent {agentId}; the persisted approval queue is empty.");
            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Running);
            if (!string.IsNullOrEmpty(userId))
            {
                await SendAgentStatusNotificationAsync(agentId, "Running", userId);
            }

            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context?.RunId,
                SessionId = context?.SessionId,
                UserId = userId,
                ParentAgentId = currentAgent.ParentAgentId,
                EventType = "lifecycle",
                Stage = "approval-status-reconciled",
                Status = AgentChatStatus.Running.ToString(),
                Source = $"{nameof(AgentRunner)}.{nameof(ReconcileDrainedApprovalStatusAsync)}",
                Summary = "Cleared stale WaitingForApproval status after the persisted approval queue drained"
            });
        }

        /// <summary>
        /// Resumes an agent that was waiting for tool call approval.
        /// This method should be called after tool calls have been approved or rejected.
        /// </summary>
        public async Task ResumeAsync(
            Models.Agent agent,
            AgentProfile profile,
            AiModel aiModel,
            AgentExecutionContext context,
            Func<EditorAiResponse, Task> callback,
            CancellationToken cancellationToken = default)
        {
            // All four are required; callback may be null and the token may be left at its
            // default.
            if (agent == null)
                throw new ArgumentNullException(nameof(agent));
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            if (aiModel == null)
                throw new ArgumentNullException(nameof(aiModel));
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            _traceLog.Info<AgentRunner>($"[RESUME] Starting resume for agent {agent.Id}");

            var agentId = agent.Id;
            // This runs before approved calls are read or executed.
            await CloseUnknownOutcomesAsync(agentId);

            // Step 1: Execute any approved but not yet executed tool calls
            var pendingApproved = await _agentRepository.GetPendingApprovedToolCallsAsync(agentId);
            _traceLog.Info<AgentRunner>($"[RESUME] Found {pendingApproved.Count} approved but not yet executed tool calls");

            // The same AgentFunctions instance executes the approved calls and is used for the
            // approval check on the calls that remain.
            var allAvailableTools = await GetToolsForModeAsync(profile, context.Mode, agent, context);
            var agentFunctions = _agentFunctionsFactory.Create(
                allAvailableTools,
                _inMemoryApprovalService);
            // The session is null when the service provider, the EditSessions service or a session
            // for the id is missing, and null is passed on.
            var resumeSession = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider
                ?.GetService<Ixrovik.Operations.EditSessions>()
                ?.GetSessionIfExists(context.SessionId);
            // Each stream message is forwarded to the callback with State set to the message
            // type's name. Without a callback, stream messages are dropped.
            var functionCallContext = Ixrovik.Ai.AgentFunctionCallContext.CreateForRun(
                agent,
                profile,
                context,
                resumeSession,
                async streamMessage =>
                {
                    if (callback != null)
                    {
                        await callback(new EditorAiResponse
                        {
                            State = streamMessage.Type.ToString(),
                            StreamMessage = streamMessage
                        });
                    }
                });

            // Execute approved tool calls if any exist
            if (pendingApproved.Any())
            {
                // Approved calls run oldest first by CreatedDate.
                await _toolCallProcessor.ExecuteApprovedToolCallsAsync(pendingApproved.OrderBy(toolCall => toolCall.CreatedDate).ToList(), agentFunctions, functionCallContext, callback);
            }

            // Step 2: Check if ALL tool calls have been resolved (approved or rejected)
            // Only continue execution if there are no remaining unapproved tool calls
            var unapprovedToolCalls = await GetBlockingUnapprovedToolCallsAsync(
                agentId,
                context.Mode,
                agentFunctions,
                functionCallContext,
                callback);
            _traceLog.Info<AgentRunner>($"[RESUME] Found {unapprovedToolCalls.Count} unapproved tool calls still pending");

            // When blocking calls remain, the callback gets a WaitingForApproval state with an
            // empty message list and the method returns. The loop does not restart, and no status
            // is written here.
            if (unapprovedToolCalls.Any())
            {
                _traceLog.Info<AgentRunner>($"[RESUME] Agent {agentId} still has unapproved tool calls - not resuming tool calling loop");
                if (callback != null)
                {
                    await callback(new EditorAiResponse
                    {
                        State = "WaitingForApproval",
                        Messages = new List<Ixrovik.Ai.Clients.ChatMessage>()
                    });
                }
                return;
            }

            _traceLog.Info<AgentRunner>($"[RESUME] All tool calls resolved (approved/rejected)");

            // The agent is reloaded after execution so the status checks below see the stored
            // state; project properties are then refreshed into the reloaded context.
            agent = await _agentRepository.GetAgentAsync(agentId, false, true);
            await RefreshProjectPropertiesContextAsync(agent);

            _traceLog.Info<AgentRunner>($"[RESUME] Reloaded agent {agentId}, current status: {agent?.Status}");

            var resumeTodoList = GetTodoListFromContext(agent);
            var shouldResumeManagedTodos = ManagedTodoMode.HasPendingItems(resumeTodoList)
                && ManagedTodoMode.ShouldEnterAfterRun(profile?.ManagedTodoInstructions, resumeTodoList);

            // If no approved tool calls were executed, this might be resuming after rejection
            // In this case, we still need to call ExecuteAsync to let the agent respond to the rejection
            if (!pendingApproved.Any())
            {
                // Check if the agent was waiting for approval - if so, we should continue to process rejections
                if (agent?.Status == AgentChatStatus.WaitingForApproval)
                {
                    // With no approved call executed and status WaitingForApproval, control falls
                    // through to the final block, so the agent can answer the rejections.
                    _traceLog.Info<AgentRunner>("[RESUME] No approved tool calls executed, but agent was waiting for approval - continuing execution to process rejections");
                    // Fall through to continue execution
                }
                else if (agent?.Status == AgentChatStatus.CostLimitReached)
                {
                    // Check if there are unexecuted approved tool calls awaiting AI response
                    // If there are executed tool calls without assistant responses, we SHOULD continue
                    // The cost limit was just extended or user is retrying, so we should proceed
                    var hasAwaitingResponse = await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(agentId);

                    if (hasAwaitingResponse)
                    {
                        _traceLog.Info<AgentRunner>("[RESUME] Agent was at cost limit and has executed tool calls awaiting response - continuing execution");
                        // Fall through to continue execution
                    }
                    else if (await _agentRepository.HasUnansweredUserPromptAsync(agentId))
                    {
                        // Nothing was executed above when this reaches here: the previous run was stopped at
                        // the cost limit, and a prompt arrived after it stopped. Leaving it would abandon
                        // that prompt.
                        _traceLog.Info<AgentRunner>("[RESUME] Agent was at cost limit before answering its latest prompt - continuing execution");
                        // This is the same continuation call as the one at the end, made here and
                        // followed by a return.
                        await ExecuteAsync(
                            agent, profile, aiModel, context,
                            null, callback, cancellationToken,
                            false, false, false, false);
                        _traceLog.Info<AgentRunner>($"[RESUME] ExecuteAsync returned for agent {agentId}");
                        return;
                    }
                    else if (shouldResumeManagedTodos)
                    {
                        _traceLog.Info<AgentRunner>("[RESUME] Cost limit was extended with managed todos pending - resuming managed todo mode");
                        await ExecuteManagedTodoModeAsync(agent, profile, aiModel, context, callback, cancellationToken);
                        return;
                    }
                    else
                    {
                        // Update status to completed
                        _traceLog.Info<AgentRunner>("[RESUME] Agent was at cost limit but has no pending work - updating status to Completed");
                        // Completed is written and announced only when a user id is known; without
                        // one the method returns with the status unchanged.
                        if (!string.IsNullOrEmpty(context.UserId))
                        {
                            var currentAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
                            // A Closed status read at this point is left as it is, and no
                            // notification is sent.
                            if (currentAgent?.Status == AgentChatStatus.Closed)
                            {
                                // Respect user close decision: once closed, background completion state updates are suppressed.
                                return;
                            }

                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Completed);
                            await SendAgentStatusNotificationAsync(agentId, "Completed", context.UserId);
                        }
                        return;
                    }
                }
                else
                {
                    if (shouldResumeManagedTodos)
                    {
                        _traceLog.Info<AgentRunner>("[RESUME] No tool calls were executed but managed todos remain - resuming managed todo mode");
                        await ExecuteManagedTodoModeAsync(agent, profile, aiModel, context, callback, cancellationToken);
                        return;
                    }

                    // Agent is running but no tool calls were executed - this means the agent
                    // was about to respond but didn't need approval, so it should be considered complete
                    _traceLog.Info<AgentRunner>("[RESUME] No tool calls were executed - agent appears to be already complete");

                    // Update agent status to completed if it's not already
                    if (agent?.Status != AgentChatStatus.Completed && !string.IsNullOrEmpty(context.UserId))
                    {
                        // An agent already Closed keeps that status; the status write and
                        // notification are skipped.
                        if (agent?.Status == AgentChatStatus.Closed)
                        {
                            // Respect user close decision: once closed, background completion state updates are suppressed.
                            return;
                        }

                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Completed);
                        await SendAgentStatusNotificationAsync(agentId, "Completed", context.UserId);
                    }
                    return;
                }
            }

            // Reached when approved calls were executed, when the status was WaitingForApproval,
            // or when the cost limit was reached with executed calls awaiting a response.
            if (shouldResumeManagedTodos)
            {
                _traceLog.Info<AgentRunner>("[RESUME] Resuming in managed todo mode");
                await ExecuteManagedTodoModeAsync(agent, profile, aiModel, context, callback, cancellationToken);
            }
            else
            {
                // Continue execution - call ExecuteAsync with null prompt
                // Pass null for directPrompt to indicate this is a resume, not a new prompt
                _traceLog.Info<AgentRunner>($"[RESUME] Calling ExecuteAsync with null prompt to continue agent execution");
                await ExecuteAsync(
                    agent, profile, aiModel, context,
                    null, callback, cancellationToken,
                    false, false, false, false);
                _traceLog.Info<AgentRunner>($"[RESUME] ExecuteAsync returned for agent {agentId}");
            }
        }

        /// <summary>
        /// Forwards to the notification service; callers skip it when no user id is known.
        /// </summary>
        private async Task SendAgentStatusNotificationAsync(Guid agentId, string status, string userId)
        {
            await _agentNotificationService.SendAgentStatusNotificationAsync(agentId, status, userId);
        }

        /// <summary>
        /// Persists through the message persistence service, then logs a "persisted" message event
        /// with the returned id.
        /// </summary>
        private async Task<Guid> PersistSingleAssistantMessageAsync(
            Guid agentId,
            Ixrovik.Ai.Clients.ChatMessage message,
            Ixrovik.Ai.Clients.FunctionCallContext functionCallContext,
            string userId,
            string model,
            DateTime startTime,
            CostTracker costTracker,
            Ixrovik.Ai.AiModel aiModel = null,
            Guid? preGeneratedMessageId = null,
            Ixrovik.Services.TokenCostBreakdown precomputedBreakdown = null)
        {
            var messageId = await _messagePersistenceService.PersistSingleAssistantMessageAsync(
                agentId,
                message,
                functionCallContext,
                userId,
                model,
                startTime,
                costTracker,
                aiModel,
                preGeneratedMessageId,
                precomputedBreakdown);

            // Run id, session id and parent agent id are filled only when functionCallContext is
            // an AgentFunctionCallContext; otherwise they are null.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = (functionCallContext as Ixrovik.Ai.AgentFunctionCallContext)?.RunId,
                SessionId = (functionCallContext as Ixrovik.Ai.AgentFunctionCallContext)?.Session?.SessionId,
                UserId = userId,
                ParentAgentId = (functionCallContext as Ixrovik.Ai.AgentFunctionCallContext)?.Agent?.ParentAgentId,
                MessageId = messageId,
                EventType = "message",
                Stage = "persisted",
                Status = "completed",
                Source = $"{nameof(AgentRunner)}.{nameof(PersistSingleAssistantMessageAsync)}",
                Summary = "Assistant message persisted",
                Payload = new { messageId, contentLength = message?.Content?.ToString()?.Length ?? 0, toolCallCount = message?.tool_calls?.Count ?? 0, finalRequestId = true }
            });

            // The logged event and the caller both use this same id.
            return messageId;
        }

        /// <summary>
        /// Refreshes the project properties in the agent's context from the database.
        /// This ensures the agent and mobile clients see the most up-to-date project properties.
        /// </summary>
        private async Task RefreshProjectPropertiesContextAsync(Ixrovik.Models.Agent agent)
        {
            // Without a task service or an agent context there is nothing to refresh, and the
            // method returns quietly.
            if (_taskService == null || agent?.Context == null)
            {
                return;
            }

            try
            {
                // Try to get project ID from the column first, then fall back to context data
                Guid? projectId = agent.ProjectId;
                // The ProjectId column is used first; the "projectId" entry in AdditionalData is
                // read only when the column has no value.
                if (!projectId.HasValue)
                {
                    projectId = TryReadProjectIdFromContext(agent.Context);
                }

                // Guid.Empty counts as having no project, and the context is left untouched.
                if (!projectId.HasValue || projectId.Value == Guid.Empty)
                {
                    return;
                }

                // Load fresh project properties from the database
                var freshProperties = await _taskService.GetProjectPropertiesAsync(projectId.Value);

                // Update the context data with fresh properties
                agent.Context.AdditionalData = agent.Context.AdditionalData ?? new Dictionary<string, object>();
                // A null result is stored as an empty list, so this key never holds null after a
                // successful refresh.
                agent.Context.AdditionalData["projectProperties"] = freshProperties ?? new List<ProjectProperty>();
                // The by-key entry is built from the same fetched result, so both keys describe
                // the same load. If this step throws after the list was written, the list is
                // already updated.
                agent.Context.AdditionalData["projectPropertiesByKey"] = await BuildProjectPropertiesByKeyAsync(freshProperties);
            }
            catch (Exception ex)
            {
                // Log but don't fail - project properties are supplementary
                _traceLog.Warn<AgentRunner>($"Failed to refresh project properties context for agent {agent?.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts a boxed Guid, or any value whose ToString text parses as a Guid. Example: the
        /// string "not-a-guid" returns null, as do a missing key and a null value.
        /// </summary>
        private static Guid? TryReadProjectIdFromContext(AgentContextData context)
        {
            var additionalData = context?.AdditionalData;
            if (additionalData == null || !additionalData.TryGetValue("projectId", out var value) || value == null)
            {
                return null;
            }

            if (value is Guid guid)
            {
                return guid;
            }

            return Guid.TryParse(value.ToString(), out var parsed) ? parsed : null;
        }
    }
}
