using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The field the user has focused, with the item it is on.
    /// </summary>
    public sealed class AgentContextFieldEntry
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public string ItemName { get; set; }
        public string ItemId { get; set; }
        public string ItemPath { get; set; }

        /// <summary>Blank when the item's store could not be resolved.</summary>
        public string Store { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
    }
}
