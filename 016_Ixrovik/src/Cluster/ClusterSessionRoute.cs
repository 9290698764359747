/*
 * Describes one connected session in two shapes. The registration is what an instance submits,
 * with connect time and heartbeat refresh interval. The route is the stored view, with last
 * heartbeat, revocation flag and connection state. Both tie a session id to instance, subject,
 * user and browser ids and a licence seat flag.
 */
using System;

namespace Ixrovik.Cluster;

public sealed class ClusterSessionRegistration
{
    public Guid SessionId { get; set; }

    public string? InstanceId { get; set; }

    public string? SubjectId { get; set; }

    public string? UserId { get; set; }

    public string? BrowserId { get; set; }

    public DateTime ConnectedSinceUtc { get; set; }

    public bool ConsumesLicenseSeat { get; set; }

    public string? LastSeenMachineName { get; set; }

    public TimeSpan HeartbeatRefreshAfter { get; set; }
}

public sealed class ClusterSessionRoute
{
    public Guid SessionId { get; set; }

    public string? InstanceId { get; set; }

    public string? SubjectId { get; set; }

    public string? UserId { get; set; }

    public string? BrowserId { get; set; }

    public bool ConsumesLicenseSeat { get; set; }

    public DateTime LastHeartbeatUtc { get; set; }

    public bool IsRevoked { get; set; }

    public string? ConnectionState { get; set; }
}
