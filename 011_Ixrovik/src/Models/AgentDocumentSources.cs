namespace Ixrovik.Models
{
    /// <summary>
    /// Well-known <see cref="AgentDocument.Source"/> values that mark provenance.
    /// </summary>
    public static class AgentDocumentSources
    {
        /// <summary>A document uploaded by a user.</summary>
        public const string Upload = "upload";

        /// <summary>A document produced by an agent (for example a revised draft).</summary>
        public const string Agent = "agent";

        /// <summary>
        /// True when the document was produced by an agent.
        /// </summary>
        public static bool IsAgent(string source)
        {
            // Case-insensitive, so "Agent" also matches. Null or any unknown value returns false,
            // which does not by itself mean the document is an upload.
            return string.Equals(source, Agent, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
