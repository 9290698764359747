/*
 * Describes a task graph's layout: the x/y position of each task node, plus a viewport position
 * and zoom. Every property carries both Newtonsoft.Json and System.Text.Json name attributes, so
 * either serializer reads and writes the same lowercase names.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Models;

[PreserveNames]
public class TaskGraphLayoutNode
{
    [JsonProperty("taskId")]
    [JsonPropertyName("taskId")]
    public Guid TaskId { get; set; }

    [JsonProperty("x")]
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonProperty("y")]
    [JsonPropertyName("y")]
    public double Y { get; set; }
}

[PreserveNames]
public class TaskGraphLayoutViewport
{
    [JsonProperty("x")]
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonProperty("y")]
    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonProperty("zoom")]
    [JsonPropertyName("zoom")]
    public double Zoom { get; set; }
}
