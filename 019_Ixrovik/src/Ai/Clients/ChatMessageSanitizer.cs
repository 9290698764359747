using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Clients
{
    /// <summary>
    /// Utility methods to sanitize chat message payloads before sending
    /// to downstream AI providers.
    /// </summary>
    public static class ChatMessageSanitizer
    {
        /// <summary>
        /// Remove assistant messages that carry no user-visible content AND no tool calls.
        ///
        /// Reasoning models (o-series, gpt-*-codex, deep-reasoning, etc.) sometimes
        /// produce an empty assistant <c>content</c> when they emit only reasoning tokens plus
        /// a tool call. When we round-trip that message in the chat history on the next turn,
        /// Z.ai rejects it with a 400 - "assistant content or tool_calls must be set".
        /// Dropping these empty messages before the request is the cheapest fix that does
        /// not require a per-provider request/response contract.
        ///
        /// The last message in the list is always preserved.
        /// </summary>
        /// <param name="messages">The message list (may be null or empty).</param>
        /// <param name="removedCount">Out: number of empty assistant messages that were filtered.</param>
        /// <returns>A new list with empty assistant messages removed (the input itself if null or empty).</returns>
        public static List<ChatMessage> RemoveEmptyAssistantMessages(List<ChatMessage> messages, out int removedCount)
        {
            removedCount = 0;
            if (messages == null || messages.Count == 0)
            {
                // Null or empty input comes back as the same instance, not a copy, with
                // removedCount left at zero.
                return messages;
            }

            // Otherwise a new list is always returned, even when nothing is dropped, so callers
            // can change it without touching the input list.
            var sanitized = new List<ChatMessage>(messages.Count);
            for (var i = 0; i < messages.Count; i++)
            {
                var msg = messages[i];
                var isLast = i == messages.Count - 1;

                // A null entry has no role, so it is never dropped and passes through as null.
                var isAssistant = string.Equals(msg?.Role, "assistant", StringComparison.OrdinalIgnoreCase);
                var hasEmptyContent = IsEmptyContent(msg?.Content);
                var hasToolCalls = msg?.tool_calls != null && msg.tool_calls.Any();

                // The final message is kept even when it is an empty assistant turn.
                var shouldDrop = isAssistant && hasEmptyContent && !hasToolCalls && !isLast;

                if (shouldDrop)
                {
                    removedCount++;
                    continue;
                }

                sanitized.Add(msg);
            }

            return sanitized;
        }


        /// <summary>
        /// Returns true when the message content counts as empty:
        /// null, empty string, whitespace-only string, or a list with no non-empty text blocks.
        /// </summary>
        public static bool IsEmptyContent(object content)
        {
            if (content == null) return true;

            if (content is string s)
            {
                return string.IsNullOrWhiteSpace(s);
            }

            if (content is List<TextChatContent> list)
            {
                if (list.Count == 0) return true;
                // Null blocks and blocks with blank text both count as empty; one non-blank block
                // makes the whole list count as content.
                return list.All(t => string.IsNullOrWhiteSpace(t?.Text));
            }

            // Type tests match these exact list types only. Any other list type falls through to
            // "not empty", and a List<object> with any element, even a blank string, counts as
            // content.
            if (content is List<object> objList)
            {
                return objList.Count == 0;
            }

            // Images / Video / Audio blocks are considered "content" - not empty.
            return false;
        }
    }
}
