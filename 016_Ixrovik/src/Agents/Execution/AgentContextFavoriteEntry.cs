using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One item the user marked as a favorite.
    /// </summary>
    public sealed class AgentContextFavoriteEntry
    {
        public string Store { get; set; }
        public string ItemId { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Language { get; set; }
        public int Priority { get; set; }
    }
}
