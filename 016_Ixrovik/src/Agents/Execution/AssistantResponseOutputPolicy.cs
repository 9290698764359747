namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Validates whether an assistant response actually contains deliverable
    /// content. Some vLLM deployments occasionally serialise tool invocations
    /// only inside a native reasoning field while leaving both
    /// message.content and message.tool_calls null. That is not a valid final
    /// agent answer, even when their finish_reason is tool_calls.
    /// </summary>
    public static class AssistantResponseOutputPolicy
    {
        public static bool IsEmpty(string content, bool hasToolCalls, string reasoning, bool hasReasoningDetails)
        {
            // Reasoning text and details are deliberately ignored: only content or real tool calls
            // make a response non-empty.
            _ = reasoning;
            _ = hasReasoningDetails;
            // Whitespace-only content with no tool calls counts as empty.
            return string.IsNullOrWhiteSpace(content) && !hasToolCalls;
        }

        /// <summary>
        /// Exact stored empty responses can still be a valid continuation
        /// target when a previous run already produced tool activity or when
        /// the current run has resumed from user-authorised tool results.
        /// Synthetic malformed-response retries are not reused as they may
        /// still append their corrective directive to the original history.
        /// </summary>
        public static bool CanCompleteAfterExhaustedEmptyResponse(
            bool producedAssistantOutput,
            bool resumedAfterToolResults)
        {
            return producedAssistantOutput || resumedAfterToolResults;
        }
    }
}
