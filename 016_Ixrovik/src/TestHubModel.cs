/*
 * Shapes hub messages as a type string plus an untyped payload, serialised under camel-case JSON
 * names, and defines the payload for a revoked session.
 */
using System;
using Newtonsoft.Json;

namespace Ixrovik
{
    [PreserveNames]
    public class Message
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("payload")]
        public object Payload { get; set; }
    }

    // ==================== Session Revocation Payloads ====================

    /// <summary>
    /// Payload for session revoked event.
    /// </summary>
    [PreserveNames]
    public class SessionRevokedPayload
    {
        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("sessionId")]
        public Guid SessionId { get; set; }
    }
}
