/*
 * Supports an agent run's model requests: it removes pruned tool calls from the chat history and
 * restores rich tool content into rebuilt histories. It sends one prompt through the chat client
 * with keepalives and throttled streaming updates, then merges streamed tool calls into the final
 * response. It also reserves assistant message indexes, pushes incremental or full content updates
 * to the caller, refuses repeated tool calls through the loop guard, and checks and accumulates
 * cost. State is shared through `_agentRepository`, `_traceLog`, the per-agent
 * `ReservedAssistantMessageIndexes` store and the `ContentTracker`. The tracker's
 * `PreviousContentLength` links successive streamed updates for one assistant message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Services;
using Newtonsoft.Json;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Handles agent runtime execution.
    /// </summary>
    public partial class AgentRunner
    {
        /// <summary>
        /// Processes prune commands embedded in the assistant content.
        /// For each resolvable identifier, the tool call is marked pruned so subsequent requests omit both the
        /// original tool call message and its tool result.
        /// </summary>
        private async Task<HashSet<string>> ProcessPruneCommandsAsync(Guid agentId, string content)
        {
            // The resolver returns the first item of the repository's resolved tuple, or null when
            // the reference resolves to nothing. The second delegate prunes one resolved tool call
            // id in the repository for this agent.
            var result = await ToolCallPruneCommands.ApplyAsync(
                content,
                async reference =>
                {
                    var resolved = await _agentRepository.ResolveToolCallReferenceAsync(agentId, reference);
                    return resolved?.Item1;
                },
                toolCallId => _agentRepository.PruneToolCallAsync(agentId, toolCallId));

            // With no commands in the content, the result's pruned set comes back without any log
            // lines.
            if (result.CommandCount == 0)
            {
                return result.Pruned;
            }

            _traceLog.Info<AgentRunner>($"[PRUNE] Found {result.CommandCount} prune command(s) in agent response for agent {agentId}");

            // Unresolved references and failed prunes are logged as warnings, and each exception
            // is logged as an error under its command text. None of them stops the remaining
            // commands from being reported.
            foreach (var unresolved in result.Unresolved)
            {
                _traceLog.Warn<AgentRunner>($"[PRUNE] Could not resolve tool call reference '{unresolved}' for agent {agentId}");
            }
            foreach (var failed in result.Failed)
            {
                _traceLog.Warn<AgentRunner>($"[PRUNE] Failed to prune tool call {failed} for agent {agentId}");
            }
            foreach (var error in result.Errors)
            {
                _traceLog.Error<AgentRunner>($"[PRUNE] Error processing prune command '{error.Key}' for agent {agentId}: {error.Value.Message}", error.Value);
            }
            if (result.Pruned.Count > 0)
            {
                _traceLog.Info<AgentRunner>($"[PRUNE] Pruned tool call(s) {string.Join(", ", result.Pruned)} for agent {agentId}");
            }

            return result.Pruned;
        }

        /// <summary>
        /// Edits the list in place. Tool result messages for pruned ids are removed, and pruned
        /// entries are filtered out of assistant `tool_calls`. Example: an assistant message with
        /// calls A and B and the set {A} loses its tool message for A and keeps only [B]; with {A,
        /// B} its `tool_calls` becomes null. A null list, a null set or an empty set leaves the
        /// messages untouched.
        /// </summary>
        private static void ApplyPrunedToolCalls(List<ChatMessage> messages, HashSet<string> prunedToolCallIds)
        {
            if (messages == null || prunedToolCallIds == null || prunedToolCallIds.Count == 0)
            {
                return;
            }

            // The loop walks backwards so that `RemoveAt` only shifts messages that have already
            // been visited.
            for (var i = messages.Count - 1; i >= 0; i--)
            {
                var message = messages[i];
                if (message == null)
                {
                    continue;
                }

                if (string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(message.tool_call_id)
                    && prunedToolCallIds.Contains(message.tool_call_id))
                {
                    messages.RemoveAt(i);
                    continue;
                }

                if (string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                    && message.tool_calls != null
                    && message.tool_calls.Count > 0)
                {
                    // Null calls and calls with a blank id are kept, because they cannot match a
                    // pruned id.
                    message.tool_calls = message.tool_calls
                        .Where(tc => tc == null || string.IsNullOrWhiteSpace(tc.Id) || !prunedToolCallIds.Contains(tc.Id))
                        .ToList();

                    // An emptied list is replaced with null, so the assistant message carries no
                    // empty tool call list.
                    if (message.tool_calls.Count == 0)
                    {
                        message.tool_calls = null;
                    }
                }
            }
        }

        /// <summary>
        /// Copies multi-part tool content from the existing history onto tool messages in the
        /// rebuilt history that have the same `tool_call_id`, compared case-insensitively. The
        /// rebuilt list is mutated and returned. When either list is null or empty, the rebuilt
        /// list is returned as it came in, which can be null.
        /// </summary>
        private static List<ChatMessage> MergeEphemeralToolContent(List<ChatMessage> existingMessages,
            List<ChatMessage> rebuiltMessages)
        {
            if (rebuiltMessages == null || rebuiltMessages.Count == 0 || existingMessages == null || existingMessages.Count == 0)
            {
                return rebuiltMessages;
            }

            // When several existing tool messages share an id, `g.Last()` lets the latest one win.
            // The stored value is the same content object, not a copy.
            var toolContentById = existingMessages
                .Where(m => m != null
                            && string.Equals(m.Role, "tool", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(m.tool_call_id)
                            && HasRichToolContent(m.Content))
                .GroupBy(m => m.tool_call_id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Content, StringComparer.OrdinalIgnoreCase);

            if (toolContentById.Count == 0)
            {
                return rebuiltMessages;
            }

            foreach (var message in rebuiltMessages)
            {
                if (message != null
                    && string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(message.tool_call_id)
                    && toolContentById.TryGetValue(message.tool_call_id, out var restoredContent))
                {
                    // Only rebuilt messages whose id has rich content in the existing history are
                    // overwritten. All others keep their rebuilt content.
                    message.Content = restoredContent;
                }
            }

            return rebuiltMessages;
        }

        /// <summary>
        /// The content must be exactly a `List&lt;object&gt;` with at least one image or text part.
        /// A plain string fails, and so does a typed list such as `List&lt;TextChatContent&gt;`,
        /// because `List&lt;T&gt;` is not a `List&lt;object&gt;`.
        /// </summary>
        private static bool HasRichToolContent(object content)
        {
            return content is List<object> parts && parts.Count > 0 &&
                   parts.Any(item => item is ImageChatContent || item is TextChatContent);
        }

        /// <summary>
        /// Checks the client and model, builds the tool definitions, records a context estimate,
        /// then awaits one `GetResponse` call. While the call runs, heartbeats and throttled chunk
        /// updates reach `callback`. The request messages are written to the debug log before the
        /// null checks run.
        /// </summary>
        private async Task<GptResponse> ExecutePromptAsync(
            AgentExecutionContext executionContext,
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
            AgentProfile profile,
            ExplicitSingleToolCallScope explicitSingleToolCallScope,
            RepeatedToolCallTurnGuard repeatedTurnGuard = null)
        {
            // Log the request messages being sent to the AI
            _traceLog.Debug<AgentRunner>("Request: " + JsonConvert.SerializeObject(messages, Formatting.Indented));

            if (chatGptClient == null)
            {
                // Both precondition failures throw a plain `Exception` before any tool definitions
                // are built.
                throw new Exception("ChatGPT client is not initialized");
            }

            if (aiModel == null)
            {
                throw new Exception("AI model is required");
            }

            // The same tool list feeds the context estimate and the provider request, so the
            // estimate covers exactly what is sent.
            List<GptFunction> tools = await AgentRequestPreparer.FunctionDefinitionsAsync(functions, context);

            /*
             * Context Breakdown Estimator
             */
            if (costTracker != null)
            {
                // A failed estimate is only logged, so the request still goes out.
                try
                {
                    costTracker.ContextBreakdown = ContextBreakdownEstimator.Estimate(messages, tools);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<AgentRunner>($"Failed to estimate context breakdown for agent {agentId}: {ex.Message}");
                }
            }

            /*
             * Heartbeat monitor keeps the connection alive while the provider request is running;
             * the update counters track throttling of streamed chunks.
             */
            AgentProviderRequestHeartbeatMonitor heartbeatMonitor = null;
            // The local functions below capture these variables. Because `lastUpdate` starts at
            // setup time, a first chunk that arrives within 20 ms of setup is also throttled.
            DateTime lastUpdate = DateTime.Now;
            int callbackCount = 0;
            int throttledCount = 0;

            // Keepalives reach the caller as stream messages, the way other stream messages do.
            Task SendHeartbeatAsync(AgentStreamMessage message)
            {
                // Heartbeats bypass the throttle and are forwarded with the message type as the
                // state.
                return callback(new EditorAiResponse
                {
                    State = message.Type.ToString(),
                    StreamMessage = message
                });
            }

            // Each streamed chunk ends the keepalives; updates to the caller are throttled to one
            // per 20 ms and carry the content received so far.
            async Task SendUpdateChunkAsync(GptResponse response)
            {
                // Every chunk, throttled or not, tells the monitor the provider has answered.
                heartbeatMonitor?.MarkProviderResponseObserved();
                callbackCount++;
                // Example: a chunk 15 ms after the last sent update only increments
                // `throttledCount`. A chunk at 25 ms is sent, and its delta comes from the
                // tracker's last sent length, so text from the skipped chunks is included.
                if ((DateTime.Now - lastUpdate).TotalMilliseconds <= 20)
                {
                    throttledCount++;
                    return;
                }

                // `responseMessage` is updated only on chunks that pass the throttle, and it gets
                // the same sanitized text the caller receives.
                responseMessage.Content = Ixrovik.Ai.AgentMessageSanitizer.SanitizeAssistantContent(response.Content, profile, true);
                responseMessage.Reasoning = response.Reasoning;
                responseMessage.ReasoningDetails = response.ReasoningDetails;
                // `this.` selects the instance method, not the local function with the same name
                // in this scope.
                await this.SendUpdateChunkAsync(callback, response, contentTracker, responseMessage.Id, costTracker, model, aiModel, agent, profile);
                // The timestamp is taken after the send completes, so the 20 ms window is measured
                // from the end of the last update.
                lastUpdate = DateTime.Now;
            }

            try
            {
                // Create heartbeat monitor to send keepalive messages during idle periods
                if (callback != null)
                {
                    heartbeatMonitor = new AgentProviderRequestHeartbeatMonitor(
                        SendHeartbeatAsync,
                        cancellationToken: cancellationToken);
                }

                // This mutates the shared `aiModel` object. A null execution context clears any
                // earlier override to null.
                aiModel.ReasoningEffortOverride = executionContext?.ReasoningEffort;

                // Call ChatGptApiClient - single method handles both streaming and non-streaming
                // Pass a callback that sends incremental updates to the caller's callback
                var response = await chatGptClient.GetResponse(
                    aiModel,
                    messages,
                    tools,
                    SendUpdateChunkAsync,
                    maxTokens,
                    forceJsonResponse,
                    stream,
                    cancellationToken,
                    agentId);

                // The `finally` below disposes the monitor after a response, an exception or a
                // cancellation alike.
                return response;
            }
            finally
            {
                // Cleanup heartbeat monitor
                if (heartbeatMonitor != null)
                {
                    await heartbeatMonitor.DisposeAsync();
                }
            }
        }

        private static Guid GetAssistantMessageId(Guid agentId, int assistantMessageIndex)
        {
            return AgentMessageIdGenerator.GetAssistantMessageId(agentId, assistantMessageIndex);
        }

        private static string GetLatestUserPromptText(IEnumerable<ChatMessage> messages)
        {
            // Picks the last message whose role is "user", compared case-insensitively. A null
            // sequence or no user message gives null.
            var latestUserMessage = messages?.LastOrDefault(message =>
                string.Equals(message?.Role, "user", StringComparison.OrdinalIgnoreCase));

            var content = latestUserMessage?.Content;
            // String content is returned unchanged, including when it is empty.
            if (content is string textContent)
            {
                return textContent;
            }

            // Part lists are joined with newlines after blank parts are dropped. Example: parts
            // "a", an image and " " give "a". A string never reaches these branches, because it is
            // handled above.
            if (content is IEnumerable<TextChatContent> textPartContent)
            {
                return string.Join("\n", textPartContent.Select(part => part?.Text).Where(part => !string.IsNullOrWhiteSpace(part)));
            }

            if (content is IEnumerable<object> objectContent)
            {
                return string.Join("\n", objectContent.OfType<TextChatContent>().Select(part => part.Text).Where(part => !string.IsNullOrWhiteSpace(part)));
            }

            return null;
        }

        /// <summary>
        /// Merges tool calls gathered in `context` during streaming into the final response, for
        /// this assistant message only. Only streamed calls with an id, a name and arguments take
        /// part. A missing call is added as a copy. A matched call has only its blank fields
        /// filled, so values the response already holds are never overwritten.
        /// </summary>
        private void ReconcileStreamingToolCalls(GptResponse response, ChatMessage responseMessage, FunctionCallContext context)
        {
            if (response == null || responseMessage == null || context?.ToolCalls == null)
            {
                return;
            }

            var streamedToolCalls = context.ToolCalls
                .Where(tc => tc?.AssistantMessageIndex == responseMessage.Id &&
                             !string.IsNullOrWhiteSpace(tc.Id) &&
                             !string.IsNullOrWhiteSpace(tc.Function?.Name) &&
                             !string.IsNullOrWhiteSpace(tc.Function?.Arguments))
                .OrderBy(tc => tc.Index)
                .ToList();

            if (!streamedToolCalls.Any())
            {
                return;
            }

            // `ToList` gives a new list, so `response.ToolCalls` changes only at the final
            // assignment. Matched entries, however, are the same objects and are edited directly.
            var mergedToolCalls = response.ToolCalls?.ToList() ?? new List<ToolCall>();

            foreach (var streamed in streamedToolCalls)
            {
                // A match is either the same non-blank id (ordinal) or the same `Index`. Example:
                // a response call with Index 0, a blank id and empty arguments is matched by a
                // streamed call at Index 0 with id "c1", which fills the id and arguments.
                var existing = mergedToolCalls.FirstOrDefault(tc =>
                    (!string.IsNullOrWhiteSpace(tc.Id) && string.Equals(tc.Id, streamed.Id, StringComparison.Ordinal)) ||
                    tc.Index == streamed.Index);

                if (existing == null)
                {
                    mergedToolCalls.Add(new ToolCall
                    {
                        Id = streamed.Id,
                        Type = streamed.Type,
                        Index = streamed.Index,
                        Function = new FunctionCall
                        {
                            Name = streamed.Function.Name,
                            Arguments = streamed.Function.Arguments,
                            ThoughtSignature = streamed.Function.ThoughtSignature
                        }
                    });
                    continue;
                }

                if (string.IsNullOrWhiteSpace(existing.Id))
                {
                    existing.Id = streamed.Id;
                }

                if (string.IsNullOrWhiteSpace(existing.Type))
                {
                    existing.Type = streamed.Type;
                }

                if (existing.Function == null)
                {
                    existing.Function = new FunctionCall();
                }

                if (string.IsNullOrWhiteSpace(existing.Function.Name))
                {
                    existing.Function.Name = streamed.Function.Name;
                }

                if (string.IsNullOrWhiteSpace(existing.Function.Arguments))
                {
                    existing.Function.Arguments = streamed.Function.Arguments;
                }

                if (string.IsNullOrWhiteSpace(existing.Function.ThoughtSignature))
                {
                    existing.Function.ThoughtSignature = streamed.Function.ThoughtSignature;
                }
            }

            // The merged list is ordered by `Index`, so added calls sit beside the provider's own
            // calls in stream order.
            response.ToolCalls = mergedToolCalls.OrderBy(tc => tc.Index).ToList();
        }

        /// <summary>
        /// Returns the `Id` of the last message whose role is "assistant", or null when the
        /// sequence is null or holds none.
        /// </summary>
        private static int? GetLastAssistantMessageIndex(IEnumerable<ChatMessage> messages)
        {
            if (messages == null)
            {
                return null;
            }

            var lastAssistantMessage = messages.LastOrDefault(message =>
                    string.Equals(message?.Role, "assistant", StringComparison.OrdinalIgnoreCase));

            return lastAssistantMessage?.Id;
        }

        private async Task<int> GetNextAssistantMessageIndexAsync(Guid agentId)
        {
            try
            {
                return await _agentRepository.GetNextMessageIndexAsync(agentId);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"Failed to load next assistant message index for agent {agentId}: {ex.Message}");
                // A repository failure is logged and treated as 0, so reservation falls back to
                // the caller's minimum.
                return 0;
            }
        }

        /// <summary>
        /// Reserves an index at least as large as both `minimumIndex` and the repository's next
        /// index. `ReservedAssistantMessageIndexes` holds the next free index per agent. The first
        /// call stores floor + 1 and returns floor. Later calls store max(stored, floor) + 1 and
        /// return one less. Example: minimum 3, repository 5, stored 4 gives floor 5, stores 6 and
        /// returns 5. Repeating the call stores 7 and returns 6, so reservations keep rising even
        /// when the repository has not advanced.
        /// </summary>
        private async Task<int> ReserveNextAssistantMessageIndexAsync(Guid agentId, int minimumIndex)
        {
            var repositoryNextIndex = await GetNextAssistantMessageIndexAsync(agentId);
            var floor = Math.Max(minimumIndex, repositoryNextIndex);

            return ReservedAssistantMessageIndexes.AddOrUpdate(
                agentId,
                floor + 1,
                (_, currentNext) => Math.Max(currentNext, floor) + 1) - 1;
        }

        private async Task SendFullContentSnapshotAsync(
            Func<EditorAiResponse, Task> callback,
            Guid agentId,
            ChatMessage message,
            FunctionCallContext functionCallContext,
            CostTracker costTracker)
        {
            // Sends only with a callback and only when Role is exactly "assistant", with ordinal,
            // case-sensitive matching.
            if (callback == null || message?.Role != "assistant")
            {
                return;
            }

            var content = message.Content?.ToString() ?? string.Empty;
            // A message with neither content nor reasoning produces no snapshot and no log event.
            if (string.IsNullOrEmpty(content) && string.IsNullOrEmpty(message.Reasoning))
            {
                return;
            }
            var assistantMessageId = GetAssistantMessageId(agentId, message.Id);

            // This is a non-incremental update with previous length 0 and the whole content as the
            // delta, so the receiver gets the complete text at once. Example: 120 characters give
            // a delta of 120 characters and a total length of 120.
            var aiResponse = new EditorAiResponse
            {
                IsIncremental = false,
                DeltaContent = content,
                Reasoning = message.Reasoning,
                ReasoningDetails = message.ReasoningDetails,
                PreviousContentLength = 0,
                TotalContentLength = content.Length,
                AssistantMessageIndex = message.Id
            };
            if (costTracker != null)
            {
                // The snapshot carries the tracker's totals only, with no model, no context token
                // count and no in-progress breakdown.
                ApplyCostSnapshot(aiResponse, costTracker, null, null);
            }

            await callback(aiResponse);

            // If the context is not an `AgentFunctionCallContext`, the run, session, user and
            // parent fields of the log event stay null.
            var agentFunctionCallContext = functionCallContext as AgentFunctionCallContext;
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                RunId = agentFunctionCallContext?.RunId,
                SessionId = agentFunctionCallContext?.Session?.SessionId,
                UserId = agentFunctionCallContext?.Agent?.UserId,
                ParentAgentId = agentFunctionCallContext?.Agent?.ParentAgentId,
                MessageId = assistantMessageId,
                EventType = "stream",
                Stage = "full-snapshot",
                Status = AgentExecutionStatus.Running.ToString(),
                Source = nameof(AgentRunner) + "." + nameof(SendFullContentSnapshotAsync),
                Summary = "Streamed full assistant content snapshot",
                Payload = new
                {
                    assistantMessageIndex = message.Id,
                    contentLength = content.Length,
                    reasoningLength = message.Reasoning?.Length ?? 0,
                    toolCallCount = message.tool_calls?.Count ?? 0
                }
            });
        }

        /// <summary>
        /// Turns the cumulative response text into a delta against
        /// `contentTracker.PreviousContentLength`. Example: a previous length of 10 and sanitized
        /// content of 14 characters send characters 10 to 13, with `PreviousContentLength` 10 and
        /// `TotalContentLength` 14.
        /// </summary>
        private async Task SendUpdateChunkAsync(
            Func<EditorAiResponse, Task> callback,
            GptResponse response,
            ContentTracker contentTracker,
            int assistantMessageIndex,
            CostTracker costTracker,
            string model,
            AiModel aiModel,
            Agent agent,
            AgentProfile profile)
        {
            // Without a callback the tracker is not advanced either.
            if (callback == null) {
                return;
            }

            var sanitizedCurrentContent = Ixrovik.Ai.AgentMessageSanitizer.SanitizeAssistantContent(response.Content, profile, true) ?? "";
            var totalContentLength = sanitizedCurrentContent.Length;

            var newPart = "";
            // If the sanitized text did not grow, or got shorter, the delta stays empty.
            if (contentTracker.PreviousContentLength < totalContentLength)
            {
                newPart = sanitizedCurrentContent.Substring(contentTracker.PreviousContentLength);
            }

            // Send an update when there is new text, on the first chunk, or when reasoning is present.
            if (!string.IsNullOrEmpty(newPart) || contentTracker.PreviousContentLength == 0 || !string.IsNullOrEmpty(response.Reasoning))
            {
                var costBreakdown = GetCostBreakdown(response, aiModel, response.NumInputTokens, response.NumOutputTokens, response.NumCachedTokens, response.NumCacheCreationTokens);
                var aiResponse = new EditorAiResponse
                {
                    IsIncremental = true,
                    DeltaContent = newPart,
                    Reasoning = response.Reasoning,
                    ReasoningDetails = response.ReasoningDetails,
                    PreviousContentLength = contentTracker.PreviousContentLength,
                    TotalContentLength = totalContentLength,
                    State = "thinking",
                    AssistantMessageIndex = assistantMessageIndex
                };
                // The context used is input tokens plus cached tokens plus cache-creation tokens.
                // The breakdown is passed as in-progress cost, not added to the tracker.
                ApplyCostSnapshot(aiResponse, costTracker, aiModel,
                    response.NumInputTokens + response.NumCachedTokens + response.NumCacheCreationTokens, costBreakdown);

                await callback(aiResponse);
            }

            // The tracker moves to the new length even when nothing was sent, and it can move
            // backwards if the sanitized text shrank.
            contentTracker.PreviousContentLength = totalContentLength;
        }

        /// <summary>
        /// Compares function name and arguments ordinally. Two null names, or two null argument
        /// strings, count as equal. A null call on either side gives false.
        /// </summary>
        private static bool IsSameToolCallPayload(ExtendedToolCall existingToolCall, ToolCall incomingToolCall)
        {
            if (existingToolCall == null || incomingToolCall == null)
            {
                return false;
            }

            return string.Equals(existingToolCall.Function?.Name, incomingToolCall.Function?.Name, StringComparison.Ordinal)
                && string.Equals(existingToolCall.Function?.Arguments, incomingToolCall.Function?.Arguments, StringComparison.Ordinal);
        }

        /// <summary>
        /// Lets an existing record run again with the incoming payload: function, index and type
        /// are replaced, and the result, error, cost, approval and loop-guard state are cleared.
        /// `Id` and `AssistantMessageIndex` are left as they were, and the incoming `Function`
        /// object is shared, not copied.
        /// </summary>
        private static void ResetReusedToolCall(ExtendedToolCall existingToolCall, ToolCall incomingToolCall)
        {
            if (existingToolCall == null || incomingToolCall == null)
            {
                return;
            }

            existingToolCall.Function = incomingToolCall.Function;
            existingToolCall.Index = incomingToolCall.Index;
            existingToolCall.Type = incomingToolCall.Type;
            existingToolCall.IsCompleted = false;
            existingToolCall.Result = null;
            existingToolCall.Error = null;
            existingToolCall.ImageCost = 0;
            existingToolCall.ModelContent = null;
            existingToolCall.RequiresApproval = false;
            existingToolCall.LastExecutedArgsLength = 0;
            existingToolCall.BlockedByLoopGuard = false;
        }

        /// <summary>
        /// Marks the calls the loop guard refuses as completed with the guard's refusal text as
        /// their error, so they carry an outcome without being run. Calls with no function or a
        /// blank id are skipped.
        /// </summary>
        private void MarkRepeatedToolCallsRefused(
            Guid agentId,
            RepeatedToolCallTurnGuard guard,
            IEnumerable<ToolCall> toolCalls,
            FunctionCallContext functionCallContext,
            ChatMessage responseMessage)
        {
            if (guard == null || toolCalls == null || functionCallContext?.ToolCalls == null || responseMessage == null)
            {
                return;
            }

            foreach (var call in toolCalls)
            {
                if (call?.Function == null || string.IsNullOrWhiteSpace(call.Id))
                {
                    continue;
                }

                var existing = functionCallContext.ToolCalls.FirstOrDefault(tc => tc.Id == call.Id);
                // A record that already has a result or error, or was already blocked, is left
                // alone. The guard is asked only about calls that get past this check.
                var alreadyHandled = existing != null
                    && (!string.IsNullOrEmpty(existing.Result) || !string.IsNullOrEmpty(existing.Error));

                if (existing != null && (existing.BlockedByLoopGuard || alreadyHandled))
                {
                    continue;
                }

                if (!guard.ShouldRefuse(call.Function.Name, call.Function.Arguments))
                {
                    continue;
                }

                // A refused call with no record gets a new one tied to this assistant message, so
                // the refusal is tracked like any other call.
                if (existing == null)
                {
                    existing = new ExtendedToolCall
                    {
                        Id = call.Id,
                        Type = call.Type,
                        Index = call.Index,
                        AssistantMessageIndex = responseMessage.Id
                    };
                    functionCallContext.ToolCalls.Add(existing);
                }

                existing.Function = call.Function;
                existing.AssistantMessageIndex = responseMessage.Id;
                existing.BlockedByLoopGuard = true;
                existing.IsCompleted = true;
                // The result is cleared and the error holds the refusal, so the record reads as
                // failed, not succeeded.
                existing.Result = null;
                existing.Error = guard.BuildRefusalMessage(call.Function.Name);

                _traceLog.Warn<AgentRunner>($"[LOOP GUARD] Agent {agentId} issued tool call '{call.Function.Name}' with identical arguments on {guard.MaxConsecutiveIdenticalTurns} consecutive turns; refusing execution of {call.Id}.");
            }
        }

        /// <summary>
        /// Own cost plus the stored subtree total must not exceed this agent's (effective) limit.
        /// </summary>
        private async Task<AgentCostLimitCheck> CheckCostLimitAsync(Agent reloaded, decimal ownCost, bool atLimit)
        {
            // With no reloaded agent, no check is made and the caller receives null.
            if (reloaded == null)
            {
                return null;
            }

            // The budget chain is loaded from the parent, and only when the agent has one.
            IReadOnlyList<AgentCostBudgetLink> chain = reloaded.ParentAgentId.HasValue
                ? await _agentRepository.GetCostBudgetChainAsync(reloaded.ParentAgentId.Value)
                : null;

            // The fifth argument is the passed cost minus the stored `TotalCost`. Example: an own
            // cost of 1.50 against a stored 1.20 passes 0.30.
            return AgentCostBudget.Check(
                McpExecutionPolicy.EffectiveCostLimit(reloaded),
                ownCost,
                reloaded.DescendantCost,
                chain,
                ownCost - reloaded.TotalCost,
                atLimit);
        }

        /// <summary>
        /// Adds each field of the breakdown to the tracker's running totals. A null tracker or
        /// breakdown adds nothing.
        /// </summary>
        private static void AccumulateCost(CostTracker tracker, TokenCostBreakdown breakdown, GptResponse response)
        {
            if (tracker == null || breakdown == null)
            {
                return;
            }

            tracker.TotalCost += breakdown.TotalCost;
            tracker.InputCost += breakdown.InputCost;
            tracker.OutputCost += breakdown.OutputCost;
            tracker.CachedCost += breakdown.CachedInputCost;
            tracker.CacheWriteCost += breakdown.CacheWriteCost;
            tracker.InputAudioCost += breakdown.InputAudioCost;
            tracker.OutputAudioCost += breakdown.OutputAudioCost;
            tracker.OutputImageCost += breakdown.OutputImageCost;
            tracker.MarkupCost += breakdown.MarkupCost;
            tracker.ReportedCost += breakdown.ReportedCost;
            tracker.InputTokens += breakdown.InputTokens;
            tracker.OutputTokens += breakdown.OutputTokens;
            tracker.CachedTokens += breakdown.CachedInputTokens;
            tracker.CacheWriteTokens += breakdown.CacheWriteTokens;
            tracker.InputAudioTokens += breakdown.InputAudioTokens;
            tracker.OutputAudioTokens += breakdown.OutputAudioTokens;
            tracker.OutputImageTokens += breakdown.OutputImageTokens;
            tracker.ReasoningTokens += breakdown.ReasoningTokens;
            // Total tokens count input, output, cached and cache-write tokens only. Reasoning,
            // audio and image token counts are not added here. Example: 100 input, 50 output, 20
            // cached and 0 written give 170.
            tracker.TotalTokens += breakdown.InputTokens + breakdown.OutputTokens + breakdown.CachedInputTokens + breakdown.CacheWriteTokens;
        }

        private static void ApplyCostSnapshot(
            EditorAiResponse target,
            CostTracker tracker,
            AiModel aiModel,
            int? contextUsedTokens,
            TokenCostBreakdown inProgress = null)
        {
            CostSnapshot.Apply(target, tracker, aiModel, contextUsedTokens, inProgress);
        }

        private static int? TryParseRequestedTokensFromError(string errorBody)
        {
            if (string.IsNullOrEmpty(errorBody))
            {
                return null;
            }

            try
            {
                // Only a match whose "tokens" group parses as a positive `int` is returned. A
                // zero, a negative value, or a number too large for `int` fails `TryParse` or the
                // check and yields null.
                var match = RequestedTokensRegex.Match(errorBody);
                if (match.Success && int.TryParse(match.Groups["tokens"].Value, out var tokens) && tokens > 0)
                {
                    return tokens;
                }
            }
            catch
            {
                // regex parsing should never throw for our constant pattern, but guard anyway
            }

            return null;
        }
    }
}
