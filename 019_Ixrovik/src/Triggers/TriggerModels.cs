using System;
using System.Collections.Generic;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// A subscription of an agent to a named trigger. Filtering is applied when the
    /// trigger is fired so we can evaluate domain-specific predicates.
    /// </summary>
    [PreserveNames]
    public class AgentTriggerSubscription
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public string TriggerName { get; set; }
        /// <summary>
        /// SubscribeAsync stores this in normalised form. Null means no filter.
        /// </summary>
        public string Filter { get; set; }
        /// <summary>
        /// Inactive subscriptions are never matched as duplicates and never receive prompts.
        /// </summary>
        public bool IsActive { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// The payload produced when a trigger is fired. All fields are optional; triggers
    /// populate what they know. The <see cref="Metadata"/> dictionary is an open slot for
    /// domain-specific fields (e.g. review outcome, content path, etc.).
    /// </summary>
    [PreserveNames]
    public class TriggerEventData
    {
        /// <summary>
        /// Overwritten with the registered trigger's spelling when the trigger fires.
        /// </summary>
        public string TriggerName { get; set; }
        public string Source { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// When set, the subscribed agent with this ID is skipped, so an agent is never sent its
        /// own event.
        /// </summary>
        public Guid? AgentId { get; set; }
        public Guid? ItemId { get; set; }
        public string ItemPath { get; set; }
        public Guid? ReviewId { get; set; }
        public string ReviewOutcome { get; set; }
        public Guid? TaskId { get; set; }
        public Guid? ProjectId { get; set; }
        public string TaskStatus { get; set; }
        /// <summary>
        /// Defaults to construction time. If a caller resets it to default(DateTime), it is set to
        /// the fire time.
        /// </summary>
        public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Keys compare case-insensitively. A dictionary assigned in its place keeps whatever
        /// comparer it was built with.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    [PreserveNames]
    public class TriggerFilterSchema
    {
        public string TriggerName { get; set; }
        public List<TriggerFilterField> Fields { get; set; } = new List<TriggerFilterField>();
    }

    [PreserveNames]
    public class TriggerFilterField
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
    }
}
