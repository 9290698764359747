/*
 * Request body naming a project property to delete, with the same camel-case keys pinned for both
 * Newtonsoft.Json and System.Text.Json.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class DeleteProjectPropertyRequest
    {
        /// <summary>
        /// A rename must change both attributes, or the two serializers read different keys.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        /// <summary>
        /// Deletes by project and key, not by PropertyId.
        /// </summary>
        [JsonProperty("propertyKey")]
        [System.Text.Json.Serialization.JsonPropertyName("propertyKey")]
        public string PropertyKey { get; set; }
    }
}
