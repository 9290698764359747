/*
 * Routes named trigger events to the agents subscribed to them by queueing prompts in the agent
 * repository. Each active subscription passes, in order, a self-trigger check, item-path
 * anchoring, the trigger's own filter, prompt building, agent and owner checks and a prompt
 * allowance. FireTriggerAsync queues plainly and only logs each outcome. QueueOnceAsync queues
 * under a caller's de-duplication key and returns one result per target. Prompts the allowance
 * coalesces are later gathered by QueueDueSummariesAsync, which closes due windows, queues one
 * summary prompt per window, marks each window done and prunes old windows on a process-wide
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Content;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Triggers.Implementations;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// Default implementation of <see cref="IAgentTriggerService"/>.
    /// Routes trigger events to subscribed agents by queueing a
    /// deduplicated prompt in the existing agent prompt queue — the
    /// background service handles the actual reply.
    /// </summary>
    public class AgentTriggerService : IAgentTriggerService
    {
        /// <summary>
        /// Source of subscriptions and agents, target of the prompt queue, and the store whose
        /// subscription filters AnchorPathAsync rewrites.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly Ixrovik.ITraceLog _traceLog;
        private readonly IAgentPersistentLogService? _persistentLogService;
        /// <summary>
        /// Trigger lookup keyed case-insensitively by TriggerName. It is built once in the
        /// constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<string, IAgentTrigger> _triggersByName;
        /// <summary>
        /// Never null: the constructor falls back to UnlimitedTriggerPromptAllowance.Instance when
        /// no allowance is injected.
        /// </summary>
        private readonly ITriggerPromptAllowance _allowance;

        /// <summary>
        /// Event source marking the prompt that coalesces a trigger window
        /// (see <see cref="QueueDueSummariesAsync"/>).
        /// </summary>
        public const string SummarySource = "trigger-summary";

        /// <summary>Persistent-log status: the owner account is gone.</summary>
        internal const string OwnerRefusedStatus = "owner-refused";

        /// <summary>
        /// The repository and trace log are required. The persistent log service and the allowance
        /// are optional.
        /// </summary>
        public AgentTriggerService(
            IAgentRepository agentRepository,
            IEnumerable<IAgentTrigger> triggers,
            Ixrovik.ITraceLog traceLog,
            IAgentPersistentLogService? persistentLogService = null,
            ITriggerPromptAllowance? allowance = null)
        {
            _agentRepository = agentRepository ?? throw new ArgumentNullException(nameof(agentRepository));
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _persistentLogService = persistentLogService;
            _allowance = allowance ?? UnlimitedTriggerPromptAllowance.Instance;

            // Triggers whose names differ only in case collapse to one entry, and the first in the
            // sequence wins. For example, "Email.Received" followed by "email.received" keeps only
            // the former. A null sequence gives an empty map, so every fire returns early and
            // every subscribe throws.
            _triggersByName = (triggers ?? Enumerable.Empty<IAgentTrigger>())
                .GroupBy(t => t.TriggerName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no log service the null-conditional yields null, so a completed task is returned.
        /// Callers can always await the result.
        /// </summary>
        private Task LogPersistentEventAsync(AgentPersistentLogEvent logEvent)
        {
            return _persistentLogService?.LogAsync(logEvent) ?? Task.CompletedTask;
        }

        /// <summary>
        /// A fresh list is built on each call, ordered by TriggerName with the default string
        /// comparer.
        /// </summary>
        public IReadOnlyList<IAgentTrigger> GetAvailableTriggers()
        {
            return _triggersByName.Values
                .OrderBy(t => t.TriggerName)
                .ToList();
        }

        /// <summary>
        /// Passes the repository's list through unchanged. Nothing is filtered by activity here.
        /// </summary>
        public async Task<List<AgentTriggerSubscription>> GetSubscriptionsAsync(Guid agentId)
        {
            return await _agentRepository.GetTriggerSubscriptionsAsync(agentId);
        }

        /// <summary>
        /// Validates the input, rejects unknown triggers and invalid filters, and returns an
        /// existing equivalent active subscription instead of adding a second one.
        /// </summary>
        public async Task<AgentTriggerSubscription> SubscribeAsync(Guid agentId, string triggerName, string? filterJson = null)
        {
            if (agentId == Guid.Empty)
            {
                throw new ArgumentException("agentId is required");
            }

            if (string.IsNullOrWhiteSpace(triggerName))
            {
                throw new ArgumentException("triggerName is required");
            }

            // The lookup ignores case, so "EMAIL.RECEIVED" finds the trigger. The stored name
            // below uses the trigger's own casing.
            if (!_triggersByName.TryGetValue(triggerName, out var trigger))
            {
                throw new InvalidOperationException($"Unknown trigger '{triggerName}'.");
            }

            // Throw rather than patch the filter.
            TriggerFilterValidator.ValidateFilter(trigger, filterJson);

            // Both sides are compared in normalized form, and a null filter counts as an empty
            // string. A stored null filter therefore equals a new filter that normalizes to null.
            // Only active subscriptions count, so an identical inactive one does not block a new
            // row.
            var existing = await _agentRepository.GetTriggerSubscriptionsAsync(agentId);
            var normalizedFilter = TriggerSubscriptionDeduplicator.NormalizeFilter(filterJson);
            var duplicate = existing.FirstOrDefault(s => s.IsActive
                && string.Equals(s.TriggerName, trigger.TriggerName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(TriggerSubscriptionDeduplicator.NormalizeFilter(s.Filter) ?? string.Empty,
                    normalizedFilter ?? string.Empty, StringComparison.Ordinal));
            // An existing match is returned as is, with no write and no log entry, so repeated
            // calls are idempotent.
            if (duplicate is not null)
            {
                return duplicate;
            }

            // The normalized filter is stored rather than the raw JSON, so later duplicate checks
            // compare normalized with normalized.
            var subscription = new AgentTriggerSubscription
            {
                Id = Guid.NewGuid(),
                AgentId = agentId,
                TriggerName = trigger.TriggerName,
                Filter = normalizedFilter,
                IsActive = true,
                CreatedAtUtc = DateTime.UtcNow
            };

            // The log entry is written only after the add returns. If the repository throws,
            // nothing is logged and the exception reaches the caller.
            var created = await _agentRepository.AddTriggerSubscriptionAsync(subscription);
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = agentId,
                EventType = "trigger",
                Stage = "registered",
                Status = "active",
                Source = "AgentTriggerService.SubscribeAsync",
                Summary = $"Subscribed agent to trigger {trigger.TriggerName}",
                Payload = new AgentTriggerLogPayload
                {
                    TriggerName = trigger.TriggerName,
                    Filter = normalizedFilter
                },
                Success = true
            });
            return created;
        }

        /// <summary>
        /// An empty id returns false without a repository call.
        /// </summary>
        public async Task<bool> UnsubscribeAsync(Guid subscriptionId)
        {
            if (subscriptionId == Guid.Empty)
            {
                return false;
            }

            // Logging happens only when the repository reports a removal. This method has only the
            // subscription id, so the event carries Guid.Empty as its agent id.
            var removed = await _agentRepository.RemoveTriggerSubscriptionAsync(subscriptionId);
            if (removed)
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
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
        /// Core component trigger hook: publisher plugins call this to
        /// notify subscribed agents that something in their
        /// responsibility domain happened. Optional event filters can
        /// suppress MCP/background-triggered events.
        /// </summary>
        public async Task FireTriggerAsync(string triggerName, TriggerEventData? eventData)
        {
            // Event filters are resolved from the global service provider on every call. A single
            // filter returning false suppresses the event for all subscribers. With no provider,
            // nothing is filtered. This check runs before the name check, so filters may see a
            // blank name.
            var sp = ServiceLocator.ServiceProvider;
            if (sp is not null
                && sp.GetServices<IAgentTriggerEventFilter>().Any(filter => !filter.ShouldFire(triggerName, eventData)))
            {
                return;
            }

            // Blank names are dropped quietly, with no log entry.
            if (string.IsNullOrWhiteSpace(triggerName))
            {
                return;
            }

            // Only known triggers are delivered.
            if (!_triggersByName.TryGetValue(triggerName, out var knownTrigger))
            {
                return;
            }

            // The caller's object is modified in place: it gets the canonical trigger name and,
            // when unset, an occurrence time. A null argument becomes a fresh empty event.
            var data = eventData ?? new TriggerEventData();
            data.TriggerName = knownTrigger.TriggerName;
            // default(DateTime) stands for "not set"; any other value the caller supplied is kept.
            if (data.OccurredAtUtc == default)
            {
                data.OccurredAtUtc = DateTime.UtcNow;
            }

            // No subscriptions means an early return with nothing logged.
            var subscriptions = await _agentRepository.GetTriggerSubscriptionsByTriggerNameAsync(knownTrigger.TriggerName);
            if (subscriptions is null || subscriptions.Count == 0)
            {
                return;
            }

            // Duplicates of the same subscription are collapsed here. The loop still checks
            // IsActive on each one.
            var knownSubscriptions = TriggerSubscriptionDeduplicator.GetUniqueActiveSubscriptions(subscriptions,
                knownTrigger.TriggerName);

            // Each subscription runs in its own try block, so a failure for one agent is logged
            // and delivery continues to the rest.
            foreach (var sub in knownSubscriptions)
            {
                try
                {
                    if (!sub.IsActive)
                    {
                        continue;
                    }

                    // Anti-loop: don't notify the agent about its own
                    // self-triggered action (e.g. send_email_to_self →
                    // email.received for the same agent).
                    if (data.AgentId.HasValue && data.AgentId.Value == sub.AgentId)
                    {
                        // The skip entry carries the full event data as its payload, unlike the
                        // filter-related skips below.
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "skipped",
                            Status = "ignored",
                            Source = "AgentTriggerService.FireTriggerAsync",
                            Summary = $"Skipped self-trigger for {knownTrigger.TriggerName}",
                            Payload = data
                        });
                        continue;
                    }

                    // A subscription on an item path is read as the tree may
                    // name it today, before the match.
                    var unresolved = await AnchorPathAsync(sub, data);
                    if (unresolved is not null)
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "skipped",
                            Status = "unresolved",
                            Source = "AgentTriggerService.FireTriggerAsync",
                            Summary = unresolved,
                            Payload = new AgentTriggerLogPayload
                            {
                                TriggerName = knownTrigger.TriggerName,
                                Filter = sub.Filter
                            }
                        });
                        continue;
                    }

                    // MatchesFilter sees the filter as left by anchoring, which may differ from
                    // what was stored when the loop began.
                    if (!knownTrigger.MatchesFilter(sub.Filter, data))
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "skipped",
                            Status = "filtered",
                            Source = "AgentTriggerService.FireTriggerAsync",
                            Summary = $"Trigger filter did not match for {knownTrigger.TriggerName}",
                            Payload = new AgentTriggerLogPayload
                            {
                                TriggerName = knownTrigger.TriggerName,
                                Filter = sub.Filter
                            }
                        });
                        continue;
                    }

                    // A blank prompt skips the subscription without any log entry on this path.
                    var prompt = knownTrigger.BuildPrompt(data);
                    if (string.IsNullOrWhiteSpace(prompt))
                    {
                        continue;
                    }

                    // The agent is loaded only after the filter matched and a prompt exists. A
                    // missing agent is skipped without logging.
                    var agent = await _agentRepository.GetAgentAsync(sub.AgentId);
                    if (agent is null)
                    {
                        continue;
                    }

                    if (agent.Status == AgentChatStatus.Closed)
                    {
                        // destroyed chat: subscribe no-op
                        continue;
                    }

                    // Queued prompts are by the owner's authority; a
                    // subscription may outlive the account that made it.
                    var (ownerGone, _) = await AgentOwnerAccount.RefusalAsync(
                        agent.UserId, agent.OwnerSubjectId, "the agent's owner");
                    // Only the refusal text is used here; the second tuple element is ignored.
                    // Confirmed and unconfirmed refusals are therefore both logged as
                    // owner-refused, unlike in QueueOnceAsync.
                    if (ownerGone is not null)
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "skipped",
                            Status = OwnerRefusedStatus,
                            Source = "AgentTriggerService.FireTriggerAsync",
                            Summary = ownerGone,
                            Payload = new AgentTriggerLogPayload
                            {
                                TriggerName = knownTrigger.TriggerName,
                                Filter = sub.Filter
                            }
                        });
                        continue;
                    }

                    // A faulting allowance cannot stop delivery here. A coalesced prompt is not
                    // queued now; it is left for the window summary.
                    var admission = await AdmitOrLetThroughAsync(sub, knownTrigger, data, prompt);
                    if (admission.IsCoalesced)
                    {
                        // LogCoalescingAsync writes only for the first coalesced prompt of a
                        // window, so later ones in the same window skip silently.
                        await LogCoalescingAsync(sub, knownTrigger, admission, "AgentTriggerService.FireTriggerAsync");
                        continue;
                    }

                    // No de-duplication key is passed on this path. The event data is stored as
                    // JSON next to the prompt at priority 5.
                    await _agentRepository.AddPromptToQueueAsync(
                        sub.AgentId,
                        prompt,
                        userId: agent.UserId,
                        data: JsonConvert.SerializeObject(data),
                        priority: 5);

                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = sub.AgentId,
                        EventType = "trigger",
                        Stage = "queued",
                        Status = "queued",
                        Source = "AgentTriggerService.FireTriggerAsync",
                        Summary = $"Queued trigger prompt for {knownTrigger.TriggerName}",
                        Payload = data,
                        Result = prompt,
                        Success = true
                    });
                }
                catch (Exception ex)
                {
                    // The error goes to the trace log and to the persistent log with Success false
                    // and the exception message.
                    _traceLog.Error<AgentTriggerService>($"Error delivering trigger '{knownTrigger.TriggerName}' to agent {sub.AgentId}", ex);
                    await LogPersistentEventAsync(new AgentPersistentLogEvent
                    {
                        AgentId = sub.AgentId,
                        EventType = "trigger",
                        Stage = "failed",
                        Status = "error",
                        Source = "AgentTriggerService.FireTriggerAsync",
                        Summary = $"Trigger delivery failed for {knownTrigger.TriggerName}",
                        Payload = data,
                        Success = false,
                        Error = ex.Message
                    });
                }
            }
        }

        /// <summary>
        /// The outside-change trigger path: queue one prompt per matching agent,
        /// each under <paramref name="dedupeKey"/>, so a prompt already queued
        /// under that key is not queued twice.
        /// </summary>
        public async Task<IReadOnlyList<Extensions.Changes.OutsideTriggerTargetResult>> QueueOnceAsync(
            string triggerName,
            TriggerEventData? eventData,
            string dedupeKey)
        {
            // A blank key throws before anything else runs, even when event filters would have
            // suppressed the event.
            if (string.IsNullOrWhiteSpace(dedupeKey))
            {
                throw new ArgumentException("A de-duplication key is required.", nameof(dedupeKey));
            }

            // An empty list comes back when filters suppress the event, the trigger is unknown or
            // there are no subscriptions, so these cases look alike to the caller.
            var results = new List<Extensions.Changes.OutsideTriggerTargetResult>();
            // The same event-filter gate as FireTriggerAsync: one filter saying no suppresses
            // every target.
            var sp = ServiceLocator.ServiceProvider;
            if (sp is not null
                && sp.GetServices<IAgentTriggerEventFilter>().Any(filter => !filter.ShouldFire(triggerName, eventData)))
            {
                return results;
            }

            if (string.IsNullOrWhiteSpace(triggerName)
                || !_triggersByName.TryGetValue(triggerName, out var knownTrigger))
            {
                return results;
            }

            // As in FireTriggerAsync, the caller's event object gets the canonical name and, if
            // unset, the current time.
            var data = eventData ?? new TriggerEventData();
            data.TriggerName = knownTrigger.TriggerName;
            if (data.OccurredAtUtc == default)
            {
                data.OccurredAtUtc = DateTime.UtcNow;
            }

            var subscriptions = await _agentRepository.GetTriggerSubscriptionsByTriggerNameAsync(knownTrigger.TriggerName);
            if (subscriptions is null || subscriptions.Count == 0)
            {
                return results;
            }

            var knownSubscriptions = TriggerSubscriptionDeduplicator.GetUniqueActiveSubscriptions(subscriptions,
                knownTrigger.TriggerName);

            foreach (var sub in knownSubscriptions)
            {
                // Built before the try block so the catch can report it. It looks like
                // "agent:<guid>/subscription:<guid>", with each guid in hyphenated "D" form.
                var target = $"agent:{sub.AgentId:D}/subscription:{sub.Id:D}";
                try
                {
                    // Inactive subscriptions are left out of the results entirely, with no entry.
                    if (!sub.IsActive)
                    {
                        continue;
                    }

                    // Self-triggers are reported as Skipped. Their log write goes through
                    // LogNotDeliveredAsync, which swallows its own faults.
                    if (data.AgentId.HasValue && data.AgentId.Value == sub.AgentId)
                    {
                        results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Skipped,
                            "The agent caused the change."));
                        await LogNotDeliveredAsync(sub, "ignored", $"Skipped self-trigger for {knownTrigger.TriggerName}", data);
                        continue;
                    }

                    // The path a writer keyed the subscription on, read as the
                    // tree may name it today, not as it read when last saved.
                    var unresolved = await AnchorPathAsync(sub, data);
                    if (unresolved is not null)
                    {
                        results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Skipped, unresolved));
                        await LogNotDeliveredAsync(sub, "unresolved", unresolved,
                            new AgentTriggerLogPayload { TriggerName = knownTrigger.TriggerName, Filter = sub.Filter });
                        continue;
                    }

                    if (!knownTrigger.MatchesFilter(sub.Filter, data))
                    {
                        // Filtered carries no detail text.
                        results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Filtered));
                        await LogNotDeliveredAsync(sub, "filtered", $"Trigger filter did not match for {knownTrigger.TriggerName}",
                            new AgentTriggerLogPayload { TriggerName = knownTrigger.TriggerName, Filter = sub.Filter });
                        continue;
                    }

                    var prompt = knownTrigger.BuildPrompt(data);
                    if (string.IsNullOrWhiteSpace(prompt))
                    {
                        // Unlike FireTriggerAsync, a blank prompt appears in the results, though
                        // it is not written to the persistent log.
                        results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Skipped, "No prompt."));
                        continue;
                    }

                    var agent = await _agentRepository.GetAgentAsync(sub.AgentId);
                    // Missing and closed agents share one branch, and the detail tells them apart.
                    // Neither is persistently logged.
                    if (agent is null || agent.Status == AgentChatStatus.Closed)
                    {
                        results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Skipped,
                            agent is null ? "The agent is gone." : "The agent is closed."));
                        continue;
                    }

                    var (ownerGone, ownerGoneUnmarked) = await AgentOwnerAccount.RefusalAsync(
                        agent.UserId, agent.OwnerSubjectId, "the agent's owner");
                    // An unconfirmed refusal (ownerGoneUnmarked) is reported as Failed and not
                    // logged. A confirmed one is reported as Skipped and logged as owner-refused.
                    if (ownerGone is not null)
                    {
                        results.Add(Target(target,
                            ownerGoneUnmarked
                                ? Extensions.Changes.OutsideTriggerTargetStatus.Failed
                                : Extensions.Changes.OutsideTriggerTargetStatus.Skipped,
                            ownerGone));
                        if (!ownerGoneUnmarked)
                        {
                            await LogNotDeliveredAsync(sub, OwnerRefusedStatus, ownerGone,
                                new AgentTriggerLogPayload { TriggerName = knownTrigger.TriggerName, Filter = sub.Filter });
                        }
                        continue;
                    }

                    // The allowance is called directly rather than through AdmitOrLetThroughAsync.
                    // A fault lands in the catch below and the target is reported Failed instead
                    // of being queued. The dedupe key also becomes the admission key.
                    var admission = await _allowance.AdmitAsync(Request(sub, knownTrigger, data, prompt, dedupeKey));
                    if (admission.IsCoalesced)
                    {
                        results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Coalesced,
                            $"Listed in the summary of the window ending {admission.WindowEndUtc:HH:mm:ss} UTC."));
                        // Repeated means this admission key was already counted. Such a repeat is
                        // reported as Coalesced but not logged a second time.
                        if (!admission.Repeated)
                        {
                            await LogCoalescingAsync(sub, knownTrigger, admission, "AgentTriggerService.QueueOnceAsync");
                        }
                        continue;
                    }

                    // Returns null when a prompt under the same key is already queued for the
                    // agent. That case is reported as AlreadyQueued and not logged.
                    var added = await _agentRepository.AddPromptToQueueOnceAsync(
                        sub.AgentId,
                        prompt,
                        dedupeKey,
                        userId: agent.UserId,
                        data: JsonConvert.SerializeObject(data),
                        priority: 5);

                    results.Add(Target(target,
                        added is null ? Extensions.Changes.OutsideTriggerTargetStatus.AlreadyQueued
                            : Extensions.Changes.OutsideTriggerTargetStatus.Queued));
                    if (added is not null)
                    {
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = sub.AgentId,
                            EventType = "trigger",
                            Stage = "queued",
                            Status = "queued",
                            Source = "AgentTriggerService.QueueOnceAsync",
                            Summary = $"Queued trigger prompt for {knownTrigger.TriggerName}",
                            Payload = data,
                            Result = prompt,
                            Success = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The detail joins the exception type name and message, for example
                    // "TimeoutException: ...". No persistent log entry is written on this path.
                    _traceLog.Error<AgentTriggerService>($"Error queueing trigger '{knownTrigger.TriggerName}' for agent {sub.AgentId}", ex);
                    results.Add(Target(target, Extensions.Changes.OutsideTriggerTargetStatus.Failed,
                        ex.GetType().Name + ": " + ex.Message));
                }
            }

            return results;
        }

        /// <summary>
        /// Small factory for one per-target result row; the detail is optional.
        /// </summary>
        private static Extensions.Changes.OutsideTriggerTargetResult Target(
            string target, Extensions.Changes.OutsideTriggerTargetStatus status, string? detail = null)
        {
            return new Extensions.Changes.OutsideTriggerTargetResult { Target = target, Status = status, Detail = detail };
        }

        /// <summary>A failed log write must not undo a queueing that already happened.</summary>
        private async Task LogNotDeliveredAsync(AgentTriggerSubscription sub, string status, string summary, object payload)
        {
            try
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = sub.AgentId,
                    EventType = "trigger",
                    Stage = "skipped",
                    Status = status,
                    Source = "AgentTriggerService.QueueOnceAsync",
                    Summary = summary,
                    Payload = payload
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentTriggerService>($"Could not log the skipped trigger of subscription {sub.Id}", ex);
            }
        }

        /// <summary>
        /// The admission key is null from FireTriggerAsync and the caller's dedupe key from
        /// QueueOnceAsync. TypeId and Line come from TriggerSummaryPrompt, the same type that
        /// builds the window summary prompt.
        /// </summary>
        private static TriggerAdmissionRequest Request(AgentTriggerSubscription sub, IAgentTrigger trigger,
            TriggerEventData data, string prompt, string? admissionKey)
        {
            return new TriggerAdmissionRequest
            {
                AgentId = sub.AgentId,
                TriggerName = trigger.TriggerName,
                AdmissionKey = admissionKey,
                Store = data.Store,
                ItemId = data.ItemId,
                TypeId = TriggerSummaryPrompt.TypeOf(data),
                Line = TriggerSummaryPrompt.LineOf(data, prompt),
            };
        }

        /// <summary>
        /// Admits one trigger prompt against the allowance. A fault in the
        /// allowance never takes a delivery down: letting the prompt through
        /// costs one prompt; refusing on a fault would cost them all.
        /// </summary>
        private async Task<TriggerAdmission> AdmitOrLetThroughAsync(AgentTriggerSubscription sub,
            IAgentTrigger trigger, TriggerEventData data, string prompt)
        {
            // Only this call is guarded. On any exception TriggerAdmission.Unlimited is returned
            // in place of an answer.
            try
            {
                return await _allowance.AdmitAsync(Request(sub, trigger, data, prompt, admissionKey: null));
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentTriggerService>(
                    $"The trigger prompt allowance could not answer for agent {sub.AgentId} and '{trigger.TriggerName}'; the prompt is queued without it.", ex);
                return TriggerAdmission.Unlimited;
            }
        }

        /// <summary>
        /// Only the first coalesced prompt of a window produces an entry. The message states the
        /// limit and the window end in UTC, for example "Limit of 10 email.received prompts
        /// reached; ...". Log faults are traced and swallowed.
        /// </summary>
        private async Task LogCoalescingAsync(AgentTriggerSubscription sub, IAgentTrigger trigger,
            TriggerAdmission admission, string source)
        {
            if (!admission.FirstCoalesced)
            {
                return;
            }
            try
            {
                await LogPersistentEventAsync(new AgentPersistentLogEvent
                {
                    AgentId = sub.AgentId,
                    EventType = "trigger",
                    Stage = "coalescing",
                    Status = "coalesced",
                    Source = source,
                    Summary = $"Limit of {admission.Limit} {trigger.TriggerName} prompts reached; further changes until {admission.WindowEndUtc:HH:mm:ss} UTC are coalesced into a summary",
                    Payload = new AgentTriggerLogPayload { TriggerName = trigger.TriggerName, Filter = sub.Filter },
                    Success = true
                });
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentTriggerService>($"Could not log the coalescing of '{trigger.TriggerName}' for agent {sub.AgentId}", ex);
            }
        }

        /// <summary>
        /// Queues the summary prompt of every trigger window that is due, and
        /// marks every window it handled as done. The summary prompt is queued
        /// under a de-duplication key of its window; a window whose owner could
        /// not be confirmed is left due to be tried again.
        /// </summary>
        public async Task<int> QueueDueSummariesAsync()
        {
            // Counts only summaries newly queued on this pass. Windows whose summary was already
            // queued are not counted.
            int queuedCount = 0;

            IReadOnlyList<TriggerWindowKey> due;
            try
            {
                // At most 20 due windows are handled per call. If listing fails, the method
                // returns 0 at once and the prune step below is skipped too.
                due = await _allowance.DueWindowsAsync(max: 20);
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentTriggerService>("Could not list the trigger windows that need a summary", ex);
                return 0;
            }

            foreach (var key in due)
            {
                try
                {
                    // Closing comes before the agent and owner checks, so a closed window is later
                    // either marked done or left due for an unconfirmed owner.
                    var window = await _allowance.CloseAsync(key, 50);
                    if (window is null)
                    {
                        continue; // one writer already got here
                    }

                    var agent = await _agentRepository.GetAgentAsync(key.AgentId);
                    if (agent is null || agent.Status == AgentChatStatus.Closed)
                    {
                        // A gone or closed agent ends the window with a reason and no summary
                        // prompt.
                        await _allowance.MarkDoneAsync(key, agent is null ? "skipped: the agent is gone" : "skipped: the agent is closed");
                        continue;
                    }

                    var (ownerGone, ownerGoneUnmarked) = await AgentOwnerAccount.RefusalAsync(
                        agent.UserId, agent.OwnerSubjectId, "the agent's owner");
                    if (ownerGone is not null)
                    {
                        // Refused for real: record it and stop. Unconfirmed: leave
                        // it due and ask again on the next pass.
                        if (!ownerGoneUnmarked)
                        {
                            await _allowance.MarkDoneAsync(key, "skipped: " + ownerGone);
                        }
                        continue;
                    }

                    // Numbers are written in invariant culture and times in round-trip "o" format.
                    // "listed" is capped by the coalesced count. For example, 37 coalesced with 25
                    // listed gives "25", and 3 coalesced with 5 listed gives "3".
                    var data = new TriggerEventData
                    {
                        TriggerName = key.TriggerName,
                        OccurredAtUtc = window.WindowEndUtc,
                        Source = SummarySource,
                        Metadata =
                        {
                            ["coalesced"] = window.CoalescedCount.ToString(CultureInfo.InvariantCulture),
                            ["listed"] = Math.Min(window.CoalescedCount, window.Listed.Count).ToString(CultureInfo.InvariantCulture),
                            ["limit"] = window.Limit.ToString(CultureInfo.InvariantCulture),
                            ["windowStartUtc"] = key.WindowStartUtc.ToString("o"),
                            ["windowEndUtc"] = window.WindowEndUtc.ToString("o"),
                        }
                    };

                    // The prompt text is built from the closed window alone, not from the event
                    // data above.
                    var prompt = TriggerSummaryPrompt.Build(window);

                    // The window's own SummaryDedupeKey makes a second attempt on the same window
                    // return null instead of queueing twice.
                    var queued = await _agentRepository.AddPromptToQueueOnceAsync(
                        key.AgentId,
                        prompt,
                        key.SummaryDedupeKey,
                        userId: agent.UserId,
                        data: JsonConvert.SerializeObject(data),
                        priority: 5);

                    // Both outcomes mark the window done. Only the recorded status text differs.
                    await _allowance.MarkDoneAsync(key, queued is not null ? "queued" : "already queued");

                    if (queued is not null)
                    {
                        queuedCount++;
                        await LogPersistentEventAsync(new AgentPersistentLogEvent
                        {
                            AgentId = key.AgentId,
                            EventType = "trigger",
                            Stage = "summarized",
                            Status = "queued",
                            Source = "AgentTriggerService.QueueDueSummariesAsync",
                            Summary = $"Coalesced into a summary ({window.CoalescedCount} items): {key.TriggerName}",
                            Payload = data,
                            Result = prompt,
                            Success = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<AgentTriggerService>($"Could not queue the trigger summary of window {key}", ex);
                }
            }

            // Pruning runs after the summaries, in its own try block, so a prune failure never
            // changes the returned count.
            try
            {
                // Prune old windows; the timer backs off when there was
                // nothing to prune or the prune failed.
                if (DateTime.UtcNow >= _nextPruneUtc)
                {
                    // The time is taken before the prune, so a slow prune does not push the next
                    // one later. A prune that did work schedules the next one 30 seconds after
                    // this start; otherwise it waits 10 minutes. The field starts at
                    // DateTime.MinValue, so the first call in a process always prunes.
                    var before = DateTime.UtcNow;
                    // Windows older than seven days are eligible for pruning.
                    var didRun = await _allowance.PruneAsync(TimeSpan.FromDays(7));
                    _nextPruneUtc = before + (didRun ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(10));
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentTriggerService>("Could not prune the trigger windows", ex);
                // A failed prune waits 10 minutes, the same as a prune with nothing to do.
                _nextPruneUtc = DateTime.UtcNow + TimeSpan.FromMinutes(10);
            }

            return queuedCount;
        }

        /// <summary>Process-wide, not per-instance: one prune schedule per process.</summary>
        private static DateTime _nextPruneUtc = DateTime.MinValue;

        /// <summary>
        /// Reads an item-path filter as the tree may name it today, rewriting it
        /// to the pinned item when what it named has moved, and returns null when
        /// it held — else the reason the filter cannot be read.
        ///
        /// The path is resolved in the owner's own scope; where the owner cannot
        /// be verified, nothing is anchored and the path stays as written.
        /// </summary>
        private async Task<string?> AnchorPathAsync(AgentTriggerSubscription subscription, TriggerEventData data)
        {
            // A store-wide change needs no anchoring.
            if (ItemModifiedTrigger.IsStoreWide(data))
            {
                // Store-wide changes return before the filter is even read, so such filters go
                // straight to matching.
                return null;
            }

            // The original filter is kept as the expected value for the compare-and-replace below.
            var filter = subscription.Filter;

            // Only a change to the store the path points into may anchor it.
            var store = TriggerPathAnchors.StoreToAnchorIn(filter, TriggerPathAnchors.PlacesFollowContent);
            // No store to anchor in: the only reason returned is the one for an Unresolved filter.
            // Any other filter passes on to matching unchanged.
            if (store is null)
            {
                return UnresolvedProblemOf(filter);
            }
            // A change in some other store leaves the filter alone and lets delivery continue.
            if (!NamesItemOf(data, store))
            {
                return null;
            }

            // Loads the agent again to find its owner; the caller's copy of the agent is not
            // passed in.
            var (ownerSubject, ownerName, ownerProblem) = await OwnerOfAsync(subscription.AgentId);

            // An owner problem takes precedence over the store's own refusal.
            var refusal = ownerProblem ?? PersonReadRoute.StoreRefusalFor(store, ownerSubject);

            string? anchored;
            // With a refusal, Anchor still runs, but its resolver throws the refusal text instead
            // of looking anything up.
            if (refusal is not null)
            {
                // Without a verifiable owner scope there can be no anchor.
                anchored = TriggerPathAnchors.Anchor(filter, TriggerPathAnchors.PlacesFollowContent,
                    (_, _) => throw new InvalidOperationException(refusal));
            }
            else
            {
                // Anchoring runs inside the owner's own scope. AnchoredItemOf receives the owner's
                // name to check read access on each hit.
                anchored = await PersonReadRoute.RunInOwnScopeAsync(ownerSubject!,
                    Operations.ContractBrowseTree.Stores,
                    () => Task.FromResult(TriggerPathAnchors.Anchor(filter,
                        TriggerPathAnchors.PlacesFollowContent,
                        (storeId, prefix) => AnchoredItemOf(storeId, prefix, ownerName!))))!;
            }

            // No anchored filter: the reason is taken from the original filter.
            if (anchored is null)
            {
                return UnresolvedProblemOf(filter);
            }

            // The in-memory filter changes before the write. If storing fails, the catch only
            // traces it, and this delivery still uses the anchored filter.
            subscription.Filter = anchored;
            try
            {
                // Read-compare-write, and keep trying while what the store
                // holds is a weaker pin than what was just resolved.
                var expected = filter;
                // At most three rounds. If the store holds a different filter whose pin state is
                // weaker, that value becomes the new expected value and the write is retried.
                // After three mismatches the loop ends and the method carries on with the anchored
                // filter in memory.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var current = await _agentRepository.ReplaceTriggerSubscriptionFilterAsync(
                        subscription.Id, expected, anchored);
                    if (current is null || string.Equals(current, anchored, StringComparison.Ordinal))
                    {
                        break; // written, or nothing to write
                    }
                    // States are compared by their enum order, so an equal or higher stored state
                    // wins and replaces the local result.
                    if (TriggerPathAnchors.StateOf(anchored) <= TriggerPathAnchors.StateOf(current))
                    {
                        subscription.Filter = current; // another writer already stored an equal or stronger pin
                        return UnresolvedProblemOf(current);
                    }
                    expected = current;
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentTriggerService>($"Could not store the anchored path filter of trigger subscription {subscription.Id}", ex);
            }

            // The log status follows the resolved state: "active" for Anchored, "broken" for
            // Broken, and "unresolved" otherwise. Only Anchored counts as success.
            var resolvedState = TriggerPathAnchors.StateOf(anchored);
            await LogPersistentEventAsync(new AgentPersistentLogEvent
            {
                AgentId = subscription.AgentId,
                EventType = "trigger",
                Stage = "anchored",
                Status = resolvedState == TriggerPathAnchorState.Anchored ? "active"
                    : resolvedState == TriggerPathAnchorState.Broken ? "broken" : "unresolved",
                Source = "AgentTriggerService.AnchorPathAsync",
                Summary = TriggerPathAnchors.ProblemOf(anchored) ?? "Anchored the item path filter to the item it names",
                Payload = new AgentTriggerLogPayload
                {
                    TriggerName = subscription.TriggerName,
                    Filter = anchored
                },
                Success = resolvedState == TriggerPathAnchorState.Anchored
            });

            // Anchored and Broken filters return null, so delivery continues. Only an Unresolved
            // filter yields a reason to skip.
            return UnresolvedProblemOf(anchored);
        }

        /// <summary>
        /// The item a (store, prefix) path names, or null where it names none.
        /// Throws where the owner may not read the item it names.
        /// </summary>
        private static System.Guid? AnchoredItemOf(string storeId, string prefix, string ownerName)
        {
            // No hit returns null. When the owner name is null or the store reads as a person, the
            // hit is returned without a read check.
            var hit = Operations.ContractBrowseTree.ResolvePlaceAsAnswered(storeId, prefix);
            if (hit is null || ownerName is null || PersonReadRoute.ReadsAsPerson(storeId))
            {
                return hit?.ItemId;
            }

            bool ownerMayRead;
            try
            {
                // Any exception while checking access counts as "may not read".
                var acting = Ai.AgentAccess.NamedSubject(ownerName);
                ownerMayRead = acting is not null
                    && Operations.ContractBrowseTree.Stores?.Resolve(storeId)?.Access?.MayRead(hit, acting) == true;
            }
            catch (Exception)
            {
                ownerMayRead = false;
            }

            if (!ownerMayRead)
            {
                // Thrown from inside Anchor's resolver. The message names the owner and the
                // prefix.
                throw new InvalidOperationException(
                    ownerName + " may not read '" + prefix + "' in this store (no read grant)");
            }
            return hit.ItemId;
        }

        /// <summary>The filter's problem, and only for the state it means one — for a broken one it describes a relocation, not a dead filter.</summary>
        private static string UnresolvedProblemOf(string? filter)
        {
            // Only the Unresolved state yields text. For example, a Broken filter gives null even
            // though ProblemOf would describe it.
            return TriggerPathAnchors.StateOf(filter) != TriggerPathAnchorState.Unresolved
                ? null
                : TriggerPathAnchors.ProblemOf(filter);
        }

        /// <summary>
        /// True when the change carries this store's coordinate.
        /// </summary>
        private static bool NamesItemOf(TriggerEventData data, string store)
        {
            // Matches the event's own store or any listed item's store, compared ordinally and
            // case-sensitively. A null event or null items give false.
            return string.Equals(data?.Store, store, StringComparison.Ordinal)
                   || data?.Items?.Any(item => item is not null
                       && string.Equals(item.Store, store, StringComparison.Ordinal)) == true;
        }

        /// <summary>The owner in <see cref="Agent.UserId"/>, or null where there is none.</summary>
        private async Task<(ActingSubject? Subject, string? Name, string? Problem)> OwnerOfAsync(Guid agentId)
        {
            // A missing agent or a blank UserId yields three nulls: no subject and no problem.
            var agent = await _agentRepository.GetAgentAsync(agentId);
            if (string.IsNullOrWhiteSpace(agent?.UserId))
            {
                return (null, null, null);
            }
            // The trimmed name is used both for the refusal check and for the subject lookup.
            var name = agent.UserId.Trim();

            // The owner's account may have been removed since the subscription was made.
            var (ownerGone, _) = await AgentOwnerAccount.RefusalAsync(
                name, agent.OwnerSubjectId, "the agent's owner");
            if (ownerGone is not null)
            {
                return (null, null, ownerGone);
            }

            // An unknown subject becomes a problem message. Otherwise the result is the subject's
            // Acting() value with the name.
            var acting = Ai.AgentAccess.NamedSubject(name);
            return acting is null
                ? (null, null, "the agent's owner " + name + " no longer has an account")
                : (acting.Acting(), name, null);
        }
    }
}
