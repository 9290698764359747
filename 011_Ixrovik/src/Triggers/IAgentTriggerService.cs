using Ixrovik.Extensions.Changes;

namespace Ixrovik.Triggers;

public interface IAgentTriggerService
{
    /// <summary>
    /// A null filterJson subscribes to the trigger without any filter.
    /// </summary>
    Task<AgentTriggerSubscription> SubscribeAsync(Guid agentId, string triggerName, string filterJson = null);
    /// <summary>
    /// Returns false when no subscription had that id.
    /// </summary>
    Task<bool> UnsubscribeAsync(Guid subscriptionId);
    /// <summary>
    /// Unlike QueueOnceAsync, this call takes no dedupe key, so firing twice queues twice.
    /// </summary>
    Task FireTriggerAsync(string triggerName, TriggerEventData eventData);

    /// <summary>
    /// Queues the parameterized trigger to every agent subscribed to it, at most ONCE
    /// per agent for the given <paramref name="dedupeKey"/>. This is the outside door —
    /// used by source-less schedules (whole-instance break windows and the daily-cap
    /// summary) where no native change has a store/site. It creates that native
    /// TriggerQueueItem directly and never holds an outside source id. Already-queued
    /// agents are skipped, so a window re-armed by a schedule restart does not double-queue.
    /// </summary>
    Task<IReadOnlyList<OutsideTriggerTargetResult>> QueueOnceAsync(string triggerName, TriggerEventData eventData, string dedupeKey);

    /// <summary>
    /// Queues an open admission window that has passed its close time and was not
    /// closed in time (the follow-up-request deadline passing), exactly once per
    /// window via the ledger's sent marker. This is the "sent" half of the
    /// admission ledger: a close-late window still closes and queues its own
    /// summary, so the subscriber who asked is always reported back. Returns the
    /// number queued.
    /// </summary>
    Task<int> QueueDueSummariesAsync();

    /// <summary>
    /// Lists the subscriptions held by a single agent.
    /// </summary>
    Task<List<AgentTriggerSubscription>> GetSubscriptionsAsync(Guid agentId);
    IReadOnlyList<IAgentTrigger> GetAvailableTriggers();
}
