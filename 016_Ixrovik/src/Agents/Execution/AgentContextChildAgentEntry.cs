/*
 * Plain data holder for one entry of AgentContextFormatInput.ChildAgents, the agents listed in the
 * assistant's context block.
 */
using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// An agent this agent started.
    /// </summary>
    public sealed class AgentContextChildAgentEntry
    {
        public string Name { get; set; }
        public Guid AgentId { get; set; }
        public string ProfileName { get; set; }
        public string Status { get; set; }
        public string Task { get; set; }
    }
}
