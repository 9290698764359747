using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Cluster;

namespace Ixrovik.Ai;

/// <summary>
/// Broadcasts agent access invalidation (membership, ownership or visibility changes) to all
/// servers, so that no server keeps serving a cached visibility verdict.
/// </summary>
public sealed class AgentAccessInvalidationHub
{
    public const string InvalidationMessageType = "internal:agent-access:invalidate";
    private readonly IServiceProvider _services;

    public AgentAccessInvalidationHub(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>
    /// Applies the invalidation locally, then broadcasts it to the other servers. Without an agent
    /// id every cached verdict is dropped.
    /// </summary>
    public Task PublishInvalidation(Guid? agentId = null)
    {
        ApplyLocal(agentId);
        return ClusterInternalBroadcast.Send(
            _services.GetService(typeof(IClusterRealtimeRouter)) as IClusterRealtimeRouter,
            InvalidationMessageType,
            agentId.HasValue ? new JObject { ["agentId"] = agentId.Value.ToString() } : new JObject(),
            _services.GetService(typeof(ITraceLog)) as ITraceLog);
    }

    /// <summary>Applies an invalidation another server broadcast; null means every agent.</summary>
    public void ApplyRemoteInvalidation(Guid? agentId)
    {
        ApplyLocal(agentId);
    }

    private void ApplyLocal(Guid? agentId)
    {
        var gate = _services.GetService(typeof(IAgentVisibilityGate)) as IAgentVisibilityGate;
        if (gate == null)
            return;
        if (agentId.HasValue)
            gate.InvalidateAgent(agentId.Value);
        else
            gate.InvalidateAll();
    }
}
