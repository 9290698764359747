/*
 * Holds a session's ids, its seat use and its connection state; the heartbeat time is nullable.
 */
#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>One editing session connected to a cluster instance.</summary>
[PreserveNames]
public class ClusterSessionDto
{
    /// <summary>
    /// SessionId is a Guid, while UserId and BrowserId are strings.
    /// </summary>
    public Guid SessionId { get; set; }
    public string UserId { get; set; }
    public string BrowserId { get; set; }
    public bool ConsumesLicenseSeat { get; set; }
    public string ConnectionState { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
}
