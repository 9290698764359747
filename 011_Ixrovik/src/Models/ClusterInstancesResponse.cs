#nullable disable
using System.Collections.Generic;

namespace Ixrovik.Models;

/// <summary>The cluster's registered instances as this instance sees them, with its own warnings.</summary>
[PreserveNames]
public class ClusterInstancesResponse
{
    public string CurrentInstanceId { get; set; }
    public string InternalBaseUrl { get; set; }
    public int InstanceHeartbeatTtlSeconds { get; set; }
    public List<string> Warnings { get; set; }
    public List<ClusterInstanceDto> Instances { get; set; }
}
