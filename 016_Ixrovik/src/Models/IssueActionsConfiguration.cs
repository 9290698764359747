/*
 * Holds issue-action settings that Newtonsoft.Json maps to camel-case names. A new instance starts
 * enabled, with the AwaitingConfirmation completion effect.
 */
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class IssueActionsConfiguration
{
    [JsonProperty("id")]
    public Guid Id { get; set; }

    [JsonProperty("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonProperty("completionEffect")]
    public string CompletionEffect { get; set; }
        = "AwaitingConfirmation";
}
