/*
 * Turns a slice of chat history into one text summary by asking a model to write it.
 * CompressMessagesAsync checks its inputs, has BuildCompressionPrompt flatten the messages into a
 * two-message prompt, sends that through the supplied client with no tools and no streaming, and
 * returns the trimmed reply. Every failure path (empty input, missing client, blank reply or any
 * thrown exception) is logged and returns null instead of throwing, so callers must treat null as
 * "no summary produced".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Compresses conversation history by summarizing older messages while preserving tool results and key decisions.
    /// </summary>
    public class ConversationCompressor : IConversationCompressor
    {
        private readonly ITraceLog _traceLog;
        
        public ConversationCompressor(ITraceLog traceLog)
        {
            // The trace log is the only dependency held; the client and model arrive with each
            // call, so one instance can serve any agent.
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }
        
        /// <summary>
        /// Compresses a list of messages into a summary, preserving tool results and key decisions.
        /// </summary>
        public async Task<string> CompressMessagesAsync(Guid agentId, List<ChatMessage> messagesToCompress, ChatGptApiClient client, AiModel model, System.Threading.CancellationToken cancellationToken = default)
        {
            // Null and empty lists are treated alike: a warning, not an error, and a null result.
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
            
            try
            {
                _traceLog.Info<ConversationCompressor>($"[COMPRESSION] Starting compression for agent {agentId}, compressing {messagesToCompress.Count} messages");
                
                // Build compression prompt
                var compressionMessages = BuildCompressionPrompt(messagesToCompress);
                
                // Call GPT to compress
                var response = await client.GetResponse(
                    model: model,
                    messages: compressionMessages,
                    functions: null, // No tools for compression
                    callback: null,
                    stream: false,
                    forceJsonResponse: false,
                    cancellationToken: cancellationToken,
                    agentId: null);
                
                // A reply that is only whitespace counts as a failure, the same as no reply at
                // all.
                if (response == null || string.IsNullOrWhiteSpace(response.Content))
                {
                    _traceLog.Error<ConversationCompressor>($"[COMPRESSION] AI returned null or empty response for agent {agentId}");
                    return null;
                }
                
                // Surrounding whitespace is trimmed so the logged length and the returned summary
                // match.
                var compressedContent = response.Content.Trim();
                _traceLog.Info<ConversationCompressor>($"[COMPRESSION] Successfully compressed {messagesToCompress.Count} messages to summary ({compressedContent.Length} chars) for agent {agentId}");
                
                return compressedContent;
            }
            catch (Exception ex)
            {
                // This also catches cancellation raised through the token, so a cancelled call
                // returns null rather than propagating.
                _traceLog.Error<ConversationCompressor>($"[COMPRESSION] Error compressing messages for agent {agentId}: {ex.Message}", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Builds the prompt for GPT to compress messages.
        /// </summary>
        private List<ChatMessage> BuildCompressionPrompt(List<ChatMessage> messagesToCompress)
        {
            // The whole transcript is written into the system message as quoted text, not replayed
            // as separate chat turns, so the model sees it as material to summarize.
            var systemMessage = new StringBuilder();
            systemMessage.AppendLine("You are summarizing a conversation history to reduce context window usage while preserving essential information.");
            systemMessage.AppendLine();
            systemMessage.AppendLine("Instructions:");
            systemMessage.AppendLine("1. Preserve all key decisions, outcomes, and important context");
            systemMessage.AppendLine("2. Keep important identifiers (item IDs, field names, component IDs, GUIDs)");
            systemMessage.AppendLine("3. Maintain chronological flow of the conversation");
            systemMessage.AppendLine("4. Summarize user requests and their resolutions");
            systemMessage.AppendLine("5. Preserve any errors encountered and how they were resolved");
            systemMessage.AppendLine("6. Keep tool call results that are still relevant (IDs, counts, selected fields)");
            systemMessage.AppendLine("7. Target a significant reduction in length while maintaining all critical information");
            systemMessage.AppendLine();
            systemMessage.AppendLine("Format the summary as a clear, structured narrative that captures the conversation's progression.");
            systemMessage.AppendLine();
            systemMessage.AppendLine("Conversation to summarize:");
            systemMessage.AppendLine("---");
            
            // Add messages to compress
            foreach (var message in messagesToCompress)
            {
                // A message with a blank role is skipped entirely, including its content and tool
                // calls.
                if (string.IsNullOrWhiteSpace(message.Role))
                    continue;
                    
                systemMessage.AppendLine();
                systemMessage.AppendLine($"[{message.Role}]");
                // The name line is written only when it differs from the role, compared
                // case-sensitively, so a message with role "user" and name "user" gets no extra
                // line.
                if (!string.IsNullOrWhiteSpace(message.Name) && message.Name != message.Role)
                {
                    systemMessage.AppendLine($"Name: {message.Name}");
                }
                
                // Content is converted with ToString, so non-string content is written as whatever
                // that returns; null becomes empty and prints nothing.
                var content = message.Content?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(content))
                {
                    systemMessage.AppendLine(content);
                }
                
                // Include tool calls if present
                if (message.tool_calls != null && message.tool_calls.Any())
                {
                    // Only the number of tool calls and their function names reach the prompt,
                    // never their arguments; a call without a function is listed as "unknown".
                    systemMessage.AppendLine($"Tool calls: {message.tool_calls.Count}");
                    foreach (var toolCall in message.tool_calls)
                    {
                        systemMessage.AppendLine($"  - {toolCall.Function?.Name ?? "unknown"}");
                    }
                }
                
                // Each message block is closed with the same separator that opens the transcript.
                systemMessage.AppendLine("---");
            }
            
            var compressionMessages = new List<ChatMessage>
            {
                new ChatMessage
                {
                    // The system message carries instructions plus transcript; the following user
                    // message only asks for the summary.
                    Role = "system",
                    Content = systemMessage.ToString(),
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
