/*
 * Runs one agent's conversation with a model as a loop of turns. Each turn may compress the
 * history when context use nears the model's window, checks a stored cost limit, rebuilds the tool
 * set, sends the messages and handles the reply. A reply with tool calls is persisted and passed
 * to the tool call processor. After that the agent is reloaded and the message list is rebuilt.
 * Transient provider errors are retried up to three times, and other errors end the run with an
 * Error status. Cost and token totals start from the stored agent and are reported through the
 * optional callback. Background tasks from tool processing are awaited before the final state is
 * reported.
 */
using Ixrovik.Agents.Exceptions;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Helpers;
using Ixrovik.Ai.Schema;
using Ixrovik.Ai.Services;
using Ixrovik.Ai.Threading;
using Ixrovik.DataModels.AgentChat;
using Ixrovik.DataModels.AgentChat.CustomFields;
using Ixrovik.DataModels.AiApiTool;
using Ixrovik.DataModels.AiApiTool.PromptResponseFields;
using Ixrovik.DataModels.AiModels;
using Ixrovik.DataModels.AiModels.AiApiToolTypes;
using Ixrovik.DataModels.AiModels.AiModelFields;
using Ixrovik.DataModels.AiModels.AiModelTypes;
using Ixrovik.DataModels.AiModels.CustomFields;
using Ixrovik.Search.Models;
using Ixrovik.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Sitecore.Data.Fields;
using Sitecore.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace  Ixrovik.Agents;

