using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Tool-approval state known to the caller before a batch is replayed.
    /// In-memory decisions are per-call rather than discarded after the first match.
    /// </summary>
    public sealed class ToolCallBatchCandidate
    {
        /// <summary>
        /// True when this call already ran in an earlier pass; its stored result is reused instead
        /// of running it again.
        /// </summary>
        public bool AlreadyExecuted { get; set; }
        public bool ApprovalRequired { get; set; }
        public bool HasInMemoryDecision { get; set; }
        public bool InMemoryApproved { get; set; }
    }

    /// <summary>
    /// The normal execution lane is an admission gate, not a limit on how many
    /// already admitted tools a provider batch can contain. Multiple tools
    /// continue on their existing executor tasks, while calls requiring approval
    /// remain isolated until their dialogue has been resolved.
    /// </summary>
    public static class ToolCallBatchPlanner
    {
        /// <summary>
        /// Order matters: an already executed call is reused even if it needs approval, and a null
        /// candidate falls through to Execute.
        /// </summary>
        public static ToolCallBatchDecision Classify(ToolCallBatchCandidate candidate)
        {
            if (candidate?.AlreadyExecuted == true)
            {
                return ToolCallBatchDecision.ReuseResult;
            }

            if (candidate?.ApprovalRequired != true)
            {
                return ToolCallBatchDecision.Execute;
            }

            if (candidate.HasInMemoryDecision)
            {
                return candidate.InMemoryApproved
                    ? ToolCallBatchDecision.Execute
                    : ToolCallBatchDecision.Reject;
            }

            // Needs approval and no decision is known yet, so the call waits for the approval
            // dialogue.
            return ToolCallBatchDecision.Block;
        }

        /// <summary>
        /// Returns one decision per candidate in input order; a null sequence gives an empty list.
        /// </summary>
        public static IReadOnlyList<ToolCallBatchDecision> Plan(IEnumerable<ToolCallBatchCandidate> candidates)
        {
            return (candidates ?? Enumerable.Empty<ToolCallBatchCandidate>())
                .Select(Classify)
                .ToList();
        }
    }
}
