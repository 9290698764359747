using System;
using System.Text.RegularExpressions;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Sanitizes assistant-owned message content before it is persisted, streamed, or reloaded.
    /// Structured metadata should be stored separately and never embedded back into assistant content.
    /// </summary>
    public static class AgentMessageSanitizer
    {
        /// <summary>
        /// Keeps only the label; the target runs to the first ')'. Example:
        /// "[Open](command:open?id=1)" becomes "Open".
        /// </summary>
        private static readonly Regex CommandLinkRegex = new Regex(
            @"\[([^\]]+)\]\(command:[^)]+\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Without Multiline, $ is end of content, so only a fence reaching the end is removed,
        /// including one left unclosed.
        /// </summary>
        private static readonly Regex QuickActionFenceRegex = new Regex(
            @"\s*```quick_action_buttons[\s\S]*?(?:```|$)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Everything from "quick_action_buttons" followed by a colon and "{" through the end of
        /// content is dropped.
        /// </summary>
        private static readonly Regex QuickActionInlineJsonRegex = new Regex(
            @"\s*quick_action_buttons\s*:\s*\{[\s\S]*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes assistant-owned structured payloads while preserving natural-language content.
        /// </summary>
        public static string SanitizeAssistantContent(string content, AgentProfile profile)
        {
            return SanitizeAssistantContent(content, profile, isStreaming: false);
        }

        /// <summary>
        /// Removes assistant-owned structured payloads while preserving natural-language content.
        /// Uses a more aggressive sanitization mode for streaming responses to catch partial tags.
        /// </summary>
        public static string SanitizeAssistantContent(string content, AgentProfile profile, bool isStreaming)
        {
            // Nothing is stripped when the profile is null or has quick actions enabled. Null or
            // empty content is returned as is.
            if (string.IsNullOrEmpty(content) || (profile?.EnableQuickActions ?? true))
                return content;

            var sanitized = content;

            // Remove quick-action payloads owned by the assistant pipeline.
            sanitized = QuickActionFenceRegex.Replace(sanitized, string.Empty);
            sanitized = QuickActionInlineJsonRegex.Replace(sanitized, string.Empty);

            // For streaming responses, also check for partial tags that might appear
            // (e.g., "```quick_action" without closing, or "quick_action_buttons" without colon)
            if (isStreaming)
            {
                // Truncation is at the last occurrence; earlier text is kept.
                var fenceStart = sanitized.LastIndexOf("```quick_action_buttons", StringComparison.OrdinalIgnoreCase);
                if (fenceStart >= 0)
                {
                    // Truncate at the backtick fence when we have a partial buttons block.
                    sanitized = sanitized.Substring(0, fenceStart);
                }

                var inlineStart = sanitized.LastIndexOf("quick_action_buttons:", StringComparison.OrdinalIgnoreCase);
                if (inlineStart >= 0)
                {
                    sanitized = sanitized.Substring(0, inlineStart);
                }
            }

            // Command links are rendered as controls by the client. If one leaks into prose,
            // keep the label and drop the executable/credential-bearing command target.
            sanitized = CommandLinkRegex.Replace(sanitized, "$1");

            // Only trailing whitespace is trimmed; leading whitespace is kept.
            return sanitized.TrimEnd();
        }
    }
}
