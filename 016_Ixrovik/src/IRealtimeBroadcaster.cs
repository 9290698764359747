/*
 * Contract for pushing typed payloads to every client, to one named user, or to one agent's
 * subscribers as seen by a user, with each call returning a bool.
 */
using System;
using Ixrovik.ComponentProviders;

namespace Ixrovik
{
    public interface IRealtimeBroadcaster
    {
        bool BroadcastMessageToEveryone(string type, object payload);

        bool SendMessageToUser(string type, object payload, string userName);

        bool SendMessageToAgentSubscribers(Guid agentId, string userName, string type, object payload);
    }
}
