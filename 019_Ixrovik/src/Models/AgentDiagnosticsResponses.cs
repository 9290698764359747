/*
 * Response shapes for agent diagnostics: one record per diagnostic event, and one per session that
 * nests a summary of its most recent delivery. Every property carries a Newtonsoft JsonProperty
 * name, so the camelCase JSON keys stay fixed even if a C# property is renamed.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;

    [PreserveNames]
    public class AgentDiagnosticsEventResponse
    {
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("messageType")]
        public string MessageType { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }

        /// <summary>
        /// Nullable, so an event without a sequence number is kept apart from one whose sequence is
        /// 0.
        /// </summary>
        [JsonProperty("seq")]
        public int? Seq { get; set; }

        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("deliveryStatus")]
        public string DeliveryStatus { get; set; }
    }

    [PreserveNames]
    public class AgentDiagnosticsSessionResponse
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        /// <summary>
        /// SessionFound and the flags after it are plain bools, so each reads false when the
        /// producer never sets it.
        /// </summary>
        [JsonProperty("sessionFound")]
        public bool SessionFound { get; set; }

        [JsonProperty("browserMatched")]
        public bool BrowserMatched { get; set; }

        [JsonProperty("isConnected")]
        public bool IsConnected { get; set; }

        [JsonProperty("isSubscribed")]
        public bool IsSubscribed { get; set; }

        [JsonProperty("connectedAt")]
        public DateTime? ConnectedAt { get; set; }

        /// <summary>
        /// Nested object; when this reference is null, the session carries no delivery details at
        /// all.
        /// </summary>
        [JsonProperty("lastDelivery")]
        public AgentDiagnosticsSessionDeliveryResponse LastDelivery { get; set; }
    }

    /// <summary>
    /// The last attempt, success and failure each get their own nullable time, so a reader can
    /// compare them, e.g. a failure later than the last success.
    /// </summary>
    [PreserveNames]
    public class AgentDiagnosticsSessionDeliveryResponse
    {
        [JsonProperty("lastAttemptAt")]
        public DateTime? LastAttemptAt { get; set; }

        [JsonProperty("lastSuccessAt")]
        public DateTime? LastSuccessAt { get; set; }

        [JsonProperty("lastFailureAt")]
        public DateTime? LastFailureAt { get; set; }

        [JsonProperty("lastFailureReason")]
        public string LastFailureReason { get; set; }

        [JsonProperty("lastMessageType")]
        public string LastMessageType { get; set; }

        [JsonProperty("lastSeq")]
        public int? LastSeq { get; set; }

        [JsonProperty("lastDeliveryStatus")]
        public string LastDeliveryStatus { get; set; }
    }
}
