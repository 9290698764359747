/*
 * Delivers a cluster realtime envelope on this instance. Internal messages update in-process
 * invalidation hubs. The rest go to local websockets by target kind: all local clients, one user,
 * the topic queue or a single session. Envelopes with any other target kind, or with a session
 * value that is not a GUID, are dropped without error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.Cluster
{
    public sealed class LocalRealtimeDelivery : ILocalRealtimeDelivery
    {
        private readonly EditSessions _sessions;
        private readonly IServiceProvider _services;

        public LocalRealtimeDelivery(EditSessions sessions, IServiceProvider services)
        {
            _sessions = sessions;
            _services = services;
        }

        public async Task DeliverAsync(ClusterRealtimeEnvelope envelope)
        {
            envelope.ValidateForDelivery();
            // Internal types are matched before target kind, so they never reach websocket clients
            // whatever target they carry.
            if (envelope.MessageType.StartsWith("internal:", StringComparison.OrdinalIgnoreCase))
            {
                ApplyInternal(envelope);
                return;
            }

            if (string.Equals(envelope.TargetKind, "broadcast", StringComparison.OrdinalIgnoreCase))
            {
                Websockets.BroadcastMessageToLocalEveryone(envelope.MessageType, ToPayload(envelope.Payload));
                return;
            }

            if (string.Equals(envelope.TargetKind, "user", StringComparison.OrdinalIgnoreCase))
            {
                Websockets.SendMessageToLocalUser(envelope.MessageType, ToPayload(envelope.Payload), envelope.TargetValue);
                return;
            }

            // Topic and userOrTopic envelopes are queued whole, filters included, rather than sent
            // immediately.
            if (string.Equals(envelope.TargetKind, "topic", StringComparison.OrdinalIgnoreCase)
                || string.Equals(envelope.TargetKind, "userOrTopic", StringComparison.OrdinalIgnoreCase))
            {
                Websockets.TryEnqueueLocalClusterEnvelope(envelope);
                return;
            }

            var sessionGuid = default(Guid);
            if (string.Equals(envelope.TargetKind, "session", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(envelope.TargetValue, out sessionGuid))
            {
                await Websockets.SendMessageToSession(sessionGuid, envelope.MessageType, ToPayload(envelope.Payload));
            }
        }

        private void ApplyInternal(ClusterRealtimeEnvelope envelope)
        {
            if (string.Equals(envelope.MessageType, "internal:agent-access:invalidate", StringComparison.OrdinalIgnoreCase))
            {
                Guid? agentId = null;
                var parsed = default(Guid);
                // A missing or unparsable agentId becomes null and is still passed to the hub.
                if (Guid.TryParse(envelope.Payload?["agentId"]?.Value<string>(), out parsed))
                    agentId = parsed;
                // Without a service provider, or when the hub is not registered, invalidation
                // messages are ignored.
                if (_services == null)
                    return;
                _services.GetService<Ixrovik.Ai.AgentAccessInvalidationHub>()?.ApplyRemoteInvalidation(agentId);
                return;
            }

            if (string.Equals(
                envelope.MessageType,
                "internal:settings:invalidate",
                StringComparison.OrdinalIgnoreCase))
            {
                if (_services == null)
                    return;
                // Unrecognised internal message types fall through and are ignored.
                _services.GetService<SettingsInvalidationHub>()?.ApplyRemoteInvalidation(envelope.Payload);
            }
        }

        public async Task DeliverToSessionAsync(ClusterRealtimeEnvelope envelope, ClusterSessionRoute session)
        {
            if (session == null)
                return;

            // The copy is retargeted to the session and goes through DeliverAsync, so it is
            // validated again. An internal message type is still applied internally instead of
            // being sent to the session.
            var sessionEnvelope = CloneForSession(envelope, session.SessionId);
            await DeliverAsync(sessionEnvelope);
        }

        /// <summary>
        /// The payload is deep-cloned and the filters are copied into a new dictionary, so later
        /// changes to the copy do not touch the caller's envelope.
        /// </summary>
        private static ClusterRealtimeEnvelope CloneForSession(ClusterRealtimeEnvelope envelope, Guid sessionId)
        {
            return new ClusterRealtimeEnvelope
            {
                MessageType = envelope.MessageType,
                Payload = envelope.Payload?.DeepClone(),
                TargetKind = "session",
                TargetValue = sessionId.ToString("D"),
                SourceInstanceId = envelope.SourceInstanceId,
                CorrelationId = envelope.CorrelationId,
                Filters = envelope.Filters == null ? null : envelope.Filters.ToDictionary(x => x.Key, x => x.Value)
            };
        }

        /// <summary>
        /// A JSON null token becomes a CLR null, so the websocket sends get null instead of a
        /// null-typed token.
        /// </summary>
        private static object ToPayload(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : token;
        }
    }
}
