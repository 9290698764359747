#nullable disable
using System;
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>One registered cluster instance, its liveness and the editing sessions routed to it.</summary>
[PreserveNames]
public class ClusterInstanceDto
{
    public string InstanceId { get; set; }
    public string Type { get; set; }
    public string BaseUrl { get; set; }
    public string Status { get; set; }

    /// <summary>Null when the instance never sent a heartbeat.</summary>
    public DateTime? LastHeartbeatUtc { get; set; }
    public string LastSeenMachineName { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsLive { get; set; }
    public bool IsRoutable { get; set; }
    public bool MissingInternalBaseUrl { get; set; }
    public List<string> Warnings { get; set; }
    public int ConnectedSessionCount { get; set; }
    public List<ClusterSessionDto> Sessions { get; set; }
}
