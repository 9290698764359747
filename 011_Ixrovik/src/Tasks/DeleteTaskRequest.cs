/*
 * Deletion request carrying just the task's Guid.
 */
using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Tasks;

/// <summary>The task to delete.</summary>
[PreserveNames]
public class DeleteTaskRequest
{
    /// <summary>
    /// Either JSON library binds this from key taskId.
    /// </summary>
    [JsonProperty("taskId")]
    [JsonPropertyName("taskId")]
    public Guid TaskId { get; set; }
}
