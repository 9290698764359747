/*
 * Turns one streamed EditorAiResponse into an AgentStreamMessage and hands it to
 * BroadcastMessageToAllClients for the execution. The checks run in a fixed order: a ready-made
 * StreamMessage, then a finished state with messages, then content, tool call, tool result, status
 * and error. The first matching case decides the payload. Content, tool-call and tool-result
 * payloads need a message id from GetAssistantMessageId or the chunk itself. When none resolves,
 * the chunk is logged and dropped instead of broadcast.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading.Channels;
using Ixrovik;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Tools.TextContent;
using Ixrovik.Models;
using Ixrovik.Tasks;

namespace Ixrovik.Agents;

/// <summary>
/// Main orchestrator for agentic workflows.
/// </summary>
public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable
{
    /// <summary>
    /// Converts an EditorAiResponse streaming chunk into a typed AgentStreamMessage
    /// and broadcasts it to all clients of the execution.
    /// </summary>
    private async Task StreamChunkToTypedMessageAsync(Guid agentId, AgentExecution execution, EditorAiResponse chunk)
    {
        // A producer that already built its own stream message skips every mapping below.
        if (chunk.StreamMessage != null)
        {
            // The third argument is null here, while every other path passes the source chunk
            // along with the message.
            await BroadcastMessageToAllClients(execution, chunk.StreamMessage, null);
            return;
        }

        // Computed before the finished-state check, but only the branches after that check use it.
        var messageType = MapChunkToMessageType(chunk);

        // A finished chunk with at least one message is handled here and never reaches the
        // per-type branches. A finished chunk with a null or empty message list falls through to
        // them.
        if (chunk.State == "finished" && chunk.Messages is { Count: > 0 })
        {
            var lastMessage = chunk.Messages.LastOrDefault();
            // Only a non-empty assistant reply is re-sent. A finished chunk whose last message has
            // another role, or empty content, ends at the return below with nothing broadcast.
            if (lastMessage?.Role == "assistant" && !string.IsNullOrEmpty(lastMessage.Content?.ToString()))
            {
                var incrementalContent = lastMessage.Content.ToString()!;

                // The chunk's AssistantMessageIndex picks the id, so the final text attaches to
                // the same message the client has been filling with streamed deltas.
                var msgId = GetAssistantMessageId(agentId, chunk.AssistantMessageIndex);
                if (msgId == null)
                {
                    _traceLog.Error<AgentOrchestrator>(
                        $"[INVARIANT] Dropping finished-state ContentChunk with no resolvable messageId. " +
                        $"agentId={agentId} assistantMessageIndex={chunk.AssistantMessageIndex?.ToString() ?? "null"} " +
                        $"contentLength={incrementalContent.Length}. " +
                        $"Producer must set EditorAiResponse.AssistantMessageIndex.");
                    return;
                }

                // The whole final text goes out as one non-incremental chunk, so the client
                // replaces its content. For content "Hello", PreviousContentLength is 0 and
                // TotalContentLength is 5. The state is forced to "thinking" whatever the chunk
                // said.
                var incrementalChunk = new AgentStreamMessage
                {
                    Type = AgentStreamMessageType.ContentChunk,
                    Data = new AgentContentChunk
                    {
                        IsIncremental = false,
                        DeltaContent = incrementalContent,
                        Reasoning = lastMessage.Reasoning,
                        ReasoningDetails = lastMessage.ReasoningDetails,
                        PreviousContentLength = 0,
                        TotalContentLength = incrementalContent.Length,
                        State = "thinking",
                        MessageId = msgId
                    },
                    Timestamp = DateTime.UtcNow
                };
                await BroadcastMessageToAllClients(execution, incrementalChunk, chunk);
            }
            // Also reached when the last message is not a usable assistant reply, so the finished
            // chunk produces no broadcast at all.
            return;
        }

        // Default payload: any chunk not matched by a branch below is broadcast as the raw
        // EditorAiResponse.
        var messageData = (object)chunk;

        // Content is tested before ToolCall and ToolResult, so a chunk mapped to ContentChunk
        // never has its tool fields sent.
        if (messageType == AgentStreamMessageType.ContentChunk)
        {
            var msgId = GetAssistantMessageId(agentId, chunk.AssistantMessageIndex);

            if (msgId == null)
            {
                // Drop streamed content rather than sending it with a null MessageId.
                _traceLog.Error<AgentOrchestrator>(
                    $"[INVARIANT] Dropping ContentChunk with no resolvable messageId. " +
                    $"agentId={agentId} assistantMessageIndex={chunk.AssistantMessageIndex?.ToString() ?? "null"} " +
                    $"isIncremental={chunk.IsIncremental} deltaLength={chunk.DeltaContent?.Length ?? 0}. " +
                    $"Producer must set EditorAiResponse.AssistantMessageIndex.");
                return;
            }

            // A non-incremental chunk always reports PreviousContentLength 0. A missing or
            // non-positive total falls back to the delta length: delta "abc" with total 0 gives
            // TotalContentLength 3, and a null delta gives 0.
            messageData = new AgentContentChunk
            {
                IsIncremental = chunk.IsIncremental,
                DeltaContent = chunk.DeltaContent,
                Reasoning = chunk.Reasoning,
                ReasoningDetails = chunk.ReasoningDetails,
                PreviousContentLength = chunk.IsIncremental ? chunk.PreviousContentLength : 0,
                TotalContentLength = chunk.TotalContentLength <= 0 ? (chunk.DeltaContent?.Length ?? 0) : chunk.TotalContentLength,
                State = chunk.State,
                MessageId = msgId
            };
        }
        else if (chunk.ToolCall != null)
        {
            // Id resolution order: the tool call's own MessageId, then its AssistantMessageIndex
            // when it is above 0, else the chunk's index. An index of 0 on the tool call therefore
            // counts as unset.
            var msgId = chunk.ToolCall.MessageId
                ?? GetAssistantMessageId(agentId, chunk.ToolCall.AssistantMessageIndex > 0
                    ? chunk.ToolCall.AssistantMessageIndex
                    : chunk.AssistantMessageIndex);

            if (msgId == null)
            {
                _traceLog.Error<AgentOrchestrator>(
                    $"[INVARIANT] Dropping ToolCall with no resolvable messageId. " +
                    $"agentId={agentId} toolCallId={chunk.ToolCall.Id} " +
                    $"toolName={chunk.ToolCall.Name ?? chunk.ToolCall.DisplayName ?? "unknown"} " +
                    $"toolCallAssistantMessageIndex={chunk.ToolCall.AssistantMessageIndex} " +
                    $"chunkAssistantMessageIndex={chunk.AssistantMessageIndex?.ToString() ?? "null"}. " +
                    $"Producer must set ToolCallInfo.MessageId or AssistantMessageIndex.");
                return;
            }

            // The state goes through NormalizeClientStatus so clients get the shared status
            // vocabulary rather than the producer's raw string.
            messageData = new ToolCallStreamData
            {
                Id = chunk.ToolCall.Id,
                DisplayName = chunk.ToolCall.DisplayName,
                Name = chunk.ToolCall.Name,
                Arguments = chunk.ToolCall.Arguments,
                MessageId = msgId,
                State = AgentStatusContract.NormalizeClientStatus(chunk.State),
                RequiresApproval = chunk.ToolCall.RequiresApproval,
                Reviewing = chunk.ToolCall.Reviewing
            };
        }
        else if (chunk.ToolResult != null)
        {
            // Hard-truncate tool Result/RichContent at the broadcast boundary so a
            // single oversized result cannot stall the client; below this cap we
            // pass through unchanged.
            ToolResultStreamDataPayload SerializeToolResultChunk()
            {
                // 98304 characters, that is 96 × 1024, applied separately to Result and to
                // RichContent.
                const int maxPayloadChars = 98304;

                // Same fallback as for tool calls: explicit MessageId, then the tool result's
                // index if positive, then the chunk's index.
                var msgId = chunk.ToolResult.MessageId
                    ?? GetAssistantMessageId(agentId, chunk.ToolResult.AssistantMessageIndex > 0
                        ? chunk.ToolResult.AssistantMessageIndex
                        : chunk.AssistantMessageIndex);

                if (msgId == null)
                {
                    _traceLog.Error<AgentOrchestrator>(
                        $"[INVARIANT] Dropping ToolResult with no resolvable messageId. " +
                        $"agentId={agentId} toolCallId={chunk.ToolResult.ToolCallId} " +
                        $"toolName={chunk.ToolResult.FunctionName ?? chunk.ToolResult.DisplayName ?? "unknown"} " +
                        $"toolResultAssistantMessageIndex={chunk.ToolResult.AssistantMessageIndex} " +
                        $"chunkAssistantMessageIndex={chunk.AssistantMessageIndex?.ToString() ?? "null"}. " +
                        $"Producer must set ToolResultInfo.MessageId or AssistantMessageIndex.");
                    // Null tells the caller below to drop the chunk without broadcasting.
                    return null;
                }

                var resultTruncation = ToolResultStreamPayloadLimiter.Truncate(
                    chunk.ToolResult.Result, maxPayloadChars);
                // Each field is limited on its own, so one oversized field does not shorten the
                // other.
                var richTruncation = ToolResultStreamPayloadLimiter.Truncate(
                    chunk.ToolResult.RichContent, maxPayloadChars);

                // Truncated is true if either field was cut. OriginalLength below carries only the
                // Result length, and it is null when nothing was cut.
                var truncated = resultTruncation.Truncated || richTruncation.Truncated;
                if (truncated)
                {
                    _traceLog.Warn<AgentOrchestrator>(
                        $"Truncated tool result for stream broadcast: tool='{chunk.ToolResult.FunctionName}' " +
                        $"resultChars={resultTruncation.OriginalLength} richContentChars={richTruncation.OriginalLength} " +
                        $"limit={maxPayloadChars}. Full result remains in DB and prompt history.");
                }

                // Error, arguments, names and timing pass through uncut. Only Result and
                // RichContent are limited.
                return new ToolResultStreamDataPayload
                {
                    ToolCallId = chunk.ToolResult.ToolCallId,
                    MessageId = msgId,
                    Result = resultTruncation.Value,
                    RichContent = richTruncation.Value,
                    Error = chunk.ToolResult.Error,
                    FunctionArguments = chunk.ToolResult.FunctionArguments,
                    DisplayName = chunk.ToolResult.DisplayName,
                    FunctionName = chunk.ToolResult.FunctionName,
                    Truncated = truncated,
                    OriginalLength = truncated ? resultTruncation.OriginalLength : null,
                    ResponseTimeMs = chunk.ToolResult.ResponseTimeMs
                };
            }

            var toolResultData = SerializeToolResultChunk();
            // A null payload means no message id resolved. Returning here keeps the raw chunk from
            // going out as the default payload.
            if (toolResultData == null)
            {
                return;
            }
            messageData = toolResultData;
        }
        else if (messageType == AgentStreamMessageType.StatusUpdate && !string.IsNullOrEmpty(chunk.State))
        {
            // Reached only with a non-empty State. A status chunk with an empty state falls
            // through and is broadcast as the raw chunk. Every cost and token total is copied as
            // is for the client to display.
            messageData = new AgentStatusUpdateData
            {
                State = AgentStatusContract.NormalizeClientStatus(chunk.State),
                TotalCost = chunk.TotalCost,
                TotalInputTokenCost = chunk.TotalInputTokenCost,
                TotalOutputTokenCost = chunk.TotalOutputTokenCost,
                TotalCachedTokenCost = chunk.TotalCachedTokenCost,
                TotalCacheWriteTokenCost = chunk.TotalCacheWriteTokenCost,
                TotalImageCost = chunk.TotalImageCost,
                TotalReviewCost = chunk.TotalReviewCost,
                TotalMarkupCost = chunk.TotalMarkupCost,
                TotalReportedCost = chunk.TotalReportedCost,
                TotalInputAudioCost = chunk.TotalInputAudioCost,
                TotalOutputAudioCost = chunk.TotalOutputAudioCost,
                TotalOutputImageCost = chunk.TotalOutputImageCost,
                TotalTokens = chunk.TotalTokens,
                TotalInputTokens = chunk.TotalInputTokens,
                TotalOutputTokens = chunk.TotalOutputTokens,
                TotalCachedTokens = chunk.TotalCachedTokens,
                TotalCacheWriteTokens = chunk.TotalCacheWriteTokens,
                TotalInputAudioTokens = chunk.TotalInputAudioTokens,
                TotalOutputAudioTokens = chunk.TotalOutputAudioTokens,
                TotalOutputImageTokens = chunk.TotalOutputImageTokens,
                TotalReasoningTokens = chunk.TotalReasoningTokens
            };
        }
        else if (messageType == AgentStreamMessageType.Error)
        {
            // Extract error message from chunk.
            string? errorMessage = chunk.Messages?.LastOrDefault()?.Content?.ToString();

            // The client gets the full message list, and the last message's content is also set as
            // the top-level Error text.
            messageData = new AgentErrorStatusData
            {
                State = AgentStatusContract.NormalizeClientStatus(chunk.State),
                Messages = chunk.Messages
            };

            // Send error as separate error message with MessageType.Error
            await BroadcastMessageToAllClients(execution, new AgentStreamMessage
            {
                Type = messageType,
                Data = messageData,
                Error = errorMessage,
                Timestamp = DateTime.UtcNow
            }, chunk);
            // Without this return, the error would be broadcast a second time by the generic send
            // at the end.
            return; // Early return to avoid double broadcast below
        }

        // Shared send for content, tool call, tool result, status and any unmatched type. For
        // unmatched types, messageData is still the raw chunk.
        var message = new AgentStreamMessage
        {
            Type = messageType,
            Data = messageData,
            Timestamp = DateTime.UtcNow
        };

        // The source chunk travels with the typed message into BroadcastMessageToAllClients.
        await BroadcastMessageToAllClients(execution, message, chunk);
    }
}
