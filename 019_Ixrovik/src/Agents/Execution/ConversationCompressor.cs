/*
 * Turns a list of chat messages into a short summary by sending them to a model as one serialized
 * transcript. CompressMessagesAsync checks its inputs, has BuildCompressionPrompt produce a
 * two-message request (a system message holding the instructions and transcript, then a fixed user
 * request), sends it through the client's GetResponse and returns the trimmed reply text. Each
 * failure in CompressMessagesAsync (empty input, null client, blank reply or any exception) is
 * logged through the trace log and returns null instead of throwing, so callers must treat null as
 * no summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents.Tracing;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Service for compressing conversation history using AI summarization.
    /// </summary>
    public class ConversationCompressor : IConversationCompressor
    {
        private readonly ITraceLog _traceLog;

        public ConversationCompressor(ITraceLog traceLog)
        {
            // Rejecting a null trace log here matters because every path in CompressMessagesAsync,
            // including error handling, writes to it.
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Compresses a list of individual messages by summarizing them using AI.
        /// </summary>
        public async Task<string> CompressMessagesAsync(
            System.Guid agentId,
            List<ChatMessage> messagesToCompress,
            ChatGptApiClient client,
            AiModel model,
            CancellationToken cancellationToken = default)
        {
            // A null or empty list only logs a warning and returns null; no model call is made.
            if (messagesToCompress == null || messagesToCompress.Count == 0)
            {
                _traceLog.Warn<ConversationCompressor>($"No messages to compress for agent {agentId}");
                return null;
            }

            if (client == null)
            {
                _traceLog.Error<ConversationCompressor>($"ChatGptApiClient is null for agent {agentId}");
                return null;
            }

            // The try covers both prompt building and the model call, so any exception, including
            // cancellation through cancellationToken, is logged and turned into a null result.
            try
            {
                _traceLog.Info<ConversationCompressor>($"[COMPRESSION] Starting compression for agent {agentId}, compressing {messagesToCompress.Count} messages");

                // Build compression prompt
                var compressionMessages = BuildCompressionPrompt(messagesToCompress);

                // Call AI to generate summary
                var response = await client.GetResponse(
                    model,
                    compressionMessages,
                    null,
                    null,
                    null,
                    false,
                    false,
                    cancellationToken
                );

                // A reply of only whitespace is treated the same as a null reply.
                if (response == null || string.IsNullOrWhiteSpace(response.Content))
                {
                    _traceLog.Error<ConversationCompressor>($"[COMPRESSION] AI returned null or empty response for agent {agentId}");
                    return null;
                }

                // The logged length is that of the trimmed text, which is exactly what gets
                // returned.
                var summary = response.Content.Trim();
                _traceLog.Info<ConversationCompressor>($"[COMPRESSION] Successfully compressed {messagesToCompress.Count} messages to summary ({summary.Length} chars) for agent {agentId}");

                return summary;
            }
            catch (Exception ex)
            {
                _traceLog.Error<ConversationCompressor>($"[COMPRESSION] Error compressing messages for agent {agentId}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the compression prompt that will be sent to the AI.
        /// </summary>
        private List<ChatMessage> BuildCompressionPrompt(List<ChatMessage> messagesToCompress)
        {
            // The whole conversation goes into one string, so the model sees the old messages as
            // quoted text rather than as its own chat turns.
            var sb = new StringBuilder();
            
            sb.AppendLine("You are summarizing a conversation history to reduce context window usage while preserving essential information.");
            sb.AppendLine();
            sb.AppendLine("Instructions:");
            sb.AppendLine("1. Preserve all key decisions, outcomes, and important context");
            sb.AppendLine("2. Keep important identifiers (item IDs, field names, component IDs, GUIDs)");
            sb.AppendLine("3. Maintain chronological flow of the conversation");
            sb.AppendLine("4. Summarize user requests and their resolutions");
            sb.AppendLine("5. Preserve any errors encountered and how they were resolved");
            sb.AppendLine("6. Keep tool call results that are still relevant (IDs, counts, selected fields)");
            sb.AppendLine("7. Target a significant reduction in length while maintaining all critical information");
            sb.AppendLine();
            sb.AppendLine("Format the summary as a clear, structured narrative that captures the conversation's progression.");
            sb.AppendLine();
            sb.AppendLine("Conversation to summarize:");
            sb.AppendLine("---");

            // Serialize all messages
            foreach (var message in messagesToCompress)
            {
                // A message with a blank role is skipped entirely, including its content and tool
                // calls.
                if (string.IsNullOrWhiteSpace(message.Role))
                    continue;

                sb.AppendLine();
                sb.AppendLine($"[{message.Role}]");
                
                // The name line is written only when it adds something; a message with role "tool"
                // and name "tool" gets no Name line.
                if (!string.IsNullOrWhiteSpace(message.Name) && message.Name != message.Role)
                {
                    sb.AppendLine($"Name: {message.Name}");
                }

                // Extract content
                var content = message.Content?.ToString() ?? string.Empty;
                // Content is rendered with ToString, so null content becomes an empty string and
                // is left out.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    sb.AppendLine(content);
                }

                // Handle tool calls if present
                if (message.tool_calls != null && message.tool_calls.Any())
                {
                    // Only the count and function names of tool calls are recorded, not their
                    // arguments; a call with no function or no name is listed as "unknown".
                    sb.AppendLine($"Tool calls: {message.tool_calls.Count}");
                    foreach (var toolCall in message.tool_calls)
                    {
                        sb.AppendLine($"  - {toolCall.Function?.Name ?? "unknown"}");
                    }
                }

                // Each entry is laid out as a blank line, "[role]", an optional name line, the
                // content and tool calls, then this closing "---" delimiter.
                sb.AppendLine("---");
            }

            // Create a system message with the compression prompt followed by the user request
            var compressionMessages = new List<ChatMessage>
            {
                new ChatMessage
                {
                    // The system message carries both the instructions and the transcript, while
                    // the user message only asks for the summary.
                    Role = "system",
                    Content = sb.ToString(),
                    Name = "System"
                },
                new ChatMessage
                {
                    Role = "user",
                    Content = "Please provide a concise summary of this conversation that preserves all essential information.",
                    Name = "User"
                }
            };

            return compressionMessages;
        }
    }
}
