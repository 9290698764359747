namespace Ixrovik.Agents.Notifications
{
    /// <summary>
    /// Tells the agent's owner that the agent's documents changed, and why when a reason is known.
    /// </summary>
    [PreserveNames]
    public class AgentDocumentsChangedPayload
    {
        public string AgentId { get; set; }
        public string Reason { get; set; }
    }
}
