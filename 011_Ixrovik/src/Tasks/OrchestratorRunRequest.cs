using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Tasks;

/// <summary>The project whose runnable tasks the orchestrator starts.</summary>
[PreserveNames]
public class OrchestratorRunRequest
{
    [JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }
}
