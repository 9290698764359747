/*
 * Implements the internal realtime client without any transport: each delivery is logged as
 * dropped, with its message type and destination, and reported as failed.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Ixrovik.Cluster
{
    public sealed class UnconfiguredInternalRealtimeClient : IClusterInternalRealtimeClient
    {
        private readonly ITraceLog _traceLog;

        public UnconfiguredInternalRealtimeClient(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public Task<bool> DeliverAsync(ClusterInstanceRoute destination, ClusterRealtimeEnvelope envelope)
        {
            // Null-conditional access keeps the log line from throwing on a null envelope or
            // destination.
            _traceLog.Warn("[ClusterRealtimeRouter] Internal realtime client is not configured; dropped " + envelope?.MessageType + " for " + destination?.InstanceId);
            return Task.FromResult(false);
        }
    }
}
