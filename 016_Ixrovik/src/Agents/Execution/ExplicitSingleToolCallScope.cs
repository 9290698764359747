/*
 * Recognises a user prompt that asks for exactly one call to a named function, forbids any other
 * function and says to stop after that call, then enforces it for the run. TryCreate returns a
 * scope only when all three phrases are present and the stop phrase names the same tool. Allows
 * then lets the first matching call claim the single slot under a lock, and afterwards accepts
 * only that same call again. A repeat must come from the same assistant message and match the
 * claimed call id, or, when either id is blank, the claimed call index.
 */
using System;
using System.Text.RegularExpressions;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Immutable run constraint created from an unambiguous user prompt such as
    /// "Call the search function exactly once..." plus
    /// "After calling search, stop." Retry amendments cannot replace this scope.
    /// </summary>
    public sealed class ExplicitSingleToolCallScope
    {
        /// <summary>
        /// The tool name may contain only letters, digits, underscores and hyphens, and the match
        /// ignores case.
        /// </summary>
        private static readonly Regex ExactSingleCall = new Regex(
            @"\bcall\s+(?:the\s+)?(?<tool>[a-z0-9_-]+)\s+function\s+exactly\s+once\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The "any other function" words must follow "do not call" within one sentence, because
        /// the gap may not contain a period, exclamation mark or question mark.
        /// </summary>
        private static readonly Regex ExcludesOtherCalls = new Regex(
            @"\bdo\s+not\s+call\b[^.!?]*\bany\s+other\s+function\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly object _sync = new object();
        /// <summary>
        /// The claimed assistant message index, call index and call id stay null until the first
        /// accepted call; they are read and written only inside the lock.
        /// </summary>
        private int? _assistantMessageIndex;
        private int? _toolCallIndex;
        private string _toolCallId;

        private ExplicitSingleToolCallScope(string toolName)
        {
            ToolName = toolName;
        }

        public string ToolName { get; }

        public static ExplicitSingleToolCallScope TryCreate(string userPrompt)
        {
            // The cheaper exclusion check runs first; a prompt without it never creates a scope,
            // however it names the tool.
            if (string.IsNullOrWhiteSpace(userPrompt) || !ExcludesOtherCalls.IsMatch(userPrompt))
            {
                return null;
            }

            var match = ExactSingleCall.Match(userPrompt);
            if (!match.Success)
            {
                return null;
            }

            var toolName = match.Groups["tool"].Value;
            // The captured tool name is escaped and reused, so the stop phrase must name the same
            // tool; "After calling search, stop" and "after calling search stop" both match.
            var stopPattern = @"\bafter\s+calling\s+" + Regex.Escape(toolName) + @"\s*,?\s*stop\b";
            return Regex.IsMatch(userPrompt, stopPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                ? new ExplicitSingleToolCallScope(toolName)
                : null;
        }

        /// <summary>
        /// Atomically accepts the first matching provider invocation and rejects
        /// every other invocation from the same provider response.
        /// </summary>
        public bool Allows(string toolName, int assistantMessageIndex, int toolCallIndex, string toolCallId)
        {
            // Calls to any other tool are rejected before the lock and never claim the slot.
            if (!string.Equals(toolName, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            lock (_sync)
            {
                if (!_assistantMessageIndex.HasValue)
                {
                    _assistantMessageIndex = assistantMessageIndex;
                    _toolCallIndex = toolCallIndex;
                    _toolCallId = toolCallId;
                    return true;
                }

                if (_assistantMessageIndex.Value != assistantMessageIndex)
                {
                    return false;
                }

                var listedIdsAreAvailable =
                    !string.IsNullOrWhiteSpace(_toolCallId) &&
                    !string.IsNullOrWhiteSpace(toolCallId);
                var sameIdentity = listedIdsAreAvailable &&
                    string.Equals(_toolCallId, toolCallId, StringComparison.Ordinal);
                var sameOrdinal = _toolCallIndex == toolCallIndex;

                // With ids on both sides they decide alone: claimed id "a" rejects "b" and accepts
                // "a". When either id is blank, the call index decides instead.
                if (listedIdsAreAvailable && !sameIdentity ||
                    !listedIdsAreAvailable && !sameOrdinal)
                {
                    return false;
                }

                // Records the id once it becomes known, so later checks compare ids instead of
                // indexes.
                if (string.IsNullOrWhiteSpace(_toolCallId) && !string.IsNullOrWhiteSpace(toolCallId))
                {
                    _toolCallId = toolCallId;
                }

                return true;
            }
        }
    }
}
