namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class UpsertProjectPropertiesRequest
    {
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Entries carry no PropertyId, so PropertyKey is the only field that can match an existing
        /// ProjectProperty.
        /// </summary>
        [JsonProperty("properties")]
        [System.Text.Json.Serialization.JsonPropertyName("properties")]
        public List<ProjectPropertyUpsertInput> Properties { get; set; }
    }
}
