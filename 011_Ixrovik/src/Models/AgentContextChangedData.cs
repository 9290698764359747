#nullable disable
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>agentContextChanged</c> SignalR event.
/// </summary>
[PreserveNames]
public class AgentContextChangedData
{
    public string State { get; set; }
    /// <summary>
    /// An open map; values are serialized by their runtime type.
    /// </summary>
    public Dictionary<string, object> AdditionalData { get; set; }
    public List<ChildAgentInfo> ChildAgents { get; set; }
}
