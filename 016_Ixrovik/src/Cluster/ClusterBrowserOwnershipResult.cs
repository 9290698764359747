/*
 * Reports whether ownership changed and lists the revoked session routes, empty by default.
 */
using System.Collections.Generic;

namespace Ixrovik.Cluster;

public sealed class ClusterBrowserOwnershipResult
{
    public bool ChangedOwner { get; set; }

    public List<ClusterSessionRoute> RevokedSessions { get; set; } = new List<ClusterSessionRoute>();
}
