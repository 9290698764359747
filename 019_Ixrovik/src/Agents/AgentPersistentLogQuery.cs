/*
 * Optional filter values for reading persistent agent log rows, with SearchTerm for free text and
 * Limit for the row count.
 */
using System;

namespace Ixrovik.Agents
{
    public class AgentPersistentLogQuery
    {
        public Guid? AgentId { get; set; }

        public Guid? ProjectId { get; set; }

        public Guid? TaskId { get; set; }

        public Guid? RunId { get; set; }

        public string EventType { get; set; }

        public string Stage { get; set; }

        public string Status { get; set; }

        public string Source { get; set; }

        public string SearchTerm { get; set; }

        public bool? Success { get; set; }

        /// <summary>
        /// Starts at 200, the same default as the service's read methods.
        /// </summary>
        public int Limit { get; set; } = 200;
    }
}
