/*
 * Request body that saves a project's task-graph layout: node placements, viewport and
 * orientation, with the same JSON keys pinned for both serializers.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class SaveTaskGraphLayoutRequest
    {
        /// <summary>
        /// Has no updatedAt, so the saved time is never taken from the client.
        /// </summary>
        [JsonProperty("projectId")]
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public Guid ProjectId { get; set; }
        /// <summary>
        /// A missing or null nodes key leaves this null, not an empty list.
        /// </summary>
        [JsonProperty("nodes")]
        [System.Text.Json.Serialization.JsonPropertyName("nodes")]
        public List<TaskGraphLayoutNode> Nodes { get; set; }
        [JsonProperty("viewport")]
        [System.Text.Json.Serialization.JsonPropertyName("viewport")]
        public TaskGraphLayoutViewport Viewport { get; set; }
        /// <summary>
        /// Plain string, so deserialization accepts any orientation text as given.
        /// </summary>
        [JsonProperty("orientation")]
        [System.Text.Json.Serialization.JsonPropertyName("orientation")]
        public string Orientation { get; set; }
    }
}
