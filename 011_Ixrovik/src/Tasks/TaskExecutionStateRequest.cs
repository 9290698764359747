using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Tasks;

/// <summary>The project whose tasks' execution states are read.</summary>
[PreserveNames]
public class TaskExecutionStateRequest
{
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }
}
