using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// A task entry in an agent's task list. Every field is nullable, so missing JSON keys deserialize
/// to null rather than failing.
/// </summary>
[PreserveNames]
public class AgentTodoItem
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("instructions")]
    public string? Instructions { get; set; }

    [JsonProperty("agentProfileId")]
    public Guid? AgentProfileId { get; set; }
}

[PreserveNames]
public class AgentTodoList
{
    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("managed")]
    public bool Managed { get; set; }

    [JsonProperty("items")]
    public List<AgentTodoItem>? Items { get; set; }
}