public partial class AgentRunner
{
    /// <summary>
    /// Runs until the model stops asking for tools, a limit is hit, approval is needed, an error
    /// occurs or cancellation is requested. Cancellation is observed at the start of a turn and
    /// ends with an OperationCanceledException after the final callback. The messages and functions
    /// parameters are reassigned inside the loop. After a rebuild, appends go to whatever list
    /// MergeEphemeralToolContent returned, which need not be the caller's list.
    /// </summary>
    private async Task RunToolCallingLoopAsync(
        Guid agentId,
        IProfile profile,
        List<ChatMessage> messages,
        IAgentFunctions functions,
        IAgentExecutionContext context,
        IFunctionCallContext functionCallContext,
        bool useManagedTodoMode,
        Func<Ixrovik.Ai.EditorAiResponse, Task>? callback,
        IChatGptClient chatGptClient,
        AiModel? aiModel,
        string model,
        int? maxTokens,
        bool forceJsonResponse,
        bool stream,
        Agent? agent,
        string? userId,
        bool suppressStatusUpdates,
        CancellationToken cancellationToken)
    {
        // Source tag attached to every persistent log event and diagnostics note written by this
        // loop.
        const string logSource = "AgentRunner.ExecuteToolCallingLoopAsync";
        // With the check retryCount > maxRetryAttempts, up to three retries happen in a row. A
        // fourth consecutive transient error is handled as a terminal error.
        const int maxRetryAttempts = 3;
        // The limit is checked at the start of a turn, so the loop breaks before a fourth model
        // request once three consecutive replies had no tool calls.
        const int maxIterationsWithoutToolCalls = 3;

        // Reset to zero after any reply without an error, so this counts only consecutive
        // transient failures.
        int retryCount = 0;
        int iterationsWithoutToolCalls = 0;
        // Cumulative across all turns of this run and compared against the profile's tool call
        // limit. The count is not reset per turn.
        int totalToolCalls = 0;
        // Holds only the messages produced during this run and is sent in every callback. The
        // messages list is the full prompt sent to the model.
        var responseMessages = new List<ChatMessage>();
        // Passed into each prompt execution, and its PreviousContentLength is updated after every
        // successful reply.
        var contentTracker = new ContentTracker();
        var costTracker = new CostTracker();
        // Filled by the tool call processor with long-running work and awaited only on the normal
        // exit path after the loop.
        var asyncTasks = new List<Task>();
        int turn = 0;
        bool cancelled = false;
        bool continueLoop = false;
        DateTime startTime = DateTime.UtcNow;
        // Keyed by the assistant message Id, which is the message count at creation. It stops the
        // same assistant message from being persisted and costed twice.
        var persistedMessageIds = new HashSet<int>();
        // -1 when there is no agent. The cache control service receives it each turn and may
        // return a new marker.
        int cacheMarkerIndex = agent?.CacheMarkerMessageIndex ?? -1;

        // Seeding the tracker with the agent's stored lifetime totals means the cost-limit
        // comparisons below measure the agent's whole spend, not just this run.
        if (agent != null)
        {
            costTracker.TotalCost = agent.TotalCost;
            costTracker.InputCost = agent.TotalInputTokenCost;
            costTracker.OutputCost = agent.TotalOutputTokenCost;
            costTracker.CachedCost = agent.TotalCachedInputTokenCost;
            costTracker.CacheWriteCost = agent.TotalCacheWriteTokenCost;
            costTracker.ImageCost = agent.TotalImageCost;
            costTracker.InputTokens = agent.TotalInputTokens;
            costTracker.OutputTokens = agent.TotalOutputTokens;
            costTracker.CachedTokens = agent.TotalCachedInputTokens;
            costTracker.CacheWriteTokens = agent.TotalCacheWriteTokens;
            costTracker.TotalTokens = agent.TotalTokensUsed;
        }

        // Kept outside the loop so the final callback can report the reasoning of the last reply.
        GptResponse? lastResponse = null;
        // Null when there is no agent, which skips the compression check until the first reply
        // sets it.
        int? contextUsedTokens = agent?.ContextUsedTokens;

        // In this do-while, a continue statement jumps straight to the while(continueLoop) test.
        // The retry path sets continueLoop to true before continuing for this reason.
        do
        {
            // Sets cancelled instead of throwing here, so background tasks are still awaited and
            // the final callback reports "stopped" before the exception is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            turn++;

            // The counter is incremented on turns without tool calls and reset on turns with them.
            if (iterationsWithoutToolCalls >= maxIterationsWithoutToolCalls)
            {
                _traceLog.Warn<AgentRunner>($"Agent {agentId} completed {iterationsWithoutToolCalls} consecutive iterations without tool calls. Stopping.");
                break;
            }

            // Compression needs both a declared context window on the model and a known usage
            // figure from the stored agent or the last reply.
            if (aiModel?.MaxContextWindowTokens.HasValue == true && contextUsedTokens.HasValue)
            {
                try
                {
                    // The agent is re-read so that compression is skipped when the stored agent
                    // already carries a compression marker.
                    Agent? currentAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
                    if (currentAgent != null && !currentAgent.CompressionMarkerIndex.HasValue)
                    {
                        int maxContextWindow = aiModel!.MaxContextWindowTokens!.Value;
                        // For example, 180000 used tokens against a 200000 window gives 90.0%,
                        // which meets the threshold and triggers compression.
                        double usagePercent = contextUsedTokens.Value * 100d / maxContextWindow;

                        if (usagePercent >= 90d)
                        {
                            _traceLog.Info<AgentRunner>($"[COMPRESSION] Context usage at {usagePercent:F1}% ({contextUsedTokens.Value}/{maxContextWindow} tokens) - triggering compression for agent {agentId}");

                            // System messages are excluded, so the marker index counts only
                            // non-system messages, not positions in the messages list.
                            List<ChatMessage> nonSystemMessages = messages.Where(m => m.Role != "system").ToList();
                            // The cast truncates. 20 non-system messages give 15 to compress, and
                            // 1 message gives 0, which skips compression.
                            int compressCount = (int)(nonSystemMessages.Count * 0.75);

                            // Both bounds together need at least two non-system messages. For
                            // example, 2 × 0.75 = 1.5 truncates to 1, and the upper bound keeps at
                            // least the newest message uncompressed.
                            if (compressCount > 0 && compressCount < nonSystemMessages.Count)
                            {
                                int markerIndex = compressCount;
                                List<ChatMessage> messagesToCompress = nonSystemMessages.Take(markerIndex).ToList();

                                if (messagesToCompress.Count > 0)
                                {
                                    // The summary comes from the model client used by the loop, so
                                    // compression consumes a model call of its own.
                                    string summary = await _conversationCompressor.CompressMessagesAsync(agentId, messagesToCompress, chatGptClient, aiModel, cancellationToken);

                                    // An empty or whitespace summary leaves the agent unchanged
                                    // and the turn continues with the full history.
                                    if (!string.IsNullOrWhiteSpace(summary))
                                    {
                                        // The marker and summary are stored first, and the agent
                                        // is then reloaded so the message builder works from the
                                        // compressed state.
                                        await _agentRepository.UpdateAgentCompressionAsync(agentId, markerIndex, summary);
                                        _traceLog.Info<AgentRunner>($"[COMPRESSION] Successfully compressed {messagesToCompress.Count} messages, marker at index {markerIndex} for agent {agentId}");

                                        Agent? compressedAgent = await _agentRepository.GetAgentAsync(agentId, false, true);
                                        if (compressedAgent != null)
                                        {
                                            agent = compressedAgent;
                                            // The cache marker is taken from the reloaded agent
                                            // because compression changes which messages exist and
                                            // where they sit.
                                            cacheMarkerIndex = compressedAgent.CacheMarkerMessageIndex;

                                            // Rebuilding from stored state drops the compressed
                                            // messages. The merge then carries over ephemeral tool
                                            // content from the current in-memory list.
                                            List<ChatMessage> rebuiltMessages = await _messageBuilder.BuildMessagesAsync(compressedAgent, context, profile, useManagedTodoMode, context.SkipInteractiveInstructions, context.SystemPromptOverride);
                                            messages = MergeEphemeralToolContent(messages, rebuiltMessages);
                                            _traceLog.Info<AgentRunner>($"[COMPRESSION] Rebuilt messages, new count: {messages.Count} for agent {agentId}");
                                        }
                                    }
                                    else
                                    {
                                        _traceLog.Warn<AgentRunner>($"[COMPRESSION] Compression returned empty summary for agent {agentId}, continuing without compression");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during the check or the compression is logged, and the turn
                    // proceeds with the uncompressed history.
                    _traceLog.Error<AgentRunner>($"[COMPRESSION] Error checking/applying compression for agent {agentId}: {ex.Message}", ex);
                }
            }

            try
            {
                // The limit is read fresh each turn, so a limit changed while the agent runs takes
                // effect. This pre-call check stops on >=, so a limit of 5.00 with a total of
                // exactly 5.00 stops here.
                Agent? costAgent = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (costAgent != null && costAgent.CostLimit.HasValue)
                {
                    decimal currentCost = costTracker.TotalCost;
                    if (currentCost >= costAgent.CostLimit.Value)
                    {
                        _traceLog.Warn<AgentRunner>($"[COST LIMIT] Cost limit of ${costAgent.CostLimit.Value:F4} reached (current: ${currentCost:F4}) - stopping before next API call");
                        // The status is set with no message, and a persistent lifecycle event
                        // records the limit and the current cost.
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.CostLimitReached, null);

                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = agentId,
                            RunId = context.RunId,
                            SessionId = context.SessionId,
                            UserId = context.UserId,
                            ParentAgentId = agent?.ParentAgentId,
                            EventType = "lifecycle",
                            Stage = "cost-limit-reached",
                            Status = AgentChatStatus.CostLimitReached.ToString(),
                            Source = logSource,
                            Summary = "Cost limit reached before model request",
                            Success = false,
                            Error = $"Current cost: {currentCost:F4}",
                            Metadata = new
                            {
                                CostLimit = costAgent.CostLimit.Value,
                                CurrentCost = currentCost
                            }
                        });

                        // The callback gets the full cost and token totals plus context figures,
                        // so the UI can show why the run stopped.
                        if (callback != null)
                        {
                            await callback(new EditorAiResponse
                            {
                                Messages = responseMessages,
                                Reasoning = lastResponse?.Reasoning,
                                ReasoningDetails = lastResponse?.ReasoningDetails,
                                State = "CostLimitReached",
                                TotalCost = costTracker.TotalCost,
                                TotalInputTokenCost = costTracker.InputCost,
                                TotalOutputTokenCost = costTracker.OutputCost,
                                TotalCachedTokenCost = costTracker.CachedCost,
                                TotalCacheWriteTokenCost = costTracker.CacheWriteCost,
                                TotalImageCost = costTracker.ImageCost,
                                TotalTokens = costTracker.TotalTokens,
                                TotalInputTokens = costTracker.InputTokens,
                                TotalOutputTokens = costTracker.OutputTokens,
                                TotalCachedTokens = costTracker.CachedTokens,
                                TotalCacheWriteTokens = costTracker.CacheWriteTokens,
                                ContextWindow = aiModel?.MaxContextWindowTokens,
                                ContextUsed = contextUsedTokens
                            });
                        }

                        // Returning here skips waiting for background tasks and the final callback
                        // below, and no cancellation exception is raised.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the limit cannot be read, the model call still goes ahead.
                _traceLog.Error<AgentRunner>($"Error checking cost limit before API call: {ex.Message}", ex);
            }

            // The agent held by the function call context is preferred, because it is refreshed
            // after each tool turn. Otherwise the loop's local agent is used.
            Agent? toolsAgent = (functionCallContext as AgentFunctionCallContext)?.Agent ?? agent;
            var toolMap = await GetToolsForModeAsync(profile, context.Mode, toolsAgent);
            // The tool map and function set are rebuilt every turn, so mode or agent changes since
            // the last turn change the tools offered. The functions argument passed in is
            // overwritten.
            functions = _agentFunctionsFactory.Create(toolMap, _inMemoryApprovalService);

            // Id is the current message count, which is the position this message takes when
            // appended below. For example, 12 messages give Id 12. The same Id keys
            // persistedMessageIds and GetAssistantMessageId.
            var assistantMessage = new ChatMessage
            {
                Id = messages.Count,
                Role = "assistant"
            };

            // Caching is applied to the messages before the request, and the possibly moved marker
            // is returned. The new marker is stored only after a reply arrives.
            int newCacheMarkerIndex = _cacheControlService.ApplyCachingToMessages(messages, aiModel, 300, cacheMarkerIndex);

            // Logs the request with counts only, and no message content, before the model is
            // called.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context.RunId,
                SessionId = context.SessionId,
                UserId = context.UserId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "model",
                Stage = "request",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = logSource,
                Summary = $"Sending model request to {model}",
                Payload = new
                {
                    Model = model,
                    MessageCount = messages?.Count ?? 0,
                    ToolCount = toolMap?.Count ?? 0,
                    MaxTokens = maxTokens,
                    ForceJsonResponse = forceJsonResponse,
                    Stream = stream
                }
            });

            // The callback, trackers and function call context are passed through so the prompt
            // execution can stream partial output and record usage while the request runs.
            lastResponse = await ExecutePromptAsync(
                agentId,
                messages,
                functions,
                assistantMessage,
                callback,
                functionCallContext,
                contentTracker,
                costTracker,
                chatGptClient,
                aiModel,
                model,
                maxTokens,
                forceJsonResponse,
                stream,
                cancellationToken,
                agent,
                profile);

            // Usage, reasoning and tool calls are copied onto the assistant message, because the
            // persistence and cost breakdown below read them from the message.
            assistantMessage.NumInputTokens = lastResponse.NumInputTokens;
            assistantMessage.NumOutputTokens = lastResponse.NumOutputTokens;
            assistantMessage.NumCachedTokens = lastResponse.NumCachedTokens;
            assistantMessage.Reasoning = lastResponse.Reasoning;
            assistantMessage.ReasoningDetails = lastResponse.ReasoningDetails;
            assistantMessage.tool_calls = lastResponse.ToolCalls;

            // Context use is input + cached + cache-creation tokens, with output excluded. For
            // example, 1000 + 5000 + 200 = 6200. This figure feeds the next turn's compression
            // check and is stored on the agent.
            contextUsedTokens = lastResponse.NumInputTokens + lastResponse.NumCachedTokens + lastResponse.NumCacheCreationTokens;
            await _agentRepository.UpdateAgentContextUsedAsync(agentId, contextUsedTokens);
            _cacheControlService.UpdateTokenCounts(
                lastResponse.NumInputTokens + lastResponse.NumCachedTokens + lastResponse.NumCacheCreationTokens,
                lastResponse.NumCachedTokens);

            // The marker is persisted only when the caching step actually moved it.
            if (newCacheMarkerIndex != cacheMarkerIndex)
            {
                await _agentRepository.UpdateAgentCacheMarkerAsync(agentId, newCacheMarkerIndex);
                cacheMarkerIndex = newCacheMarkerIndex;
            }

            // Stage and Success are derived from whether the reply carries an error string. Failed
            // replies are logged before retry or termination is decided.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context.RunId,
                SessionId = context.SessionId,
                UserId = context.UserId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "model",
                Stage = string.IsNullOrWhiteSpace(lastResponse?.Error) ? "response" : "failed",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = logSource,
                Summary = string.IsNullOrWhiteSpace(lastResponse?.Error) ? "Model response received" : "Model response returned an error",
                Result = new
                {
                    FinishReason = lastResponse?.FinishReason,
                    HasToolCalls = lastResponse?.ToolCalls?.Any() ?? false,
                    HasContent = !string.IsNullOrEmpty(lastResponse?.Content),
                    NumInputTokens = lastResponse?.NumInputTokens,
                    NumOutputTokens = lastResponse?.NumOutputTokens,
                    NumCachedTokens = lastResponse?.NumCachedTokens,
                    NumCacheCreationTokens = lastResponse?.NumCacheCreationTokens
                },
                Success = string.IsNullOrWhiteSpace(lastResponse?.Error),
                Error = lastResponse?.Error
            });

            // This check uses a strict >, unlike the pre-call >=. The flag defers the stop until
            // the reply has been persisted and any tool calls processed.
            bool costLimitExceeded = false;
            try
            {
                Agent? agentAfterCall = await _agentRepository.GetAgentAsync(agentId, false, false);
                if (agentAfterCall != null && agentAfterCall.CostLimit.HasValue)
                {
                    decimal costAfterCall = costTracker.TotalCost;
                    if (costAfterCall > agentAfterCall.CostLimit.Value)
                    {
                        costLimitExceeded = true;
                        string costLimitMessage = $"Cost limit of ${agentAfterCall.CostLimit.Value:F4} exceeded. Current cost: ${costAfterCall:F4}";
                        _traceLog.Warn<AgentRunner>($"[COST LIMIT] {costLimitMessage} for agent {agentId} - will persist this message and then stop");
                    }
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentRunner>($"Error checking cost limit after API call: {ex.Message}", ex);
            }

            // The retry policy classifies the error string. Transient errors retry the turn
            // without adding the failed assistant message to messages.
            if (AgentRetryPolicy.ShouldRetryResponseError(lastResponse!.Error))
            {
                retryCount++;
                // The delay depends on both the error and the attempt number, so later attempts
                // can wait differently.
                int delayMs = AgentRetryPolicy.GetDelayBeforeRetryMs(lastResponse.Error, retryCount);
                string errorKind = AgentRetryPolicy.IsTimeoutResponseError(lastResponse.Error)
                    ? "request timeout"
                    : AgentRetryPolicy.IsCorruptedThoughtSignatureError(lastResponse.Error)
                        ? "corrupted thought signature"
                        : "server error";

                _traceLog.Warn<AgentRunner>($"Transient AI {errorKind} for agent {agentId} on turn {turn}");

                // Once retries are used up, no continue happens, and execution falls through to
                // the error handling below with the last error.
                if (retryCount > maxRetryAttempts)
                {
                    _traceLog.Error<AgentRunner>($"Max retry attempts reached after transient AI {errorKind}. Treating the last provider error as terminal.");
                }
                else
                {
                    // A diagnostics note is recorded per retry, showing the attempt number against
                    // the maximum.
                    AgentRunDiagnosticsStore.RecordNote(agentId, logSource, $"Retrying transient AI error '{lastResponse.Error}' ({retryCount}/{maxRetryAttempts})");
                    _traceLog.Info<AgentRunner>($"Retrying transient AI error '{lastResponse.Error}' (attempt {retryCount}/{maxRetryAttempts})");

                    if (delayMs > 0)
                    {
                        _traceLog.Info<AgentRunner>($"Waiting {delayMs}ms before retrying transient AI error '{lastResponse.Error}'");
                        // The delay observes the token, so cancellation during the wait ends the
                        // method with the exception from Task.Delay.
                        await Task.Delay(delayMs, cancellationToken);
                    }

                    // Setting continueLoop is what lets the while condition run the next turn. The
                    // turn counter still increments for the retry.
                    continueLoop = true;
                    continue;
                }
            }

            // A provider-side cancellation is thrown at once, skipping the background task wait
            // and the final callback.
            if (string.Equals(lastResponse.Error, "request_cancelled", StringComparison.OrdinalIgnoreCase))
            {
                _traceLog.Info<AgentRunner>($"Agent execution cancelled for {agentId} while awaiting provider response");
                throw new OperationCanceledException("Agent execution was cancelled by user request", cancellationToken);
            }

            // Reached for non-transient errors and for transient ones past the retry limit. The
            // error text becomes the assistant content only in responseMessages.
            if (!string.IsNullOrEmpty(lastResponse.Error))
            {
                _traceLog.Error<AgentRunner>($"Agent execution error for {agentId}: {lastResponse.Error}");
                AgentRunDiagnosticsStore.RecordNote(agentId, logSource, $"AI client returned response.Error={lastResponse.Error}");

                assistantMessage.Content = lastResponse.Error;
                responseMessages.Add(assistantMessage);

                // Only this status update and notification are gated by suppressStatusUpdates. A
                // failure in either is logged and does not stop the callback.
                if (!suppressStatusUpdates)
                {
                    try
                    {
                        await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, lastResponse.Error);
                        if (!string.IsNullOrEmpty(userId))
                        {
                            await SendAgentStatusNotificationAsync(agentId, "Error", userId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentRunner>($"Failed to update agent status to Error: {ex.Message}");
                    }
                }

                if (callback != null)
                {
                    await callback(new EditorAiResponse
                    {
                        State = "Error",
                        ErrorMessage = lastResponse.Error,
                        Messages = responseMessages
                    });
                }

                // Returns without awaiting background tasks or sending the finished callback,
                // since the Error callback above is the last report.
                return;
            }

            // A successful reply clears the retry count, so a later transient error again gets the
            // full three retries.
            retryCount = 0;

            // The sanitized content is what gets appended to the prompt history and persisted.
            string? sanitizedContent = AgentMessageSanitizer.SanitizeAssistantContent(lastResponse.Content, profile);
            assistantMessage.Content = sanitizedContent;
            messages.Add(assistantMessage);
            responseMessages.Add(assistantMessage);
            // Records the length of this turn's content, for use by the content tracker on the
            // next prompt.
            contentTracker.PreviousContentLength = sanitizedContent?.Length ?? 0;

            if (!string.IsNullOrEmpty(sanitizedContent))
            {
                // Prune commands found in the assistant text yield tool call ids, and those calls
                // are then altered in the in-memory messages.
                HashSet<string> prunedToolCallIds = await ProcessPruneCommandsAsync(agentId, sanitizedContent);
                if (prunedToolCallIds.Count > 0)
                {
                    ApplyPrunedToolCalls(messages, prunedToolCallIds);
                }
            }

            if (lastResponse.ToolCalls != null && lastResponse.ToolCalls.Any())
            {
                // Falls back to the class default when there is no profile or the profile sets no
                // limit.
                int maxToolCalls = profile?.MaxToolCalls ?? DefaultMaxToolCallsPerPrompt;
                totalToolCalls += lastResponse.ToolCalls.Count;

                // The warning window is 80% up to just below the limit. For example, a limit of 50
                // warns at totals 40 through 49.
                if (totalToolCalls >= maxToolCalls * 0.8 && totalToolCalls < maxToolCalls)
                {
                    _traceLog.Warn<AgentRunner>($"[LOOP] Agent {agentId} has made {totalToolCalls} tool calls, approaching limit of {maxToolCalls}");
                }

                // Stops only when strictly over the limit. For example, a limit of 50 stops at 51,
                // while reaching exactly 50 continues. The tool calls of this reply are not
                // executed.
                if (totalToolCalls > maxToolCalls)
                {
                    string toolCallLimitMessage = $"Maximum tool call limit of {maxToolCalls} exceeded (current: {totalToolCalls}). Stopping execution to prevent excessive API usage.";
                    _traceLog.Warn<AgentRunner>($"[LOOP] {toolCallLimitMessage} for agent {agentId}");

                    // The content is replaced with the limit message, so the persisted and
                    // reported message explains the stop.
                    assistantMessage.Content = toolCallLimitMessage;
                    responseMessages.Add(assistantMessage);

                    // The limit message is persisted only when both a user and a model name are
                    // known. A persistence failure is logged and the stop continues.
                    if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(model))
                    {
                        try
                        {
                            Guid limitMessageId = GetAssistantMessageId(agentId, assistantMessage.Id);
                            await PersistSingleAssistantMessageAsync(agentId, assistantMessage, functionCallContext, userId, model, startTime, costTracker, aiModel, limitMessageId);
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<AgentRunner>($"Error persisting tool call limit error message: {ex.Message}", ex);
                        }
                    }

                    if (!suppressStatusUpdates)
                    {
                        try
                        {
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Error, toolCallLimitMessage);
                            if (!string.IsNullOrEmpty(userId))
                            {
                                await SendAgentStatusNotificationAsync(agentId, "Error", userId);
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<AgentRunner>($"Failed to update agent status to Error: {ex.Message}");
                        }
                    }

                    if (callback != null)
                    {
                        await callback(new EditorAiResponse
                        {
                            State = "Error",
                            ErrorMessage = toolCallLimitMessage,
                            Messages = responseMessages
                        });
                    }

                    // Breaking the loop still leads to the background task wait and the final
                    // "finished" callback after the Error callback.
                    break;
                }

                // Any turn with tool calls restarts the no-tool-call count.
                iterationsWithoutToolCalls = 0;
                // Stays null when the message is not persisted here, and the processor and log
                // event then receive null.
                Guid? assistantMessageId = null;

                // The message is persisted before its tools run, so the tool call processor gets a
                // stored message id. The Id set prevents a second save of the same message.
                if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(model) && !persistedMessageIds.Contains(assistantMessage.Id))
                {
                    assistantMessageId = GetAssistantMessageId(agentId, assistantMessage.Id);
                    try
                    {
                        await PersistSingleAssistantMessageAsync(agentId, assistantMessage, functionCallContext, userId, model, startTime, costTracker, aiModel, assistantMessageId);
                        persistedMessageIds.Add(assistantMessage.Id);

                        // Cost is added to the tracker only after a successful persist, and the
                        // cost-limit checks read this tracker.
                        var costBreakdown = GetCostBreakdown(
                            lastResponse,
                            aiModel,
                            assistantMessage.NumInputTokens,
                            assistantMessage.NumOutputTokens,
                            assistantMessage.NumCachedTokens,
                            assistantMessage.NumCacheCreationTokens);

                        costTracker.TotalCost += costBreakdown.TotalCost;
                        costTracker.InputCost += costBreakdown.InputCost;
                        costTracker.OutputCost += costBreakdown.OutputCost;
                        costTracker.CachedCost += costBreakdown.CachedInputCost;
                        costTracker.CacheWriteCost += costBreakdown.CacheWriteCost;
                        costTracker.InputTokens += assistantMessage.NumInputTokens;
                        costTracker.OutputTokens += assistantMessage.NumOutputTokens;
                        costTracker.CachedTokens += assistantMessage.NumCachedTokens;
                        costTracker.CacheWriteTokens += assistantMessage.NumCacheCreationTokens;
                        // TotalTokens adds all four counts. For example, 1000 input, 300 output,
                        // 5000 cached and 200 cache-write give 6500.
                        costTracker.TotalTokens += assistantMessage.NumInputTokens + assistantMessage.NumOutputTokens + assistantMessage.NumCachedTokens + assistantMessage.NumCacheCreationTokens;

                        // Sends the full content and updated totals to the callback after
                        // persisting.
                        await SendFullContentSnapshotAsync(callback, agentId, assistantMessage, functionCallContext, costTracker);
                    }
                    catch (Exception ex)
                    {
                        // A persist or cost failure is logged, and the tool calls are still
                        // processed with whatever id was computed.
                        _traceLog.Error<AgentRunner>($"Error persisting message before tool calls: {ex.Message}", ex);
                    }
                }

                // Receives both message lists, the trackers, the callback and asyncTasks. It
                // returns true when a tool call must wait for approval.
                bool approvalNeeded = await _toolCallProcessor.ProcessToolCallsAsync(
                    agentId,
                    lastResponse.ToolCalls,
                    messages,
                    responseMessages,
                    assistantMessage,
                    functions,
                    functionCallContext,
                    callback,
                    asyncTasks,
                    costTracker,
                    assistantMessageId,
                    userId);

                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = agentId,
                    RunId = context.RunId,
                    SessionId = context.SessionId,
                    UserId = context.UserId,
                    ParentAgentId = agent?.ParentAgentId,
                    MessageId = assistantMessageId,
                    EventType = "loop",
                    Stage = "post-tool-call-processing",
                    Status = AgentExecutionStatus.Running.ToString(),
                    Source = logSource,
                    Summary = approvalNeeded
                        ? "Tool call processing paused for approval"
                        : "Tool call processing completed for current turn",
                    Payload = new
                    {
                        Turn = turn,
                        ToolCallCount = lastResponse.ToolCalls.Count,
                        ApprovalNeeded = approvalNeeded,
                        AssistantMessageId = assistantMessageId,
                        AsyncTaskCount = asyncTasks.Count
                    }
                });

                // Logs a snapshot of persisted state whose stage label tells an approval pause
                // apart from normal completion.
                await LogPersistedConversationSnapshotAsync(
                    agentId,
                    context.RunId,
                    context.SessionId,
                    context.UserId,
                    agent?.ParentAgentId,
                    logSource,
                    approvalNeeded ? "waiting-after-tool-call-processing" : "after-tool-call-processing",
                    approvalNeeded
                        ? "Persisted state after tool call processing paused for approval"
                        : "Persisted state after tool call processing");

                // Before pausing, each tool call's thought signature is written to the stored tool
                // call under the persisted message id. Calls without a signature are skipped.
                if (approvalNeeded && assistantMessageId.HasValue && assistantMessage.tool_calls != null)
                {
                    foreach (ToolCall toolCall in assistantMessage.tool_calls)
                    {
                        if (!string.IsNullOrEmpty(toolCall.Function?.ThoughtSignature))
                        {
                            await _agentRepository.UpdateToolCallAsync(
                                assistantMessageId.Value,
                                toolCall.Id,
                                null,
                                null,
                                null,
                                null,
                                toolCall.Function!.ThoughtSignature);
                        }
                    }
                }

                // An approval pause returns without awaiting background tasks or sending a final
                // callback.
                if (approvalNeeded)
                {
                    return;
                }

                try
                {
                    // The agent is reloaded after tools ran, because tools may have changed its
                    // stored state. The function call context and project properties are updated
                    // to match.
                    Agent? refreshedAgent = await _agentRepository.GetAgentAsync(agentId, false, true);
                    if (refreshedAgent != null)
                    {
                        agent = refreshedAgent;
                        (functionCallContext as AgentFunctionCallContext)!.Agent = refreshedAgent;
                        await RefreshProjectPropertiesContextAsync(agent);

                        // The prompt is rebuilt from stored state so tool results come from
                        // persistence. Ephemeral tool content is then merged from the in-memory
                        // list.
                        List<ChatMessage> rebuiltMessages = await BuildMessagesAsync(agent, context, profile, useManagedTodoMode, context.SkipInteractiveInstructions, context.SystemPromptOverride);
                        messages = MergeEphemeralToolContent(messages, rebuiltMessages);
                    }
                }
                catch (Exception ex)
                {
                    // If the rebuild fails, the loop continues with the current in-memory
                    // messages.
                    _traceLog.Error<AgentRunner>($"Error rebuilding messages after tool execution: {ex.Message}", ex);
                }

                // Tool execution adds cost to the tracker, so the limit is checked again with a
                // strict >.
                try
                {
                    Agent? agentAfterTools = await _agentRepository.GetAgentAsync(agentId, false, false);
                    if (agentAfterTools != null && agentAfterTools.CostLimit.HasValue)
                    {
                        decimal costAfterTools = costTracker.TotalCost;
                        if (costAfterTools > agentAfterTools.CostLimit.Value)
                        {
                            costLimitExceeded = true;
                            string costLimitMessage = $"Cost limit of ${agentAfterTools.CostLimit.Value:F4} exceeded after tool execution. Current cost: ${costAfterTools:F4}";
                            _traceLog.Warn<AgentRunner>($"[COST LIMIT] {costLimitMessage} for agent {agentId}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<AgentRunner>($"Error checking cost limit after tool execution: {ex.Message}", ex);
                }
            }
            else
            {
                // A reply without tool calls counts toward the three-turn stop and toward
                // ShouldContinueAgentLoop.
                iterationsWithoutToolCalls++;

                // The final answer of a turn is persisted and costed once, under the same
                // conditions as the tool-call branch.
                if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(model) && assistantMessage.Role == "assistant"
                    && !persistedMessageIds.Contains(assistantMessage.Id))
                {
                    Guid messageId = GetAssistantMessageId(agentId, assistantMessage.Id);
                    try
                    {
                        await PersistSingleAssistantMessageAsync(agentId, assistantMessage, functionCallContext, userId, model, startTime, costTracker, aiModel, messageId);
                        persistedMessageIds.Add(assistantMessage.Id);

                        var costBreakdown = GetCostBreakdown(
                            lastResponse,
                            aiModel,
                            assistantMessage.NumInputTokens,
                            assistantMessage.NumOutputTokens,
                            assistantMessage.NumCachedTokens,
                            assistantMessage.NumCacheCreationTokens);

                        costTracker.TotalCost += costBreakdown.TotalCost;
                        costTracker.InputCost += costBreakdown.InputCost;
                        costTracker.OutputCost += costBreakdown.OutputCost;
                        costTracker.CachedCost += costBreakdown.CachedInputCost;
                        costTracker.CacheWriteCost += costBreakdown.CacheWriteCost;
                        costTracker.InputTokens += assistantMessage.NumInputTokens;
                        costTracker.OutputTokens += assistantMessage.NumOutputTokens;
                        costTracker.CachedTokens += assistantMessage.NumCachedTokens;
                        costTracker.CacheWriteTokens += assistantMessage.NumCacheCreationTokens;
                        costTracker.TotalTokens += assistantMessage.NumInputTokens + assistantMessage.NumOutputTokens + assistantMessage.NumCachedTokens + assistantMessage.NumCacheCreationTokens;

                        await SendFullContentSnapshotAsync(callback, agentId, assistantMessage, functionCallContext, costTracker);
                    }
                    catch (Exception ex)
                    {
                        // A persistence failure is logged, and the loop still decides whether to
                        // continue.
                        _traceLog.Error<AgentRunner>($"Error persisting message: {ex.Message}", ex);
                    }
                }
            }

            // Set by either the post-call or the post-tool check. The status and callback come
            // after this turn's message and tool results have been handled.
            if (costLimitExceeded)
            {
                _traceLog.Info<AgentRunner>("[COST LIMIT] Stopping agent execution after exceeding cost limit");
                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.CostLimitReached, null);

                if (callback != null)
                {
                    await callback(new EditorAiResponse
                    {
                        Messages = responseMessages,
                        Reasoning = lastResponse?.Reasoning,
                        ReasoningDetails = lastResponse?.ReasoningDetails,
                        State = "CostLimitReached",
                        TotalCost = costTracker.TotalCost,
                        TotalInputTokenCost = costTracker.InputCost,
                        TotalOutputTokenCost = costTracker.OutputCost,
                        TotalCachedTokenCost = costTracker.CachedCost,
                        TotalCacheWriteTokenCost = costTracker.CacheWriteCost,
                        TotalImageCost = costTracker.ImageCost,
                        TotalTokens = costTracker.TotalTokens,
                        TotalInputTokens = costTracker.InputTokens,
                        TotalOutputTokens = costTracker.OutputTokens,
                        TotalCachedTokens = costTracker.CachedTokens,
                        TotalCacheWriteTokens = costTracker.CacheWriteTokens,
                        ContextWindow = aiModel?.MaxContextWindowTokens,
                        ContextUsed = contextUsedTokens
                    });
                }

                // The break still leads to the background task wait and the final "finished"
                // callback below.
                break;
            }

            // Whether another turn runs is decided from the reply, the retry count, which is zero
            // at this point, and the no-tool-call counter.
            continueLoop = ShouldContinueAgentLoop(lastResponse, retryCount, iterationsWithoutToolCalls);

            // Logs turn counters and the continue decision so each turn can be traced after the
            // run.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = context.RunId,
                SessionId = context.SessionId,
                UserId = context.UserId,
                ParentAgentId = agent?.ParentAgentId,
                EventType = "loop",
                Stage = "turn-complete",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = logSource,
                Summary = continueLoop
                    ? "Tool-calling loop continuing to next turn"
                    : "Tool-calling loop will stop after this turn",
                Payload = new
                {
                    Turn = turn,
                    ContinueLoop = continueLoop,
                    Cancelled = cancelled,
                    FinishReason = lastResponse?.FinishReason,
                    HasToolCalls = lastResponse?.ToolCalls?.Any() ?? false,
                    HasContent = !string.IsNullOrWhiteSpace(lastResponse?.Content),
                    IterationsWithoutToolCalls = iterationsWithoutToolCalls,
                    RetryCount = retryCount,
                    TotalToolCalls = totalToolCalls,
                    ResponseMessageCount = responseMessages.Count
                }
            });

            // A persisted snapshot is logged only on the turn where the loop decides to stop.
            if (!continueLoop)
            {
                await LogPersistedConversationSnapshotAsync(
                    agentId,
                    context.RunId,
                    context.SessionId,
                    context.UserId,
                    agent?.ParentAgentId,
                    logSource,
                    "loop-exit",
                    "Persisted state when the tool-calling loop decided to stop");
            }
        }
        while (continueLoop);

        // The callback first reports a waiting state, because awaiting background tasks may take a
        // long time.
        if (asyncTasks.Any())
        {
            if (callback != null)
            {
                await callback(new EditorAiResponse
                {
                    Messages = responseMessages,
                    State = "completing long running tasks"
                });
            }

            // If any task faulted, Task.WhenAll rethrows its exception, and the final callback
            // below is not sent.
            await Task.WhenAll(asyncTasks);
        }

        if (callback != null)
        {
            // A run that broke on cancellation reports "stopped", and every other exit that
            // reaches here reports "finished".
            string finalState = cancelled ? "stopped" : "finished";
            await callback(new EditorAiResponse
            {
                Messages = responseMessages,
                Reasoning = lastResponse?.Reasoning,
                ReasoningDetails = lastResponse?.ReasoningDetails,
                State = finalState,
                TotalCost = costTracker.TotalCost,
                TotalInputTokenCost = costTracker.InputCost,
                TotalOutputTokenCost = costTracker.OutputCost,
                TotalCachedTokenCost = costTracker.CachedCost,
                TotalCacheWriteTokenCost = costTracker.CacheWriteCost,
                TotalImageCost = costTracker.ImageCost,
                TotalTokens = costTracker.TotalTokens,
                TotalInputTokens = costTracker.InputTokens,
                TotalOutputTokens = costTracker.OutputTokens,
                TotalCachedTokens = costTracker.CachedTokens,
                TotalCacheWriteTokens = costTracker.CacheWriteTokens,
                ContextWindow = aiModel?.MaxContextWindowTokens,
                ContextUsed = contextUsedTokens
            });
        }

        // The exception comes after the final callback, so the caller sees the totals before it
        // receives the cancellation.
        if (cancelled)
        {
            throw new OperationCanceledException("Agent execution was cancelled by user request");
        }
    }
}
