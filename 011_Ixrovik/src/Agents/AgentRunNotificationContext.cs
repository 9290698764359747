using Newtonsoft.Json;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Notification payload for an event of an agent run, sent to the run's subscribers.
    /// </summary>
    public class AgentRunNotificationContext
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }
    }
}
