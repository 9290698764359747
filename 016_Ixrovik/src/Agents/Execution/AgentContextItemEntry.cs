using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One content item in the assistant's context.
    /// </summary>
    public sealed class AgentContextItemEntry
    {
        public string Name { get; set; }
        public string Store { get; set; }
        public string Id { get; set; }
        public string Path { get; set; }

        /// <summary>Empty when the reader may not see the item's type.</summary>
        public string TypeKey { get; set; }
        public string TemplateName { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public bool CreatedByAgent { get; set; }
    }
}
