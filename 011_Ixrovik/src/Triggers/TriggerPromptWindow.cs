using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// What the evaluating node asks of the trigger prompt limit, for one trigger an event reached:
    /// whose rule it is, a key for this one observation, and what the change was, for a digest to
    /// name it.
    /// </summary>
    public sealed class TriggerAdmissionRequest
    {
        /// <summary>The agent that owns the rule.</summary>
        public Guid AgentId { get; set; }

        /// <summary>The rule's name.</summary>
        public string TriggerName { get; set; }

        /// <summary>The caller's idempotency key for this one observation.</summary>
        public string AdmissionKey { get; set; }

        public string Store { get; set; }
        public Guid? ItemId { get; set; }
        public Guid? TypeId { get; set; }

        /// <summary>A human rendering of the change (the page path, the field) for a digest's list.</summary>
        public string Line { get; set; }

        public TriggerAdmissionRequest()
        {
        }
    }

    /// <summary>
    /// What the store said about one (agent, trigger, now): how the event should be filed,
    /// and the window it falls in.
    /// </summary>
    public sealed class TriggerAdmission
    {
        /// <summary>Unlimited: every prompt goes through, as before the limit existed.</summary>
        public static TriggerAdmission Unlimited { get; } = new TriggerAdmission
        {
            Decision = TriggerAdmissionDecision.Individual
        };

        /// <summary>How the event should be filed.</summary>
        public TriggerAdmissionDecision Decision { get; set; }

        /// <summary>The start of the window: two events are one occasion when their starts are equal.</summary>
        public DateTime WindowStartUtc { get; set; }

        /// <summary>The end of the window.</summary>
        public DateTime WindowEndUtc { get; set; }

        /// <summary>The agent's current limit.</summary>
        public int Limit { get; set; }

        /// <summary>The agent has been prompted in this window already: a repeat, not the first thing seen of it.</summary>
        public bool Repeated { get; set; }

        /// <summary>This event was the window's first unprompted change.</summary>
        public bool FirstCoalesced { get; set; }

        public bool IsCoalesced => Decision == TriggerAdmissionDecision.Coalesced;
    }

    /// <summary>
    /// One (agent, trigger, window) whose digest is yet to be written.
    /// </summary>
    public sealed class TriggerWindowKey
    {
        public TriggerWindowKey(Guid agentId, string triggerName, DateTime windowStartUtc)
        {
            AgentId = agentId;
            TriggerName = triggerName ?? throw new ArgumentNullException(nameof(triggerName));
            // A value with no kind is how a comparison with a window that has none passes for what it is not.
            WindowStartUtc = DateTime.SpecifyKind(windowStartUtc, DateTimeKind.Utc);
        }

        public Guid AgentId { get; }
        public string TriggerName { get; }
        public DateTime WindowStartUtc { get; }

        /// <summary>
        /// The de-duplication key of the digest for this window, the same from any writer.
        /// </summary>
        public string SummaryDedupeKey => "trigger-summary:" + TriggerName + ":" +
            WindowStartUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        public override string ToString()
        {
            // The round-trip "o" format keeps the Z, because the kind is always UTC here.
            return AgentId.ToString("D") + "/" + TriggerName + "/" + WindowStartUtc.ToString("o");
        }
    }

    /// <summary>
    /// Everything that reached a window unprompted: how many, and (at most) the last few as the
    /// digest prompt names them.
    /// </summary>
    public sealed class TriggerWindowSummary
    {
        public TriggerWindowKey Key { get; set; }
        public DateTime WindowEndUtc { get; set; }
        public int Limit { get; set; }

        /// <summary>How many were prompted into this same window.</summary>
        public int Admitted { get; set; }

        /// <summary>How many unprompted changes the window saw.</summary>
        public int CoalescedCount { get; set; }

        /// <summary>The unprompted changes listed for the digest.</summary>
        public List<TriggerCoalescedChange> Listed { get; set; } = new List<TriggerCoalescedChange>();
    }

    /// <summary>One change that reached a window unprompted, as a digest names it.</summary>
    public sealed class TriggerCoalescedChange
    {
        public string Store { get; set; }
        public Guid? ItemId { get; set; }
        public Guid? TypeId { get; set; }
        public string Line { get; set; }
    }

    /// <summary>
    /// Unlimited default: every trigger match is prompted individually, and no windows are kept.
    /// </summary>
    public sealed class UnlimitedTriggerPromptAllowance : ITriggerPromptAllowance
    {
        public static UnlimitedTriggerPromptAllowance Instance { get; } = new UnlimitedTriggerPromptAllowance();

        /// <summary>
        /// Admits every request as Individual. No window start or limit is set, so those stay at
        /// their default values.
        /// </summary>
        public Task<TriggerAdmission> AdmitAsync(TriggerAdmissionRequest request)
        {
            return Task.FromResult(TriggerAdmission.Unlimited);
        }

        public Task<IReadOnlyList<TriggerWindowKey>> DueWindowsAsync(int max)
        {
            return Task.FromResult<IReadOnlyList<TriggerWindowKey>>(Array.Empty<TriggerWindowKey>());
        }

        public Task<TriggerWindowSummary> CloseAsync(TriggerWindowKey key, int maxListed)
        {
            // A null summary means there is nothing to write.
            return Task.FromResult((TriggerWindowSummary) null);
        }

        public Task MarkDoneAsync(TriggerWindowKey key, string outcome)
        {
            return Task.CompletedTask;
        }

        public Task<bool> PruneAsync(TimeSpan age)
        {
            return Task.FromResult(false);
        }
    }
}
