/*
 * Two plain records describe a cluster instance: the registration shape holds what an instance
 * reports about itself, and the route shape holds the same fields plus LastHeartbeatUtc. Neither
 * type validates anything, so every string member may be null.
 */
using System;

namespace Ixrovik.Cluster;

public sealed class ClusterInstanceRegistration
{
    public string? InstanceId { get; set; }

    public string? Type { get; set; }

    public string? BaseUrl { get; set; }

    public string? Status { get; set; }

    public string? LastSeenMachineName { get; set; }

    public string? PublicSigningKey { get; set; }

    public string? SigningKeyId { get; set; }

    public string? CapabilitiesJson { get; set; }
}

public sealed class ClusterInstanceRoute
{
    public string? InstanceId { get; set; }

    public string? Type { get; set; }

    public string? BaseUrl { get; set; }

    public string? Status { get; set; }

    public DateTime LastHeartbeatUtc { get; set; }

    public string? LastSeenMachineName { get; set; }

    public string? PublicSigningKey { get; set; }

    public string? SigningKeyId { get; set; }

    public string? CapabilitiesJson { get; set; }
}
