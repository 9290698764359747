namespace Ixrovik.Cluster;

/// <summary>
/// Route contract for Ixrovik's internal platform services.
/// Deliberately environment-agnostic. These service-internal routes are not a
/// stable public URL contract and intentionally do not carry an application prefix.
/// Application roots register the boundary prefix explicitly at their host/proxy
/// integration point: requests arrive here with no HttpRequest.PathBase. No legacy
/// route aliases or compatibility shims. Cluster peers all run the same protocol
/// version, so protocol errors intentionally remain visible instead of being masked.
/// </summary>
public static class ClusterInternalRoutes
{
    /// <summary>
    /// Routes carry no application prefix; hosts add it at their proxy boundary.
    /// </summary>
    public const string RealtimeDeliver = "/ixrovik/internal/realtime/deliver";
    /// <summary>
    /// Base of every route in ClusterAgentRoutes.
    /// </summary>
    public const string AgentsPrefix = "/ixrovik/internal/agents";
}
