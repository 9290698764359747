/*
 * Manages which agents are subscribed to named triggers and, when a trigger fires, queues a prompt
 * on each subscribed agent. Triggers come in through the constructor and are looked up by name
 * without regard to case; subscriptions are read from and written to the agent repository.
 * SubscribeAsync checks the filter, then returns a matching active subscription if one exists or
 * creates a new one. FireTriggerAsync runs each unique subscription through skip checks and, if
 * all pass, queues a prompt. Each step that changes something, plus some skips, is also written to
 * the optional persistent log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Triggers;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// Orchestrates agent trigger subscriptions and delivery.
    /// </summary>
    public class AgentTriggerService : IAgentTriggerService
    {
        private readonly IAgentRepository _agentRepository;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Optional, and may be null; all writes to it go through LogPersistentEventAsync, which
        /// turns a missing service into a no-op.
        /// </summary>
        private readonly Ixrovik.Agents.IAgentPersistentLogService _persistentLogService;
        /// <summary>
        /// Maps trigger names to trigger instances without regard to case, so "ItemSaved" and
        /// "itemsaved" find the same entry.
        /// </summary>
        private readonly Dictionary<string, IAgentTrigger> _triggersByName;

        public AgentTriggerService(IAgentRepository agentRepository, IEnumerable<IAgentTrigger> triggers, ITraceLog traceLog, Ixrovik.Agents.IAgentPersistentLogService persistentLogService = null)
        {
            // Repository and trace log are required; the trigger list and persistent log service
            // may be null.
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService;
            // When two triggers share a name that differs only in case, GroupBy keeps the first
            // one in the sequence and drops the rest. A null sequence gives an empty map, so every
            // later lookup fails and Subscribe throws while Fire returns.
            _triggersByName = (triggers ?? Enumerable.Empty<IAgentTrigger>())
                .GroupBy(t => t.TriggerName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a completed task when no persistent log service was supplied, so callers can
        /// always await it.
        /// </summary>
        private Task LogPersistentEventAsync(Ixrovik.Agents.AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        public IReadOnlyList<IAgentTrigger> GetAvailableTriggers()
        {
            // Sorted by the trigger's own name, so the order does not depend on how the triggers
            // were registered.
            return _triggersByName.Values.OrderBy(t => t.TriggerName).ToList();
        }

        public async Task<List<AgentTriggerSubscription>> GetSubscriptionsAsync(Guid agentId)
        {
            return await _agentRepository.GetTriggerSubscriptionsAsync(agentId);
        }

        /// <summary>
        /// Validation runs before any repository call. Names are matched without regard to case,
        /// and the stored subscription always uses the trigger's own spelling of its name.
        /// </summary>
        public async Task<AgentTriggerSubscription> SubscribeAsync(Guid agentId, string triggerName, string filterJson = null)
        {
            if (agentId == Guid.Empty) throw new ArgumentException("agentId is required");
            if (string.IsNullOrWhiteSpace(triggerName)) throw new ArgumentException("triggerName is required");

            IAgentTrigger trigger;
            if (!_triggersByName.TryGetValue(triggerName, out trigger))
                throw new InvalidOperationException("Unknown trigger '" + triggerName + "'.");

            // Runs before existing subscriptions are read, so a filter it rejects never reaches
            // the repository.
            TriggerFilterValidator.ValidateFilter(trigger, filterJson);

            var existing = await _agentRepository.GetTriggerSubscriptionsAsync(agentId);
            // The filter is normalized once and stored in that form, so later duplicate checks
            // compare like with like.
            var normalizedFilter = TriggerSubscriptionDeduplicator.NormalizeFilter(filterJson);
            // Counts as a duplicate only if the subscription is active, has the same trigger name
            // (ignoring case) and has the same normalized filter, compared exactly. A null filter
            // and an empty one count as equal.
            var match = existing.FirstOrDefault(s =>
                s.IsActive
                && string.Equals(s.TriggerName, trigger.TriggerName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    TriggerSubscriptionDeduplicator.NormalizeFilter(s.Filter) ?? string.Empty,
                    normalizedFilter ?? string.Empty,
                    StringComparison.Ordinal));
            // Returning the existing subscription makes repeat calls idempotent; nothing is logged
            // on this path.
            if (match != null) return match;

            var created = await _agentRepository.AddTriggerSubscriptionAsync(new AgentTriggerSubscription
            {
                Id = Guid.NewGuid(),
                AgentId = agentId,
                TriggerName = trigger.TriggerName,
                Filter = normalizedFilter,
                IsActive = true,
                CreatedAtUtc = DateTime.UtcNow
            });

            await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "trigger",
                Stage = "registered",
                Status = "active",
                Source = "AgentTriggerService.SubscribeAsync",
                Summary = "Subscribed agent to trigger " + trigger.TriggerName,
                Payload = new { trigger = trigger.TriggerName, filter = normalizedFilter },
                Success = true
            });

            return created;
        }

        /// <summary>
        /// An empty id returns false without calling the repository. The result is the repository's
        /// answer on whether anything was removed.
        /// </summary>
        public async Task<bool> UnsubscribeAsync(Guid subscriptionId)
        {
            if (subscriptionId == Guid.Empty) return false;
            var removed = await _agentRepository.RemoveTriggerSubscriptionAsync(subscriptionId);
            if (removed)
            {
                // The event has an empty AgentId because only the subscription id is known here.
                await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
                {
                    AgentId = Guid.Empty,
                    EventType = "trigger",
                    Stage = "unregistered",
                    Status = "inactive",
                    Source = "AgentTriggerService.UnsubscribeAsync",
                    Summary = $"Removed trigger subscription {subscriptionId}",
                    Success = true
                });
            }
            return removed;
        }

        /// <summary>
        /// Fires a trigger by name. For every active subscription that matches the trigger's
        /// filter, a system prompt is queued on the subscribed agent. Exceptions per-subscription
        /// are swallowed and logged so one bad subscription cannot block the rest.
        /// </summary>
        public async Task FireTriggerAsync(string triggerName, TriggerEventData eventData)
        {
            // A blank or unknown trigger name returns without error and without logging.
            if (string.IsNullOrWhiteSpace(triggerName)) return;

            IAgentTrigger trigger;
            if (!_triggersByName.TryGetValue(triggerName, out trigger)) return;

            // The caller's event object is changed in place: its TriggerName is replaced with the
            // trigger's own spelling, and a default timestamp is set to now.
            var data = eventData ?? new TriggerEventData();
            data.TriggerName = trigger.TriggerName;
            if (data.OccurredAtUtc == default(DateTime)) data.OccurredAtUtc = DateTime.UtcNow;

            // Subscriptions are fetched using the trigger's own spelling of its name, not the name
            // the caller passed.
            var subscriptions = await _agentRepository.GetTriggerSubscriptionsByTriggerNameAsync(trigger.TriggerName);
            if (subscriptions == null || subscriptions.Count == 0) return;

            // Duplicates are removed before delivery, so one agent subscribed twice with the same
            // filter gets one prompt.
            var uniqueSubscriptions = TriggerSubscriptionDeduplicator.GetUniqueActiveSubscriptions(subscriptions, trigger.TriggerName);
            foreach (var sub in uniqueSubscriptions)
            {
                try
                {
                    // Checked again inside the loop, so an inactive subscription is skipped even
                    // if it got through deduplication.
                    if (!sub.IsActive) continue;

                    // Ensure the agent doesn't trigger itself, which causes infinite loops.
                    if (data.AgentId.HasValue && data.AgentId.Value == sub.AgentId)
                    {
                        await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "skipped",
                            Status = "ignored",
                            Source = "AgentTriggerService.FireTriggerAsync",
                            Summary = "Skipped self-trigger for " + trigger.TriggerName,
                            Payload = data
                        });
                        continue; // Skip self-triggers
                    }

                    // The checks run in this order: inactive, self-trigger, filter mismatch, empty
                    // prompt, missing agent, closed agent. Only the self-trigger and filter skips
                    // are logged; the others are skipped silently.
                    if (!trigger.MatchesFilter(sub.Filter, data))
                    {
                        await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "skipped",
                            Status = "filtered",
                            Source = "AgentTriggerService.FireTriggerAsync",
                            Summary = "Trigger filter did not match for " + trigger.TriggerName,
                            Payload = new { trigger = trigger.TriggerName, filter = sub.Filter }
                        });
                        continue;
                    }

                    // The prompt is built before the agent is loaded, so a trigger that produces
                    // no text costs no agent lookup.
                    var prompt = trigger.BuildPrompt(data);
                    if (string.IsNullOrWhiteSpace(prompt))
                    {
                        continue;
                    }

                    // Prompts are not needed just to read the agent's status and owner, so they
                    // are not loaded.
                    var agent = await _agentRepository.GetAgentAsync(sub.AgentId, includePrompts: false);
                    if (agent == null)
                    {
                        continue;
                    }
                    if (agent.Status == AgentChatStatus.Closed)
                    {
                        continue;
                    }

                    // The prompt goes on the queue under the agent's owner at priority 5, with the
                    // full event data as JSON. The argument passed as null is not filled here.
                    await _agentRepository.AddPromptToQueueAsync(
                        sub.AgentId,
                        prompt,
                        null,
                        agent.UserId,
                        Newtonsoft.Json.JsonConvert.SerializeObject(data),
                        priority: 5);
                    await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
                    {
                        AgentId = sub.AgentId,
                        EventType = "trigger",
                        Stage = "queued",
                        Status = "queued",
                        Source = "AgentTriggerService.FireTriggerAsync",
                        Summary = "Queued trigger prompt for " + trigger.TriggerName,
                        Payload = data,
                        Result = prompt,
                        Success = true
                    });
                }
                catch (Exception ex)
                {
                    // Any exception from a single subscription is caught here, so the loop goes on
                    // to the remaining subscriptions.
                    _traceLog.Error<AgentTriggerService>(
                        $"Error delivering trigger '{trigger.TriggerName}' to agent {sub.AgentId}", ex);
                    await LogPersistentEventAsync(new Ixrovik.Agents.AgentPersistentLogEvent
                    {
                        AgentId = sub.AgentId,
                        EventType = "trigger",
                        Stage = "failed",
                        Status = "error",
                        Source = "AgentTriggerService.FireTriggerAsync",
                        Summary = "Trigger delivery failed for " + trigger.TriggerName,
                        Payload = data,
                        Success = false,
                        Error = ex.Message
                    });
                }
            }
        }
    }
}
