using System.Linq;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Utility class for sanitizing chat messages before sending to AI providers.
    /// </summary>
    public static class ChatMessageSanitizer
    {
        /// <summary>
        /// Removes empty assistant messages from the list.
        /// An assistant message is considered empty if it has an empty text content and no tool calls.
        /// The last message is never removed.
        /// </summary>
        /// <param name="messages">The message list to sanitize.</param>
        /// <param name="removedCount">Output parameter containing the number of messages removed.</param>
        /// <returns>A new list with empty assistant messages removed.</returns>
        public static System.Collections.Generic.List<ChatMessage> RemoveEmptyAssistantMessages(System.Collections.Generic.List<ChatMessage> messages, out int removedCount)
        {
            removedCount = 0;
            
            // A null list is returned as null and an empty list is returned as the same instance,
            // so callers cannot assume a fresh copy.
            if (messages == null || messages.Count == 0)
            {
                return messages;
            }

            // Preallocated to the input size since at most that many messages are kept; the input
            // list is never modified.
            var result = new System.Collections.Generic.List<ChatMessage>(messages.Count);

            for (int i = 0; i < messages.Count; i++)
            {
                var message = messages[i];
                
                // Check if this is the last message (we never remove the last message)
                bool isLastMessage = i == messages.Count - 1;
                
                // Check if message is an empty assistant message
                bool isAssistantMessage = string.Equals(message?.Role, "assistant", System.StringComparison.OrdinalIgnoreCase);
                bool hasEmptyContent = IsEmptyContent(message?.Content);
                // A message with tool calls is kept even with blank text, because the calls
                // themselves carry the turn's content.
                bool hasNoToolCalls = message?.tool_calls == null || !message.tool_calls.Any();
                
                // Keeping the final message even when it is empty leaves the list's last turn
                // intact, e.g. a trailing assistant placeholder survives.
                bool shouldRemove = isAssistantMessage && hasEmptyContent && hasNoToolCalls && !isLastMessage;

                if (shouldRemove)
                {
                    removedCount++;
                    continue;
                }

                result.Add(message);
            }

            return result;
        }

        /// <summary>
        /// Determines if the content is considered empty.
        /// Content can be a string, a list of TextChatContent, or a list of objects.
        /// </summary>
        public static bool IsEmptyContent(object content)
        {
            if (content == null)
            {
                return true;
            }

            // Handle string content
            if (content is string strContent)
            {
                return string.IsNullOrWhiteSpace(strContent);
            }

            // Handle List<TextChatContent>
            if (content is System.Collections.Generic.List<TextChatContent> textContentList)
            {
                // A list whose entries are all null or whitespace text counts as empty, e.g. two
                // items with text "" and " ".
                return textContentList.Count == 0 || textContentList.All(t => string.IsNullOrWhiteSpace(t?.Text));
            }

            // Handle List<object> (for multimodal content)
            if (content is System.Collections.Generic.List<object> objectList)
            {
                // Object lists are only checked for count, so a list holding blank parts still
                // counts as non-empty.
                return objectList.Count == 0;
            }

            // Any other content type is treated as non-empty, so unknown shapes are never removed.
            return false;
        }
    }
}
