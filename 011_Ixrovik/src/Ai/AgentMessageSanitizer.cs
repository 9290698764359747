using System;
using System.Text.RegularExpressions;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Strips quick-action UI JSON from model-visible chat content when structured
    /// quick actions are disabled on the agent profile.
    /// </summary>
    public static class AgentMessageSanitizer
    {
        /// <summary>
        /// Turns [label](command:...) into just the label.
        /// </summary>
        private static readonly Regex CommandLinkRegex = new Regex(
            @"\[([^\]]+)\]\(command:[^)]+\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes a quick-action fence at the end of the text, including one left unclosed because
        /// $ also ends the match.
        /// </summary>
        private static readonly Regex QuickActionFenceRegex = new Regex(
            @"\s*```quick_action_buttons[\s\S]*?(?:```|$)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes everything from an inline quick_action_buttons: { to the end of the text.
        /// </summary>
        private static readonly Regex QuickActionInlineJsonRegex = new Regex(
            @"\s*quick_action_buttons\s*:\s*\{[\s\S]*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string SanitizeAssistantContent(string content, AgentProfile profile)
        {
            return SanitizeAssistantContent(content, profile, false);
        }

        /// <summary>
        /// Scrubs visible quick-action UI text from assistant content before it is
        /// replayed to the non-function-call model on the next turn. Always strips the
        /// legacy <c>quick_action_buttons</c> fence/inline JSON, regardless of the
        /// profile's <c>EnableQuickActions</c> setting, because it is never valid model
        /// output once quick actions are UI-only.
        /// </summary>
        public static string SanitizeForModelReplay(string content)
        {
            if (string.IsNullOrEmpty(content)) return content;

            var sanitized = QuickActionFenceRegex.Replace(content, string.Empty);
            sanitized = QuickActionInlineJsonRegex.Replace(sanitized, string.Empty);
            sanitized = CommandLinkRegex.Replace(sanitized, "$1");
            // Text is trimmed only if something was removed, so untouched content is returned as
            // the same instance.
            return sanitized != content ? sanitized.TrimEnd() : content;
        }

        /// <param name="isStreaming">
        /// When true, also truncates an in-flight quick-action fence (the fence may not
        /// have closed yet on the last SSE chunk).
        /// </param>
        public static string SanitizeAssistantContent(string content, AgentProfile profile, bool isStreaming)
        {
            // A missing profile counts as quick actions enabled, leaving the content unchanged.
            if (string.IsNullOrEmpty(content) || (profile?.EnableQuickActions ?? true))
            {
                return content;
            }

            var sanitized = QuickActionFenceRegex.Replace(content, string.Empty);
            sanitized = QuickActionInlineJsonRegex.Replace(sanitized, string.Empty);

            if (isStreaming)
            {
                // While streaming, a fence marker that is not yet at the end of the text is also
                // cut, along with everything after it.
                var fenceStart = sanitized.LastIndexOf("```quick_action_buttons", StringComparison.OrdinalIgnoreCase);
                if (fenceStart >= 0)
                    sanitized = sanitized.Substring(0, fenceStart);

                // The inline cut matches only the exact "quick_action_buttons:" with no space
                // before the colon.
                var inlineStart = sanitized.LastIndexOf("quick_action_buttons:", StringComparison.OrdinalIgnoreCase);
                if (inlineStart >= 0)
                    sanitized = sanitized.Substring(0, inlineStart);
            }

            sanitized = CommandLinkRegex.Replace(sanitized, "$1");
            return sanitized.TrimEnd();
        }
    }
}
