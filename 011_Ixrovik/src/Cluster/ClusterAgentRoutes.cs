namespace Ixrovik.Cluster;

/// <summary>
/// Generic, environment-agnostic internal agent protocol.
/// The environment prefix is intentionally outside this component: absolute ASP.NET
/// authorization and platform routing rules remain untouched. Application roots can
/// adapt or wrap these types without making the protocol or service classes depend on
/// them. No legacy aliases remain: all application and service peers in a
/// deployment must run the same protocol version.
/// </summary>
public static class ClusterAgentRoutes
{
    /// <summary>
    /// Each route is AgentsPrefix plus a fixed suffix, so "/run" becomes
    /// "/ixrovik/internal/agents/run"; there are no aliases, so all peers must share these values.
    /// </summary>
    public const string Run = ClusterInternalRoutes.AgentsPrefix + "/run";
    public const string Stop = ClusterInternalRoutes.AgentsPrefix + "/stop";
    public const string Restart = ClusterInternalRoutes.AgentsPrefix + "/restart";
    public const string ExecutionStatus = ClusterInternalRoutes.AgentsPrefix + "/execution-status";
    public const string Resume = ClusterInternalRoutes.AgentsPrefix + "/resume";
}
