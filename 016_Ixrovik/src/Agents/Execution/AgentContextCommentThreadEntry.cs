/*
 * Plain data holder for one reply in AgentContextCommentEntry.Thread, kept oldest first.
 */
using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One comment of a thread.
    /// </summary>
    public sealed class AgentContextCommentThreadEntry
    {
        public string Id { get; set; }
        public string Author { get; set; }
        /// <summary>
        /// Kept as a string, so no date parsing happens here.
        /// </summary>
        public string Created { get; set; }
        public string Text { get; set; }
        public string ParentCommentId { get; set; }
    }
}
