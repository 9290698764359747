/*
 * Sends a realtime envelope to one cluster instance route; the bool reports delivery.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ixrovik.Cluster;

public interface IClusterInternalRealtimeClient
{
    Task<bool> DeliverAsync(ClusterInstanceRoute destination, ClusterRealtimeEnvelope envelope);
}
