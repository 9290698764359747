using System.Collections.Generic;

namespace Ixrovik.Ai
{
    /// <summary>
    /// One content grant as parsed: an item (by id or path) with its operations.
    /// </summary>
    public class ContentAllowanceDefinition
    {
        /// <summary>
        /// The content store the item lives in; null means the configured legacy store.
        /// </summary>
        public string Store { get; set; }
        /// <summary>
        /// Passed to the synchronizer, which tries it as an ID, then as a path.
        /// </summary>
        public string ItemIdentifier { get; set; }
        /// <summary>
        /// One-based line in the raw text, counting blank and comment lines.
        /// </summary>
        public int LineNumber { get; set; }
        public List<string> OperationTypes { get; set; } = new List<string>();
    }
}
