using Ixrovik.Models;
using System.Collections.Generic;
using System;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Response DTO for getting agents with pagination support
    /// </summary>
    [PreserveNames]
    public class GetAgentsResponse
    {
        /// <summary>
        /// List of agent DTOs
        /// </summary>
        public List<Agent> Agents { get; set; }
        /// <summary>
        /// Total number of agents matching the filter criteria (before pagination)
        /// </summary>
        public int TotalCount { get; set; }
        
        /// <summary>
        /// Whether there are more agents available beyond the current page
        /// </summary>
        public bool HasMore { get; set; }
    }

    /// <summary>
    /// Splits agents into open ones and closed ones grouped by profile.
    /// </summary>
    [PreserveNames]
    public class GetAgentsGroupedByProfileResponse
    {
        public List<Agent> ActiveAgents { get; set; }

        public List<ClosedAgentsByProfileGroup> ClosedAgentsByProfile { get; set; }
    }

    [PreserveNames]
    public class ClosedAgentsByProfileGroup
    {
        /// <summary>
        /// Nullable, so a group can carry no profile ID.
        /// </summary>
        public Guid? ProfileId { get; set; }

        public string ProfileName { get; set; }

        public string ProfileSvgIcon { get; set; }

        /// <summary>
        /// Held apart from Agents, so it need not equal Agents.Count.
        /// </summary>
        public int TotalClosedCount { get; set; }

        public List<Agent> Agents { get; set; }
    }
}
