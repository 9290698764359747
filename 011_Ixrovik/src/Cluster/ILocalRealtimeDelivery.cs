/*
 * Delivers a realtime envelope locally, either generally or to one given session route.
 */
using System.Threading.Tasks;

namespace Ixrovik.Cluster;

public interface ILocalRealtimeDelivery
{
    Task DeliverAsync(ClusterRealtimeEnvelope envelope);

    Task DeliverToSessionAsync(ClusterRealtimeEnvelope envelope, ClusterSessionRoute session);
}
