namespace Ixrovik.Models
{
    using System;
    using Newtonsoft.Json;
    using Ixrovik.Operations;

    /// <summary>
    /// Each property has both a Newtonsoft.Json and a System.Text.Json name, so either serializer
    /// writes the same keys. A rename must change both attributes.
    /// </summary>
    [PreserveNames]
    public class ToolCallStreamData
    {
        [JsonPropertyAttribute("id")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("id")]
        public string Id { get; set; }

        [JsonPropertyAttribute("displayName")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyAttribute("name")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("name")]
        public string Name { get; set; }

        [JsonPropertyAttribute("arguments")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("arguments")]
        public object Arguments { get; set; }

        [JsonPropertyAttribute("messageId")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("messageId")]
        public Guid? MessageId { get; set; }

        /// <summary>
        /// Typed object, not bool, so any JSON value passes through as given.
        /// </summary>
        [JsonPropertyAttribute("requiresApproval")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("requiresApproval")]
        public object RequiresApproval { get; set; }

        [JsonPropertyAttribute("state")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("state")]
        public string State { get; set; }

        [JsonPropertyAttribute("reviewing")]
        [System.Text.Json.Serialization.JsonPropertyNameAttribute("reviewing")]
        public bool Reviewing { get; set; }
    }
}
