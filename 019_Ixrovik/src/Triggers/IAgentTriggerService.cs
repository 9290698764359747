using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// Service for managing agent trigger subscriptions and firing triggers.
    /// </summary>
    public interface IAgentTriggerService
    {
        /// <summary>
        /// Subscribe an agent to a trigger.
        /// </summary>
        /// <param name="agentId">The agent's ID</param>
        /// <param name="triggerName">Unique trigger name (e.g., "item:saved")</param>
        /// <param name="filterJson">Optional JSON filter config</param>
        Task<AgentTriggerSubscription> SubscribeAsync(Guid agentId, string triggerName, string filterJson = null);

        /// <summary>
        /// Remove a trigger subscription.
        /// </summary>
        Task<bool> UnsubscribeAsync(Guid subscriptionId);

        /// <summary>
        /// Fire a trigger and dispatch to all subscribed agents.
        /// </summary>
        /// <param name="triggerName">Trigger name</param>
        /// <param name="eventData">Event data</param>
        Task FireTriggerAsync(string triggerName, TriggerEventData eventData);

        /// <summary>
        /// Get all trigger subscriptions for an agent.
        /// </summary>
        Task<List<AgentTriggerSubscription>> GetSubscriptionsAsync(Guid agentId);

        /// <summary>
        /// Get all registered trigger definitions.
        /// </summary>
        IReadOnlyList<IAgentTrigger> GetAvailableTriggers();
    }
}
