/*
 * Plain data holder for one entry of AgentContextFormatInput.BrowseHistory, which the assistant's
 * context block is built from.
 */
using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One item the user opened recently.
    /// </summary>
    public sealed class AgentContextBrowseHistoryEntry
    {
        public string Store { get; set; }
        public string ItemId { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Kind is not fixed here, so local and UTC times both pass through unchanged.
        /// </summary>
        public DateTime VisitedAt { get; set; }
    }
}
