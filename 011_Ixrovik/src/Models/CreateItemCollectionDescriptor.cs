namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class CreateItemCollectionDescriptor
    {
        /// <summary>
        /// A string, not a Guid, so its format is checked wherever it is parsed, not during
        /// deserialization.
        /// </summary>
        [JsonProperty("id")]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonProperty("language")]
        [System.Text.Json.Serialization.JsonPropertyName("language")]
        public string Language { get; set; }
        /// <summary>
        /// Defaults to 0 when the JSON omits it.
        /// </summary>
        [JsonProperty("version")]
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public int Version { get; set; }
        [JsonProperty("database")]
        [System.Text.Json.Serialization.JsonPropertyName("database")]
        public string Database { get; set; }
    }
}
