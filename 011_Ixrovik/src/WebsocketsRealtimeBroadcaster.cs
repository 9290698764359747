/*
 * Implements the realtime broadcaster by passing each call unchanged to the static Websockets
 * helper and returning its boolean result.
 */
using System;
using Ixrovik.Server.Web.Mvc;

namespace Ixrovik;

internal sealed class WebsocketsRealtimeBroadcaster : IRealtimeBroadcaster
{
    /// <summary>
    /// "Everyone" here maps to the Websockets unrestricted-audience broadcast.
    /// </summary>
    public bool BroadcastMessageToEveryone(string type, object payload)
    {
        return Websockets.BroadcastMessageToUnrestrictedAudience(type, payload);
    }

    public bool SendMessageToUser(string type, object payload, string userName)
    {
        return Websockets.SendMessageToUser(type, payload, userName);
    }

    public bool SendMessageToAgentSubscribers(Guid agentId, string userName, string type, object payload)
    {
        return Websockets.SendMessageToAgentSubscribers(agentId, userName, type, payload);
    }
}
