namespace Ixrovik.Ai;

using Ixrovik.Models;
using System;
using System.Collections.Generic;
using Ixrovik;

/// <summary>
/// Response from GetAgents command.
/// </summary>
[PreserveNames]
public class GetAgentsResponse
{
    /// <summary>
    /// One page of agents; TotalCount is the full match count, and HasMore says further pages
    /// exist.
    /// </summary>
    public List<Agent> Agents { get; set; }
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
}

/// <summary>
/// Response from GetAgentsGroupedByProfile command.
/// </summary>
[PreserveNames]
public class GetAgentsGroupedByProfileResponse
{
    /// <summary>
    /// Closed agents are listed separately, grouped by profile below.
    /// </summary>
    public List<Agent> ActiveAgents { get; set; }
    public List<ClosedAgentsByProfileGroup> ClosedAgentsByProfile { get; set; }
}

/// <summary>
/// Group of closed agents for a specific profile.
/// </summary>
[PreserveNames]
public class ClosedAgentsByProfileGroup
{
    /// <summary>
    /// Nullable, so agents without a profile can form their own group.
    /// </summary>
    public Guid? ProfileId { get; set; }
    public string? ProfileName { get; set; }
    public string? ProfileSvgIcon { get; set; }
    /// <summary>
    /// Count of all closed agents for the profile, which may exceed the agents listed in Agents.
    /// </summary>
    public int TotalClosedCount { get; set; }
    public List<Agent> Agents { get; set; }
    /// <summary>
    /// True when the profile has closed agents that are not listed in Agents.
    /// </summary>
    public bool HasMore { get; set; }
}
