/*
 * Streams one model request through the chat client, pushing throttled incremental updates (new
 * text, reasoning, live cost and token totals) to a callback and running tool calls piecemeal as
 * their JSON arguments arrive. Per-call progress lives on ExtendedToolCall entries in the shared
 * FunctionCallContext.ToolCalls list, and the ContentTracker carries the length already sent from
 * one SendUpdateChunkAsync call to the next. Tools that need approval are held back: a one-time
 * approval request is registered and sent while streaming continues. The rest of the partial class
 * decides whether the agent loop goes on, turns queued prompts into persisted user messages,
 * restores rich tool output onto rebuilt message lists, and logs persisted assistant messages and
 * full snapshots as persistent events.
 */
using Ixrovik.Agents.Execution;
using Ixrovik.Agents.Notifications;
using Ixrovik.Agents.Persistence;
using Ixrovik.Agents.Todo;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
    public partial class AgentRunner
    {
        /// <summary>
        /// Copies rich tool output (image or text content lists) from the existing messages onto
        /// tool messages with the same tool_call_id in the rebuilt list, so that output survives
        /// the rebuild. The rebuilt list is changed in place and then returned. Tool call ids are
        /// compared case-insensitively throughout.
        /// </summary>
        private static List<ChatMessage> MergeEphemeralToolContent(List<ChatMessage> existingMessages, List<ChatMessage> rebuiltMessages)
        {
            // If either list is null or empty there is nothing to merge, so rebuiltMessages is
            // returned as given, even when it is null.
            if (rebuiltMessages == null || rebuiltMessages.Count == 0 || existingMessages == null || existingMessages.Count == 0)
            {
                return rebuiltMessages;
            }

            // When several rich tool messages share an id, GroupBy followed by Last() keeps the
            // latest one. For example, ids "A1" and later "a1" fall into one case-insensitive
            // group, and the content of the "a1" message wins.
            var richToolContentByCallId = existingMessages
                .Where(message => message != null
                    && string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(message.tool_call_id)
                    && HasRichToolContent(message.Content))
                .GroupBy(message => message.tool_call_id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Content, StringComparer.OrdinalIgnoreCase);

            // No existing tool message carries rich content, so the rebuilt list is returned
            // without scanning it.
            if (richToolContentByCallId.Count == 0)
            {
                return rebuiltMessages;
            }

            foreach (var message in rebuiltMessages)
            {
                // Only tool messages with a non-blank tool_call_id can be matched. Other roles and
                // id-less messages are left untouched.
                if (message == null
                    || !string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(message.tool_call_id))
                {
                    continue;
                }

                // A match replaces whatever content the rebuilt message had. Rebuilt tool messages
                // with no rich counterpart keep their own content.
                if (richToolContentByCallId.TryGetValue(message.tool_call_id, out var preservedContent))
                {
                    message.Content = preservedContent;
                }
            }

            return rebuiltMessages;
        }

        /// <summary>
        /// Rich means a non-empty List&lt;object&gt; holding at least one ImageChatContent or
        /// TextChatContent item. String content, null, and lists of other item types never count.
        /// </summary>
        private static bool HasRichToolContent(object content)
        {
            return content is List<object> list
                && list.Count > 0
                && list.Any(item => item is ImageChatContent || item is TextChatContent);
        }

        /// <summary>
        /// Executes a single AI prompt iteration and handles streaming updates.
        /// </summary>
        private async Task<GptResponse> ExecutePromptAsync(
            Guid agentId,
            List<ChatMessage> messages,
            EditFunctions functions,
            ChatMessage responseMessage,
            Func<EditorAiResponse, Task> callback,
            FunctionCallContext context,
            ContentTracker contentTracker,
            CostTracker costTracker,
            ChatGptApiClient chatGptClient,
            AiModel aiModel,
            string model,
            int? maxTokens,
            bool forceJsonResponse,
            bool stream,
            CancellationToken cancellationToken,
            Agent agent,
            AgentProfile profile)
        {
            // The whole request is serialized for the debug trace before the client and model
            // checks, so it is logged even when one of those checks then throws.
            _traceLog.Debug<AgentRunner>($"Request: {Newtonsoft.Json.JsonConvert.SerializeObject(messages, Newtonsoft.Json.Formatting.Indented)}");

            // Both the client and the model are hard preconditions, and each fails with a plain
            // Exception rather than an argument exception.
            if (chatGptClient == null)
            {
                throw new Exception("ChatGPT client is not initialized");
            }

            if (aiModel == null)
            {
                throw new Exception("AI model is required");
            }

            // The tool definitions come from the functions object for this context. With no
            // functions object the request carries null definitions, and the streaming loop below
            // never executes a tool because it checks functions first.
            List<GptFunction> functionDefs = functions != null ? await functions.GetFunctions(context) : null;

            // The heartbeat monitor exists only when there is a callback. Its stream messages are
            // wrapped in an EditorAiResponse whose State is the message type's name. It is marked
            // on every provider chunk and disposed in the finally block.
            AgentProviderRequestHeartbeatMonitor heartbeatMonitor = null;
            if (callback != null)
            {
                heartbeatMonitor = new AgentProviderRequestHeartbeatMonitor(
                    callback: streamMessage =>
                    {
                        return callback(new EditorAiResponse { State = streamMessage.Type.ToString(), StreamMessage = streamMessage });
                    },
                    cancellationToken: cancellationToken);
            }

            // lastUpdate is the throttle clock that the streaming lambda captures. It is reset
            // only after a chunk has been fully processed.
            DateTime lastUpdate = DateTime.Now;
            int callbackCount = 0;
            int throttledCount = 0;

            // The try/finally makes sure the heartbeat monitor is disposed whether the client
            // returns, throws or is cancelled.
            try
            {
                return await chatGptClient.GetResponse(aiModel, messages, functionDefs,
                       async response =>
                       {
                    // The heartbeat is marked for every chunk, including throttled ones, so a fast
                    // stream still shows as alive.
                    heartbeatMonitor?.MarkProviderResponseObserved();

                    callbackCount++;
                    // A chunk is handled only if more than 20 ms have passed since the last
                    // handled chunk. For example, with chunks at 5, 15 and 25 ms after an update,
                    // the first two are skipped and the third is processed. SendUpdateChunkAsync
                    // treats response.Content as the full text so far, so skipped text is picked
                    // up by the next handled chunk.
                    var msSinceLastUpdate = (DateTime.Now - lastUpdate).TotalMilliseconds;

                    // Throttle UI updates to max 50/sec during streaming
                    if (msSinceLastUpdate > 20)
                    {
                        // The caller's responseMessage is updated in place with sanitized content,
                        // reasoning and the current tool calls, so it always reflects the latest
                        // handled chunk.
                        responseMessage.Content = AgentMessageSanitizer.SanitizeAssistantContent(response.Content, profile, allowToolTranscript: true);
                        responseMessage.Reasoning = response.Reasoning;
                        responseMessage.ReasoningDetails = response.ReasoningDetails;
                        responseMessage.tool_calls = response.ToolCalls;

                        // Track tool calls and execute functions as they stream in
                        if (response.ToolCalls != null)
                        {
                            foreach (var call in response.ToolCalls)
                            {
                                // Tool calls are tracked by Id in the shared context list. Because
                                // an existing entry is reused across chunks, its IsCompleted,
                                // LastExecutedArgsLength, RequiresApproval and result fields carry
                                // over from one chunk to the next.
                                var toolCall = context.ToolCalls.FirstOrDefault(x => x.Id == call.Id);
                                if (toolCall == null)
                                {
                                    toolCall = new ExtendedToolCall
                                    {
                                        Id = call.Id,
                                        Type = call.Type,
                                        Function = call.Function,
                                        Index = call.Index
                                    };

                                    context.ToolCalls.Add(toolCall);
                                }

                                // Each tool call has its own try block. A failure while cleaning,
                                // approving or executing one call is only traced at debug level,
                                // and the loop moves on to the next call.
                                try
                                {
                                    // Only execute if not already completed (to avoid re-executing)
                                    // Execute even if not complete - we'll parse incrementally
                                    // CRITICAL: Only execute when arguments actually change to prevent infinite pauses
                                    var currentArgsLength = call.Function?.Arguments?.Length ?? 0;
                                    // Progress is measured by argument string length alone. If the
                                    // arguments were 40 characters at the last pass and are still
                                    // 40 now, there is no new content, and a call already marked
                                    // complete is skipped.
                                    var hasNewContent = currentArgsLength > toolCall.LastExecutedArgsLength;

                                    if (functions != null && call.Function != null
                                        && (!toolCall.IsCompleted || hasNewContent))
                                    {
                                        // An update goes out before execution, so the UI sees the
                                        // latest arguments even if execution then throws.
                                        await SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);

                                        // Clean up and check if JSON is complete
                                        bool isComplete;
                                        // CleanupJson returns the arguments in a form that can be
                                        // parsed and reports through isComplete whether the JSON
                                        // object is closed.
                                        var cleanedArgs = Utils.JsonCleaner.CleanupJson(call.Function.Arguments, out isComplete);

                                        var hasMeaningfulArgs = !string.IsNullOrWhiteSpace(cleanedArgs);

                                        // For functions with optional arguments, '{}' is a valid complete object.
                                        // Do not block execution until the provider emits a final done chunk.

                                        // If tool arguments are empty, treat as incomplete and wait for more chunks.
                                        if (!hasMeaningfulArgs)
                                        {
                                            // Blank cleaned arguments are never treated as
                                            // complete. Together with hasMeaningfulArgs, this
                                            // keeps the function from executing with nothing.
                                            isComplete = false;
                                        }

                                        // IMPORTANT: Always use already-cleaned args from this pass.
                                        var cleanedFunctionCall = new FunctionCall
                                        {
                                            Arguments = cleanedArgs,
                                            Name = call.Function.Name,
                                            ThoughtSignature = call.Function.ThoughtSignature
                                        };

                                        // Execution during streaming can be blocked three ways:
                                        // the tool does not allow streaming execution, it is a
                                        // dialog tool, or it needs approval. These checks apply
                                        // only when both the functions and the context are the
                                        // agent-specific types.
                                        bool skipStreamingExecution = false;

                                        if (functions is AgentFunctions agentFunctions
                                            && context is AgentFunctionCallContext agentCtx)
                                        {
                                            if (!agentFunctions.AllowsStreamingExecution(call.Function?.Name))
                                            {
                                                skipStreamingExecution = true;
                                            }
                                            if (agentFunctions.IsDialogTool(call.Function?.Name))
                                            {
                                                skipStreamingExecution = true;
                                            }

                                            // EARLY APPROVAL: Check if tool requires approval BEFORE execution
                                            var approvalInfo = agentFunctions.GetApprovalInfo(cleanedFunctionCall, agentCtx, isComplete);
                                            // A tool that requires approval is never executed
                                            // here. GetApprovalInfo is given isComplete, so its
                                            // answer may change as more arguments arrive.
                                            if (approvalInfo != null && approvalInfo.Status == ApprovalStatus.Required)
                                            {
                                                skipStreamingExecution = true;
                                                // Send approval request early - ONLY if not already sent for this tool call
                                                // We check toolCall.RequiresApproval to ensure we only send once per tool call
                                                if (!toolCall.RequiresApproval)
                                                {
                                                    // Pre-register the approval context so that when the user
                                                    // approves, the resume flow can reactivate it in DB
                                                    _inMemoryApprovalService.RegisterPendingApprovalRequest(agentId, call.Id);

                                                    // RequiresApproval on the tracked call is what stops
                                                    // later chunks from registering and sending the
                                                    // request again. The pending request is registered,
                                                    // and the flag is set, even when there is no
                                                    // callback to notify.
                                                    toolCall.RequiresApproval = true;
                                                    if (callback != null)
                                                    {
                                                        // The display name prefers the tracked DisplayName,
                                                        // and the function name prefers the streamed name,
                                                        // with "unknown-function" as the last fallback for
                                                        // both. The cost fields are the tracker's
                                                        // accumulated totals only, without the current
                                                        // message's cost that SendUpdateChunkAsync adds.
                                                        var approvalResponse = new EditorAiResponse
                                                        {
                                                            State = "toolApprovalsRequired",
                                                            AssistantMessageIndex = responseMessage.Id,
                                                            ToolCall = new ToolCallInfo
                                                            {
                                                                Id = call.Id,
                                                                DisplayName = toolCall.DisplayName ?? call.Function?.Name ?? "unknown-function",
                                                                Name = call.Function?.Name ?? toolCall.DisplayName ?? "unknown-function",
                                                                Arguments = cleanedArgs ?? "{}",
                                                                AssistantMessageIndex = responseMessage.Id,
                                                                MessageId = null,
                                                                RequiresApproval = approvalInfo
                                                            },
                                                            // Add cost information for historical logging
                                                            TotalCost = costTracker?.TotalCost,
                                                            TotalInputTokenCost = costTracker?.InputCost,
                                                            TotalOutputTokenCost = costTracker?.OutputCost,
                                                            TotalCachedTokenCost = costTracker?.CachedCost,
                                                            TotalCacheWriteTokenCost = costTracker?.CacheWriteCost,
                                                            TotalImageCost = costTracker?.ImageCost,
                                                            TotalTokens = costTracker?.TotalTokens,
                                                            TotalInputTokens = costTracker?.InputTokens,
                                                            TotalOutputTokens = costTracker?.OutputTokens,
                                                            TotalCachedTokens = costTracker?.CachedTokens,
                                                            TotalCacheWriteTokens = costTracker?.CacheWriteTokens
                                                        };
                                                        // The approval event is awaited before tracing, so
                                                        // the callback receives it before any further chunk
                                                        // of this call is processed.
                                                        await callback(approvalResponse);
                                                    }
                                                    _traceLog.Info<AgentRunner>($"[EARLY APPROVAL] Sent approval request for tool call {call.Id} during streaming");
                                                }
                                            }
                                        }

                                        // For CASE 2 (completed tool calls in multi-turn), don't overwrite existing results
                                        // by re-executing the function. Instead, just skip execution if already completed.
                                        bool alreadyCompletedWithResult = toolCall.IsCompleted && (!string.IsNullOrEmpty(toolCall.Result) || !string.IsNullOrEmpty(toolCall.Error));

                                        // The function runs only when no skip flag is set, the
                                        // arguments are non-blank, and the call does not already
                                        // have a result or error. It may run on partial arguments,
                                        // since isComplete is passed through to ExecuteFunction.
                                        ToolCallResult streamingResult = (skipStreamingExecution || !hasMeaningfulArgs || alreadyCompletedWithResult)
                                            ? null
                                            : await functions.ExecuteFunction(cleanedFunctionCall, call.Id, isComplete, context);

                                        // Both fields are overwritten on every pass, including
                                        // passes where execution was skipped. Recording the length
                                        // therefore stops a completed call from running again
                                        // until its arguments grow.
                                        toolCall.IsCompleted = isComplete;
                                        toolCall.LastExecutedArgsLength = currentArgsLength; // Track what we executed
                                        // Results are stored only from a complete execution.
                                        // Result takes the JSON if present, otherwise a serialized
                                        // MessageResult wrapping the message, otherwise null.
                                        if (streamingResult != null && isComplete)
                                        {
                                            toolCall.Result = streamingResult.Json ?? (streamingResult.Message != null
                                                ? Newtonsoft.Json.JsonConvert.SerializeObject(new MessageResult { Message = streamingResult.Message })
                                                : null);
                                            toolCall.Error = streamingResult.Error;
                                            toolCall.ImageCost = streamingResult.ImageCost;
                                            toolCall.ModelContent = streamingResult.ModelContent;
                                        }

                                        // Send another update immediately to show execution result (potentially double count with subsequent updates)
                                        await SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The exception is swallowed, so the stream continues and the
                                    // tool call stays in whatever state it reached.
                                    _traceLog.Debug<AgentRunner>($"Exception during streaming tool execution: {ex?.ToString()}");
                                }
                            }
                        }

                        // Send regular content update
                        await SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);
                        // The clock resets only here, so the next 20 ms window starts after all
                        // the updates for this chunk have been sent.
                        lastUpdate = DateTime.Now;
                    }
                    else
                    {
                        // Update throttled - will be sent next time
                        throttledCount++;
                    }
                }, maxTokens, forceJsonResponse, stream, cancellationToken, agentId);
            }
            finally
            {
                // The monitor is created only when a callback was supplied, which is why it may be
                // null here.
                if (heartbeatMonitor != null)
                {
                    await heartbeatMonitor.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// The id is derived from the agent id and the message index by AgentMessageIdGenerator, so
        /// the same pair should map to the same id each time it is asked for.
        /// </summary>
        private static Guid GetAssistantMessageId(Guid agentId, int assistantMessageIndex)
        {
            return AgentMessageIdGenerator.GetAssistantMessageId(agentId, assistantMessageIndex);
        }

        /// <summary>
        /// Sends the whole assistant content as one non-incremental update starting at offset 0,
        /// then records a "full-snapshot" persistent log event. The cost fields are the tracker's
        /// totals without any in-flight message cost.
        /// </summary>
        private async Task SendFullContentSnapshotAsync(Func<EditorAiResponse, Task> callback, Guid agentId,
            ChatMessage message, FunctionCallContext functionCallContext, CostTracker costTracker)
        {
            // The role check is an exact, case-sensitive match on "assistant", unlike the
            // case-insensitive "tool" checks above.
            if (callback == null || message?.Role != "assistant")
            {
                return;
            }

            var content = message.Content?.ToString() ?? string.Empty;
            // A message with neither content nor reasoning sends nothing and logs nothing.
            if (string.IsNullOrEmpty(content) && string.IsNullOrEmpty(message.Reasoning))
            {
                return;
            }

            // The derived id is used only for the log event. The callback receives the numeric
            // message index.
            var messageId = GetAssistantMessageId(agentId, message.Id);

            await callback(new EditorAiResponse
            {
                IsIncremental = false,
                DeltaContent = content,
                Reasoning = message.Reasoning,
                ReasoningDetails = message.ReasoningDetails,
                PreviousContentLength = 0,
                TotalContentLength = content.Length,
                AssistantMessageIndex = message.Id,
                TotalCost = costTracker?.TotalCost,
                TotalInputTokenCost = costTracker?.InputCost,
                TotalOutputTokenCost = costTracker?.OutputCost,
                TotalCachedTokenCost = costTracker?.CachedCost,
                TotalCacheWriteTokenCost = costTracker?.CacheWriteCost,
                TotalImageCost = costTracker?.ImageCost,
                TotalTokens = costTracker?.TotalTokens,
                TotalInputTokens = costTracker?.InputTokens,
                TotalOutputTokens = costTracker?.OutputTokens,
                TotalCachedTokens = costTracker?.CachedTokens,
                TotalCacheWriteTokens = costTracker?.CacheWriteTokens
            });

            // If the context is not an agent context, the run, session, user and parent ids in the
            // event are all null.
            var agentContext = functionCallContext as AgentFunctionCallContext;
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = agentContext?.RunId,
                SessionId = agentContext?.Session?.SessionId,
                UserId = agentContext?.Agent?.UserId,
                ParentAgentId = agentContext?.Agent?.ParentAgentId,
                MessageId = messageId,
                EventType = "stream",
                Stage = "full-snapshot",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = nameof(AgentRunner) + "." + nameof(SendFullContentSnapshotAsync),
                Summary = "Streamed full assistant content snapshot",
                Payload = new
                {
                    AssistantMessageId = message.Id,
                    ContentLength = content.Length,
                    ReasoningLength = message.Reasoning?.Length ?? 0,
                    ToolCallCount = message.tool_calls?.Count ?? 0
                }
            });
        }

        /// <summary>
        /// Sends only the text added since the last call, using
        /// contentTracker.PreviousContentLength as the offset. For example, with a previous length
        /// of 10 and sanitized content of 25 characters, DeltaContent is characters 10 to 24 and
        /// TotalContentLength is 25. The tracker is then set to 25 whether or not anything was
        /// sent.
        /// </summary>
        private async Task SendUpdateChunkAsync(Func<EditorAiResponse, Task> callback, GptResponse response,
            ContentTracker contentTracker, int assistantMessageIndex, CostTracker costTracker, string model, AiModel aiModel,
            Agent agent, AgentProfile profile)
        {
            // With no callback the method returns before the tracker is touched, so
            // PreviousContentLength stays unchanged.
            if (callback == null) return;

            // Calculate delta content
            var currentContent = AgentMessageSanitizer.SanitizeAssistantContent(response.Content, profile, allowToolTranscript: true) ?? "";
            // Length is measured after sanitization. If sanitizing shortens the text, the delta is
            // empty and the tracker later moves back to the shorter length.
            var totalContentLength = currentContent.Length;
            var deltaContent = "";

            // An update is sent when there is new text, when nothing has been sent yet (previous
            // length 0), or when reasoning is present. Because of the reasoning case,
            // reasoning-only chunks repeat with an empty delta.
            if (contentTracker.PreviousContentLength < totalContentLength)
            {
                // We have new content chunk
                deltaContent = currentContent.Substring(contentTracker.PreviousContentLength);
            }

            // Send chunk if we have new content OR if this is the first update (to trigger frontend state changes)
            if (!string.IsNullOrEmpty(deltaContent) || contentTracker.PreviousContentLength == 0 || !string.IsNullOrEmpty(response.Reasoning))
            {
                // Calculate live cost and tokens for this update
                var currentMessageCosts = GetCostBreakdown(
                    response,
                    aiModel,
                    response.NumInputTokens,
                    response.NumOutputTokens,
                    response.NumCachedTokens,
                    response.NumCacheCreationTokens);

                // Add current message costs to total accumulated costs
                var displayTotalCost = costTracker.TotalCost + currentMessageCosts.TotalCost;
                // Displayed costs are the tracker's committed totals plus this response's running
                // costs. The in-flight message is counted here without being added to the tracker.
                var displayInputCost = costTracker.InputCost + currentMessageCosts.InputCost;
                var displayOutputCost = costTracker.OutputCost + currentMessageCosts.OutputCost;
                var displayCachedCost = costTracker.CachedCost + currentMessageCosts.CachedInputCost;
                var displayCacheWriteCost = costTracker.CacheWriteCost + currentMessageCosts.CacheWriteCost;

                // Add current message tokens to total accumulated tokens
                var displayInputTokens = costTracker.InputTokens + response.NumInputTokens;
                // Token totals follow the same pattern, adding the current response's counts to
                // the tracker's counts for each category.
                var displayOutputTokens = costTracker.OutputTokens + response.NumOutputTokens;
                var displayCachedTokens = costTracker.CachedTokens + response.NumCachedTokens;
                var displayCacheWriteTokens = costTracker.CacheWriteTokens + response.NumCacheCreationTokens;
                // The displayed total is the sum of all four categories. For example, 1000 input,
                // 200 output, 500 cached and 0 cache-write tokens give 1700.
                var displayTotalTokens = displayInputTokens + displayOutputTokens + displayCachedTokens + displayCacheWriteTokens;

                // ContextUsed counts only this response's input, cached and cache-write tokens,
                // without the accumulated totals, so it reflects the current prompt's size against
                // ContextWindow.
                await callback(new EditorAiResponse
                {
                    IsIncremental = true,
                    DeltaContent = deltaContent,
                    Reasoning = response.Reasoning,
                    ReasoningDetails = response.ReasoningDetails,
                    PreviousContentLength = contentTracker.PreviousContentLength,
                    TotalContentLength = totalContentLength,
                    State = "thinking",
                    AssistantMessageIndex = assistantMessageIndex,
                    // Live cost and token updates including current message
                    TotalCost = displayTotalCost,
                    TotalInputTokenCost = displayInputCost,
                    TotalOutputTokenCost = displayOutputCost,
                    TotalCachedTokenCost = displayCachedCost,
                    TotalCacheWriteTokenCost = displayCacheWriteCost,
                    TotalTokens = displayTotalTokens,
                    TotalInputTokens = displayInputTokens,
                    TotalOutputTokens = displayOutputTokens,
                    TotalCachedTokens = displayCachedTokens,
                    TotalCacheWriteTokens = displayCacheWriteTokens,
                    // Include context window info so UI can show which models have capacity
                    ContextWindow = aiModel?.MaxContextWindowTokens,
                    ContextUsed = response.NumInputTokens + response.NumCachedTokens + response.NumCacheCreationTokens
                });
            }

            // Update tracking
            contentTracker.PreviousContentLength = totalContentLength;
        }

        /// <summary>
        /// Calculates message costs using provider-reported cost when available,
        /// falling back to locally calculated cost otherwise.
        /// With reported cost, the total is authoritative; the input/output/cached split is approximate.
        /// </summary>
        private TokenCostBreakdown GetCostBreakdown(GptResponse response, AiModel aiModel,
            int inputTokens, int outputTokens, int cachedTokens, int cacheWriteTokens)
        {
            // If we have any reported cost values, use them
            if (response.ReportedCost.HasValue || response.ReportedInputCost.HasValue || response.ReportedOutputCost.HasValue)
            {
                // Any one reported value switches to reported costs. Cached and cache-write costs
                // are then zero. TotalCost uses ReportedCost if present, otherwise input plus
                // output, for example 0.002m + 0.003m = 0.005m.
                var breakdown = new TokenCostBreakdown
                {
                    Model = aiModel?.Name ?? "unknown",
                    InputTokens = inputTokens,
                    OutputTokens = outputTokens,
                    CachedInputTokens = cachedTokens,
                    CacheWriteTokens = cacheWriteTokens,
                    InputCost = response.ReportedInputCost ?? 0m,
                    OutputCost = response.ReportedOutputCost ?? 0m,
                    CachedInputCost = 0m,
                    CacheWriteCost = 0m,
                    TotalCost = response.ReportedCost ?? (response.ReportedInputCost ?? 0m) + (response.ReportedOutputCost ?? 0m),
                    Currency = "USD"
                };
                // The currency is fixed to "USD" for reported costs. The model name falls back to
                // "unknown" when there is no model.
                return breakdown;
            }

            // With no reported values, the cost is worked out from the model and the four token
            // counts.
            return TokenCostCalculator.CalculateCost(aiModel, inputTokens, outputTokens, cachedTokens, cacheWriteTokens);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that matches decides: retries, then
        /// tool calls, then the three-iteration cap, then continuation phrases, then the finish
        /// reason.
        /// </summary>
        private bool ShouldContinueAgentLoop(GptResponse response, int retryCount, int iterationsSinceLastToolCall)
        {
            // Continue if we had retries (errors occurred)
            if (retryCount > 0)
            {
                // Any retry keeps the loop going, even if the response has no tool calls and the
                // iteration cap has been reached.
                return true;
            }

            // Continue if the agent made tool calls (agent still has work to do)
            if (response?.ToolCalls != null && response.ToolCalls.Any())
            {
                // A response with at least one tool call always continues, whatever
                // iterationsSinceLastToolCall is.
                return true;
            }
            // Prevent infinite loops: if we've had too many iterations without tool calls, stop
            if (iterationsSinceLastToolCall >= 3)
            {
                // From three consecutive iterations without tool calls onward, the loop stops
                // regardless of content.
                return false;
            }

            // Continue if response indicates the agent should keep working
            if (!string.IsNullOrEmpty(response?.Content) && response.ToolCalls == null)
            {
                // Phrases are checked only when ToolCalls is null. An empty but non-null list
                // skips this check and falls through to the finish reason.
                var content = response.Content.ToLowerInvariant();
                var continuationPhrases = new[]
                {
                    "let me continue", "i will continue", "continuing with",
                    "i'll proceed", "next, i will", "should i continue"
                };

                // A continuation phrase allows another iteration only when
                // iterationsSinceLastToolCall is 0 or 1. At 2, for example, "let me continue" no
                // longer extends the loop.
                if (continuationPhrases.Any(phrase => content.Contains(phrase)) && iterationsSinceLastToolCall < 2)
                {
                    _traceLog.Info<AgentRunner>("Agent indicated continuation without tool calls, allowing one more iteration");
                    return true;
                }
            }

            // If finish reason suggests the agent stopped naturally, don't continue
            if (!string.IsNullOrEmpty(response?.FinishReason))
            {
                // Both this branch and the default below return false, so any response that
                // reaches this point ends the loop whatever its finish reason.
                var naturalStopReasons = new[] { "stop", "length", "content_filter" };
                if (naturalStopReasons.Any(reason => response.FinishReason.Equals(reason, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return false;
                }
            }

            // Default: don't continue if no clear indication
            return false;
        }

        private AgentTodoList GetTodoListFromContext(Agent agent)
        {
            return _todoListService.GetTodoListFromContext(agent);
        }
        /// <summary>
        /// Hands off to the message builder. The optional flags and the system prompt override are
        /// passed through unchanged.
        /// </summary>
        private async Task<List<ChatMessage>> BuildMessagesAsync(
            Agent agent,
            AgentExecutionContext context,
            AgentProfile profile,
            bool useManagedTodoMode = false,
            bool skipInteractiveInstructions = false,
            string systemPromptOverride = null)
        {
            return await _messageBuilder.BuildMessagesAsync(agent, context, profile, useManagedTodoMode, skipInteractiveInstructions, systemPromptOverride);
        }

        /// <summary>
        /// Hands off to the persistence service and returns the id it assigns to the stored user
        /// message.
        /// </summary>
        private async Task<Guid> PersistUserMessageAsync(ChatMessage userMessage, Guid agentId)
        {
            return await _messagePersistenceService.PersistUserMessageAsync(userMessage, agentId);
        }

        /// <summary>
        /// Processes queued agent-to-agent prompts before sending to the AI.
        /// Returns true if any prompts were processed.
        /// </summary>
        private async Task<bool> ProcessQueuedPromptsAsync(Guid agentId, string userId = null)
        {
            try
            {
                // At most DefaultMaxToolCallsPerPrompt pending prompts are fetched per call. Any
                // beyond that stay queued for a later call.
                var pendingPrompts = await _agentRepository.GetPendingPromptsAsync(agentId, DefaultMaxToolCallsPerPrompt);

                // An empty or null queue returns false, so the caller can tell that nothing was
                // added.
                if (pendingPrompts == null || pendingPrompts.Count == 0)
                {
                    return false;
                }

                _traceLog.Info<AgentRunner>($"[QUEUE] Found {pendingPrompts.Count} pending prompt(s) for agent {agentId}");

                // Each prompt is handled in its own try block. A failing prompt is logged and is
                // not marked processed here, while the others are still handled.
                foreach (var prompt in pendingPrompts)
                {
                    try
                    {
                        string formattedPrompt;
                        // Prompts from another agent get a "[From name]: " prefix. Otherwise a
                        // trigger name found in Data gives a "[Trigger: name]: " prefix, and plain
                        // prompts are used as they are.
                        if (prompt.SourceAgentId.HasValue)
                        {
                            // Load the source agent to get its name and ID
                            var sourceAgent = await _agentRepository.GetAgentAsync(prompt.SourceAgentId.Value);
                            // If the source agent cannot be loaded, its name falls back to "Agent
                            // " followed by its id.
                            var sourceAgentName = sourceAgent?.Name ?? $"Agent {prompt.SourceAgentId.Value}";

                            // Format the prompt with source agent information
                            formattedPrompt = $"[From {sourceAgentName}]: {prompt.Prompt}";
                        }
                        else
                        {
                            // Check if this is a trigger prompt by looking at the Data field
                            string triggerName = null;
                            // Only non-blank Data is parsed. Invalid JSON is ignored and leaves
                            // triggerName null.
                            if (!string.IsNullOrWhiteSpace(prompt.Data))
                            {
                                try
                                {
                                    var triggerData = Newtonsoft.Json.JsonConvert.DeserializeObject<TriggerDataDto>(prompt.Data);
                                    triggerName = triggerData?.TriggerName;
                                }
                                catch
                                {
                                    // If deserialization fails, just use the prompt as-is
                                }
                            }

                            // Format based on whether it's a trigger or user prompt without source
                            formattedPrompt = !string.IsNullOrWhiteSpace(triggerName)
                                ? $"[Trigger: {triggerName}]: {prompt.Prompt}"
                                : prompt.Prompt;
                        }

                        // Create chat message from queued prompt
                        var userMessage = new ChatMessage
                        {
                            Role = "user",
                            Name = "user",
                            Content = formattedPrompt
                        };

                        // Persist the message to database
                        var messageId = await PersistUserMessageAsync(userMessage, agentId);

                        // The prompt is persisted as a user message before anything is broadcast
                        // or marked processed.
                        _traceLog.Info<AgentRunner>($"[QUEUE] Processed prompt {prompt.Id} from queue, persisted as message {messageId}");

                        // Broadcast via WebSocket if we have userId
                        if (!string.IsNullOrEmpty(userId))
                        {
                            // The broadcast happens only when a userId was supplied. Persisting
                            // and marking the prompt do not depend on it.
                            Websockets.BroadcastAgentUserMessage(agentId, userId, messageId, formattedPrompt);
                        }

                        // Mark prompt as processed
                        await _agentRepository.MarkPromptProcessedAsync(prompt.Id);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<AgentRunner>($"[QUEUE] Error processing prompt {prompt.Id}: {ex.Message}", ex);
                        // Continue processing other prompts even if one fails
                    }
                }

                // True means prompts were found, even if every one of them failed to process.
                return true;
            }
            catch (Exception ex)
            {
                // A failure to fetch the queue is logged and reported as false, the same as an
                // empty queue.
                _traceLog.Error<AgentRunner>($"[QUEUE] Error retrieving queued prompts for agent {agentId}: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Hands off to the notification service with the status string as given.
        /// </summary>
        private async Task SendAgentStatusNotificationAsync(Guid agentId, string status, string userId)
        {
            await _agentNotificationService.SendAgentStatusNotificationAsync(agentId, status, userId);
        }

        /// <summary>
        /// Persists through the persistence service, which may use a pre-generated id, then records
        /// a "message"/"persisted" log event. The returned id is the one the service reports.
        /// </summary>
        private async Task<Guid> PersistSingleAssistantMessageAsync(Guid agentId, ChatMessage message, FunctionCallContext functionCallContext, string userId, string model, DateTime startTime, CostTracker costTracker, AiModel aiModel = null, Guid? preGeneratedMessageId = null)
        {
            var messageId = await _messagePersistenceService.PersistSingleAssistantMessageAsync(agentId, message, functionCallContext, userId, model, startTime, costTracker, aiModel, preGeneratedMessageId);

            // Run, session and parent ids come from the context only when it is an agent context.
            // UserId comes from the parameter.
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = (functionCallContext as AgentFunctionCallContext)?.RunId,
                SessionId = (functionCallContext as AgentFunctionCallContext)?.Session?.SessionId,
                UserId = userId,
                ParentAgentId = (functionCallContext as AgentFunctionCallContext)?.Agent?.ParentAgentId,
                MessageId = messageId,
                EventType = "message",
                Stage = "persisted",
                Status = "completed",
                Source = nameof(AgentRunner) + "." + nameof(PersistSingleAssistantMessageAsync),
                Summary = "Assistant message persisted",
                Payload = new
                {
                    MessageId = messageId,
                    conciseContent = message?.Content?.ToString()?.Length ?? 0,
                    toolCallCount = message?.tool_calls?.Count ?? 0,
                    persisted = true
                }
            });

            // The id is returned only after the log event has been awaited.
            return messageId;
        }

    }
}
