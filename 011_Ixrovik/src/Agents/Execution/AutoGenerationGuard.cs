using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One agent's resolved generation within its agent graph, as read in a single
    /// consistent snapshot.
    /// </summary>
    public sealed class AgentGenerationLink
    {
        public Guid AgentId { get; set; }
        public Guid? ParentAgentId { get; set; }
        /// <summary>
        /// Lifecycle generation; removal must advance it so a restored identity never
        /// matches an old review after a remove-and-restore cycle.
        /// </summary>
        public long Generation { get; set; }
        /// <summary>
        /// Depth is carried as read; nothing here checks it against ParentAgentId.
        /// </summary>
        public int Depth { get; set; }
    }

    /// <summary>
    /// The authority snapshot for an execution identity. A reviewed call that does not
    /// carry the snapshot's digest is refused rather than trusted.
    /// </summary>
    public sealed class AutoAuthoritySnapshot
    {
        /// <summary>True when the identity may execute at this snapshot.</summary>
        public bool Eligible { get; set; }
        /// <summary>False when the subject agent is missing or superseded for the snapshot.</summary>
        public bool Found { get; set; }
        /// <summary>
        /// Reason and Generation are informational; the binding check reads only Eligible and
        /// Digest.
        /// </summary>
        public string Reason { get; set; }
        public long Generation { get; set; }
        /// <summary>Digest of the stored generation rows the snapshot was read from.</summary>
        public string Digest { get; set; }
    }
}
