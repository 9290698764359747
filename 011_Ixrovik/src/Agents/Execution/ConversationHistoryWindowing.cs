/*
 * Chooses which stored messages are sent to a provider, and checks a rebuilt transcript for tool
 * calls left without results. Select works on any message type through accessor delegates: it
 * orders history by index then creation date, drops the prefix already covered by a compression
 * summary, then keeps only the most recent user and assistant messages plus the tool results
 * answering calls those messages declare. FindMissingToolCallIds compares expected ids with the
 * tool_call_id of tool-role messages, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Selects the provider-bound window from agent-owned conversation history.
    /// The pair limit and compression checkpoint decide how much is sent.
    /// </summary>
    public sealed class ConversationHistoryWindowSelection<T>
    {
        public IReadOnlyList<T> Messages { get; set; }

        /// <summary>
        /// True only when a summary exists and the marker fell inside the history;
        /// CompressedMessageCount is then the number of leading messages skipped, otherwise zero.
        /// </summary>
        public bool CompressionApplied { get; set; }
        public int CompressedMessageCount { get; set; }
    }

    public static class ConversationHistoryWindowPolicy
    {
        public static ConversationHistoryWindowSelection<T> Select<T>(
            IEnumerable<T> history,
            int pairLimit,
            int? compressionMarkerIndex,
            bool hasCompressedSummary,
            Func<T, string> role,
            Func<T, int> messageIndex,
            Func<T, DateTime> createdDate,
            Func<T, string> messageKey,
            Func<T, string> toolCallId,
            Func<T, IEnumerable<string>> declaredToolCallIds)
        {
            // A null history is treated as empty; ties on message index are broken by creation
            // date.
            var ordered = (history ?? Enumerable.Empty<T>()).OrderBy(messageIndex).ThenBy(createdDate).ToList();

            var compressedCount = compressionMarkerIndex.GetValueOrDefault();
            // The marker is a count of leading messages, honored only with a summary and when it
            // is between 1 and the history length; a marker of 12 on 10 messages is ignored and
            // everything is kept.
            var compressionApplied = hasCompressedSummary && compressedCount > 0 && compressedCount <= ordered.Count;
            var candidates = compressionApplied ? ordered.Skip(compressedCount).ToList() : ordered;

            // A pair limit of zero or less turns trimming off and sends every candidate.
            if (pairLimit > 0)
            {
                var conversationMessages = candidates.Where(message => IsConversationRole(role(message))).ToList();
                // For example, pairLimit 3 keeps the last 6 user/assistant messages; with 10
                // present, the first 4 are dropped.
                var keepConversationCount = pairLimit * 2;

                if (conversationMessages.Count > keepConversationCount)
                {
                    var retained = conversationMessages.Skip(conversationMessages.Count - keepConversationCount).ToList();
                    // Blank keys never enter the set, so messages without a key cannot be kept by
                    // key matching.
                    var retainedKeys = new HashSet<string>(retained.Select(messageKey).Where(key => !string.IsNullOrWhiteSpace(key)), StringComparer.OrdinalIgnoreCase);
                    var retainedToolCallIds = new HashSet<string>(
                        retained.SelectMany(message => declaredToolCallIds(message) ?? Enumerable.Empty<string>())
                            .Where(id => !string.IsNullOrWhiteSpace(id)),
                        StringComparer.OrdinalIgnoreCase);

                    // Once trimming happens, a message survives only if its key matches a retained
                    // one or it is a tool result whose call id a retained message declared; system
                    // and other roles are dropped.
                    candidates = candidates.Where(message =>
                            retainedKeys.Contains(messageKey(message)) ||
                            (string.Equals(role(message), "tool", StringComparison.OrdinalIgnoreCase) &&
                             retainedToolCallIds.Contains(toolCallId(message) ?? string.Empty)))
                        .ToList();
                }
            }

            return new ConversationHistoryWindowSelection<T>
            {
                Messages = candidates,
                CompressionApplied = compressionApplied,
                CompressedMessageCount = compressionApplied ? compressedCount : 0
            };
        }

        private static bool IsConversationRole(string role)
        {
            // Role comparison ignores case, so "User" and "ASSISTANT" both count.
            return string.Equals(role, "user", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Validates the complete request transcript before it may be pinned or sent to a provider.
    /// Returns the expected tool call ids that have no tool result in the rebuilt messages.
    /// </summary>
    public static class ConversationRebuildGuard
    {
        public static List<string> FindMissingToolCallIds(
            IEnumerable<ChatMessage> rebuiltMessages,
            IEnumerable<string> expectedToolCallIds)
        {
            // Blank ids are dropped and duplicates differing only in case collapse to one.
            var expected = (expectedToolCallIds ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (expected.Count == 0)
                return new List<string>();

            // Null messages and tool messages without a call id are ignored.
            var presentResultIds = new HashSet<string>(
                (rebuiltMessages ?? Enumerable.Empty<ChatMessage>())
                    .Where(message => message != null &&
                                      string.Equals(message.Role, "tool", StringComparison.OrdinalIgnoreCase) &&
                                      !string.IsNullOrWhiteSpace(message.tool_call_id))
                    .Select(message => message.tool_call_id),
                StringComparer.OrdinalIgnoreCase);

            // Missing ids come back in the order they were first expected.
            return expected.Where(id => !presentResultIds.Contains(id)).ToList();
        }
    }
}
