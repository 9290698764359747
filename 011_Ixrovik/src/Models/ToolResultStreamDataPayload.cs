/*
 * Payload streamed for the result of one tool call. It links back to the call and the message,
 * carries the result text or an error, and records truncation and timing. Each property pins one
 * key for Newtonsoft.Json and System.Text.Json, so both attributes change together on a rename.
 */
namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    [PreserveNames]
    public class ToolResultStreamDataPayload
    {
        /// <summary>
        /// String id of the tool call this result belongs to.
        /// </summary>
        [JsonPropertyAttribute("toolCallId")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("toolCallId")]
        public string ToolCallId { get; set; }

        [JsonPropertyAttribute("messageId")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("messageId")]
        public Guid? MessageId { get; set; }

        [JsonPropertyAttribute("result")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("result")]
        public string Result { get; set; }

        [JsonPropertyAttribute("richContent")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("richContent")]
        public string RichContent { get; set; }

        /// <summary>
        /// Error is a separate string from Result, so a reader checks both and does not infer
        /// failure from Result alone.
        /// </summary>
        [JsonPropertyAttribute("error")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("error")]
        public string Error { get; set; }

        [JsonPropertyAttribute("functionArguments")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("functionArguments")]
        public string FunctionArguments { get; set; }

        [JsonPropertyAttribute("displayName")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyAttribute("functionName")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("functionName")]
        public string FunctionName { get; set; }

        /// <summary>
        /// A plain bool defaulting to false, so a payload built without setting it reports no
        /// truncation; OriginalLength carries the uncut size.
        /// </summary>
        [JsonPropertyAttribute("truncated")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("truncated")]
        public bool Truncated { get; set; }

        /// <summary>
        /// The length of Result before it was cut; null when nothing was cut.
        /// </summary>
        [JsonPropertyAttribute("originalLength")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("originalLength")]
        public int? OriginalLength { get; set; }

        /// <summary>
        /// Nullable milliseconds; null leaves the response time unreported.
        /// </summary>
        [JsonPropertyAttribute("responseTimeMs")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("responseTimeMs")]
        public int? ResponseTimeMs { get; set; }
    }
}
