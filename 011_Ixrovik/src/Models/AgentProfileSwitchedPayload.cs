/*
 * Carries the agent id, the profile it left and the one it moved to, each as a Guid and a name,
 * plus an original-profile flag and a reason.
 */
#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>agentProfileSwitched</c> SignalR event.
/// </summary>
[PreserveNames]
public class AgentProfileSwitchedPayload
{
    public string AgentId { get; set; }
    public Guid PreviousProfileId { get; set; }
    public string PreviousProfileName { get; set; }
    public Guid NewProfileId { get; set; }
    public string NewProfileName { get; set; }
    public bool IsOriginalProfile { get; set; }
    public string Reason { get; set; }
}
