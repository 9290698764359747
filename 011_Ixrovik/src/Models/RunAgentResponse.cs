/*
 * Reply sent after starting an agent. The Status enum is left out of Newtonsoft output and goes
 * out under "status" as the string that AgentStatusContract.ToClientStatus returns.
 */
using System;
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public class RunAgentResponse
{
    public Guid AgentId { get; set; }

    [JsonIgnore]
    public AgentExecutionStatus Status { get; set; }

    [JsonProperty("status")]
    public string StatusName => AgentStatusContract.ToClientStatus(Status);

    public string Message { get; set; }
    public string? Reason { get; set; }
    public DateTime StartedAt { get; set; }
}
