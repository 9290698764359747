using System.Globalization;

namespace Ixrovik.Agents
{
    /// <summary>
    /// The size limits on what an agent records as its own documents through
    /// its tools.
    /// </summary>
    /// <remarks>
    /// Every determination returns a refusal as text; a null determination
    /// means the recording may proceed.
    /// </remarks>
    internal static class AgentWrittenDocumentLimits
    {
        /// <summary>One call carries at most this many bytes of text.</summary>
        public const long MaxChunkBytes = 200L * 1024;

        /// <summary>A recording produces at most this many bytes of document.</summary>
        public const long MaxDocumentBytes = 2L * 1024 * 1024;

        /// <summary>
        /// Everything an agent records as documents together is at most this
        /// many bytes.
        /// </summary>
        public const long MaxAgentTotalBytes = 20L * 1024 * 1024;

        /// <summary>
        /// The refusal for a chunk carrying more than the limit, or null
        /// when the size is acceptable.
        /// </summary>
        public static string ChunkTooLarge(long bytes)
        {
            // The limit is inclusive: exactly 204,800 bytes passes.
            if (bytes <= MaxChunkBytes)
            {
                return null;
            }

            return $"chunk-too-large: one call can carry at most {Bytes(MaxChunkBytes)} bytes (200 KB) of text, this one carries {Bytes(bytes)}. " +
                   "Create the document with its first sections and add the rest with update-document (append), one section per call.";
        }

        /// <summary>
        /// The refusal for a document that would exceed the limit, or null
        /// when it fits.
        /// </summary>
        public static string DocumentTooLarge(long bytes)
        {
            // The limit is inclusive: exactly 2,097,152 bytes passes.
            if (bytes <= MaxDocumentBytes)
            {
                return null;
            }

            return $"document-too-large: the document would be {Bytes(bytes)} bytes; a document can be at most {Bytes(MaxDocumentBytes)} bytes (2 MB). " +
                   "Split it into several documents.";
        }

        /// <summary>
        /// The refusal when writing a document of the given size would take an
        /// agent past its combined limit, given the bytes its other documents
        /// already hold, or null when it fits. A document being replaced must
        /// not be counted in the other bytes.
        /// </summary>
        public static string AgentTotalExceeded(long otherBytes, long documentBytes)
        {
            // Example: 19 MB of others plus a 2 MB document is 21 MB, which is refused. If a
            // replaced document were counted in otherBytes, it would be counted twice.
            if (otherBytes + documentBytes <= MaxAgentTotalBytes)
            {
                return null;
            }

            return QuotaExceeded;
        }

        /// <summary>
        /// The refusal for a change that does not fit in the agent's combined limit.
        /// </summary>
        public static string QuotaExceeded
        {
            // The text is built fresh on each read. It names only the combined limit, not the
            // actual sizes.
            get
            {
                return "quota-exceeded: this agent's documents can take at most " +
                       $"{Bytes(MaxAgentTotalBytes)} bytes (20 MB) together, and this change does not fit. " +
                       "Ask the person whether older documents can be removed.";
            }
        }

        private static string Bytes(long value)
        {
            // The invariant culture keeps the comma grouping the same on every server. Example:
            // 20971520 becomes "20,971,520".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
