using System.Threading.Channels;
using System.Threading.Tasks;

namespace Ixrovik.Cluster;

/// <summary>
/// Routes realtime envelopes locally or to other instances.
/// </summary>
public interface IClusterRealtimeRouter
{
    /// <summary>
    /// Normal async route, and the fallback when ordered enqueue fails.
    /// </summary>
    Task RouteAsync(ClusterRealtimeEnvelope envelope);

    /// <summary>
    /// Allocation-free caller-thread handoff for already lifecycle-ordered events.
    /// A false result means the event queue is temporarily unavailable; callers must
    /// then fall back to the normal async route instead of losing or reordering it.
    /// </summary>
    bool TryEnqueueRouteOrdered(ClusterRealtimeEnvelope envelope);

    /// <summary>
    /// Handles an envelope received from another instance.
    /// </summary>
    Task DeliverFromRemoteAsync(ClusterRealtimeEnvelope envelope);
}
