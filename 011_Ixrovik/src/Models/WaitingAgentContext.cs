/*
 * Describes a task and its agent: task and agent ids, the agent status, the last assistant
 * message, the time of the last user message, and a list of priority signals. Each property
 * carries the same camelCase key for Newtonsoft.Json and System.Text.Json, so both write identical
 * JSON.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Ixrovik.Models;

[PreserveNames]
public class WaitingAgentContext
{
    [JsonProperty("taskId")]
    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; }

    [JsonProperty("taskTitle")]
    [JsonPropertyName("taskTitle")]
    public string? TaskTitle { get; set; }

    [JsonProperty("agentId")]
    [JsonPropertyName("agentId")]
    public string? AgentId { get; set; }

    [JsonProperty("agentStatus")]
    [JsonPropertyName("agentStatus")]
    public string? AgentStatus { get; set; }

    [JsonProperty("lastAssistantMessage")]
    [JsonPropertyName("lastAssistantMessage")]
    public string? LastAssistantMessage { get; set; }

    [JsonProperty("lastUserMessageAt")]
    [JsonPropertyName("lastUserMessageAt")]
    public System.DateTime? LastUserMessageAt { get; set; }

    /// <summary>
    /// Has no initializer, so this list is null until set.
    /// </summary>
    [JsonProperty("prioritySignals")]
    [JsonPropertyName("prioritySignals")]
    public List<string> PrioritySignals { get; set; }
}
