using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// A request by an agent to run when a given thing happens.
    /// </summary>
    [PreserveNames]
    public class AgentTriggerSubscription
    {
        /// <summary>
        /// Subscription identifier, matching the storage row key.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Agent being triggered.
        /// </summary>
        public Guid AgentId { get; set; }

        /// <summary>
        /// Trigger identifier, for example review.
        /// </summary>
        public string TriggerName { get; set; }

        /// <summary>
        /// JSON filter payload, or null when no filter has been saved.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Whether the subscription is active.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Creation timestamp in UTC.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }

        /// <summary>
        /// Why the saved filter can no longer be run; present means the subscription is broken.
        /// </summary>
        public string FilterProblem { get; set; }

        /// <summary>
        /// Which kind of problem <see cref="FilterProblem"/> describes.
        /// </summary>
        public string FilterProblemKind { get; set; }
    }

    /// <summary>
    /// A qualified content-review item result carried by lifecycle and outcome triggers.
    /// </summary>
    [PreserveNames]
    public sealed class ReviewTriggerItemCoordinate
    {
        /// <summary>Coordinate schema version; only one is valid.</summary>
        public int CoordinateVersion { get; set; }

        /// <summary>Content store key such as "core" or "master".</summary>
        public string Store { get; set; }

        /// <summary>Content item GUID.</summary>
        public Guid? ItemId { get; set; }

        /// <summary>Exact language of the version result.</summary>
        public string Language { get; set; }

        /// <summary>Exact source version number.</summary>
        public int? Version { get; set; }

        /// <summary>Self-describing path snapshot; it is not an identity key.</summary>
        public string ItemPath { get; set; }

        /// <summary>Ancestor item GUIDs from parent to root; it is not an identity key.</summary>
        public List<Guid> AncestorIds { get; set; }

        /// <summary>
        /// True only for the complete current coordinate contract.
        /// </summary>
        public bool IsQualified()
        {
            // Every condition must hold. A language of "*" is refused as a wildcard, padded or
            // NUL-bearing values are refused, and version 0 is allowed.
            return CoordinateVersion == 1
                && IsValidStore(Store)
                && ItemId.HasValue
                && ItemId.Value != Guid.Empty
                && !string.IsNullOrWhiteSpace(Language)
                && Language.Length <= 50
                && Language != "*"
                && Language == Language.Trim()
                && Language.IndexOf('\0') < 0
                && Version.HasValue
                && Version.Value >= 0;
        }

        /// <summary>
        /// True only for the exact provider key emitted by the current content stores.
        /// </summary>
        public static bool IsValidStore(string store)
        {
            // Length is capped at 450 characters. Surrounding whitespace is refused, not trimmed,
            // so "core " is not a valid store.
            return !string.IsNullOrWhiteSpace(store)
                && store.Length <= 450
                && store == store.Trim()
                && store.IndexOf('\0') < 0;
        }
    }

    /// <summary>
    /// Event payload passed to trigger implementations.
    /// </summary>
    [PreserveNames]
    public class TriggerEventData
    {
        /// <summary>
        /// Trigger identifier, for example review.
        /// </summary>
        public string TriggerName { get; set; }

        /// <summary>
        /// Request source, for example SaveNudge.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// User GUID that performed the contributing action.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Agent being triggered.
        /// </summary>
        public Guid? AgentId { get; set; }

        /// <summary>
        /// Content item identifier relevant to the trigger. For review triggers, the first item can populate this for compatibility.
        /// </summary>
        public Guid? ItemId { get; set; }

        /// <summary>
        /// Coordinate schema version for <see cref="Items"/>; zero means no valid coordinates are present.
        /// </summary>
        public int CoordinateVersion { get; set; }

        /// <summary>
        /// Content store key for the selected item, or the qualified item when present.
        /// </summary>
        public string Store { get; set; }

        /// <summary>
        /// Language selector for the selected item or qualified review item.
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Version number for the selected version or qualified review item.
        /// </summary>
        public int? ItemVersion { get; set; }

        /// <summary>
        /// Self-describing path snapshot for the selected item or qualified review item.
        /// </summary>
        public string ItemPath { get; set; }

        /// <summary>
        /// Ancestor GUIDs for the selected item or qualified review item.
        /// </summary>
        public List<Guid> AncestorIds { get; set; }

        /// <summary>
        /// Review event identifier when the trigger is fired by a review decision.
        /// </summary>
        public Guid? ReviewId { get; set; }

        /// <summary>
        /// Review outcome when a specific event provides one.
        /// </summary>
        public string ReviewOutcome { get; set; }

        /// <summary>
        /// Task identifier when task workflow events provide one.
        /// </summary>
        public Guid? TaskId { get; set; }

        /// <summary>
        /// Project identifier when task workflow events provide one.
        /// </summary>
        public Guid? ProjectId { get; set; }

        /// <summary>
        /// Task status when task workflow events provide one.
        /// </summary>
        public string TaskStatus { get; set; }

        /// <summary>
        /// Event timestamp in UTC.
        /// </summary>
        public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Affected content items, preserving qualified item, version, language, store, and ancestor details.
        /// review-saved may have more than one item.
        /// </summary>
        public List<ReviewTriggerItemCoordinate> Items { get; set; } = new List<ReviewTriggerItemCoordinate>();

        /// <summary>
        /// Small event metadata payload.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// JSON-serializable filter schema returned by a trigger implementation.
    /// </summary>
    [PreserveNames]
    public class TriggerFilterSchema
    {
        /// <summary>
        /// Trigger identifier.
        /// </summary>
        public string TriggerName { get; set; }

        /// <summary>
        /// Example filter JSON.
        /// </summary>
        public string Example { get; set; }

        /// <summary>
        /// Supported filter fields.
        /// </summary>
        public List<TriggerFilterField> Fields { get; set; } = new List<TriggerFilterField>();
    }

    /// <summary>
    /// JSON-serializable filter field metadata.
    /// </summary>
    [PreserveNames]
    public class TriggerFilterField
    {
        /// <summary>
        /// Field name in the filter JSON.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Friendly field type, for example string or Guid.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Field description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Whether the field must be present in a saved filter.
        /// </summary>
        public bool Required { get; set; }
    }

    /// <summary>
    /// Validates subscription filters against their owning trigger schema.
    /// </summary>
    public static class TriggerFilterValidator
    {
        /// <summary>
        /// Validates a filter payload for the specified trigger.
        /// </summary>
        public static void ValidateFilter(IAgentTrigger trigger, string filterJson)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }

            var schema = trigger.GetFilterSchema();
            // A trigger with no schema allows no fields, so any non-empty filter object fails as
            // unknown fields.
            var availableFields = schema?.Fields ?? new List<TriggerFilterField>();
            var requiredFields = availableFields
                .Where(field => field != null && field.Required && !string.IsNullOrWhiteSpace(field.Name))
                .ToList();

            // An empty or whitespace filter passes only when the schema marks no field as
            // required.
            if (string.IsNullOrWhiteSpace(filterJson))
            {
                if (requiredFields.Count > 0)
                {
                    throw new ArgumentException(
                        $"filter is required for trigger '{trigger.TriggerName}'. " +
                        $"Required fields: {string.Join(", ", requiredFields.Select(field => field.Name))}.");
                }

                return;
            }

            // Parsing happens after the empty check, so an empty filter never reaches the JSON
            // parser.
            var filterObject = ParseFilterObject(filterJson, trigger.TriggerName);
            // Names match case-insensitively. When JSON repeats a name in different case, only the
            // first property is validated.
            var propertiesByName = filterObject.Properties()
                .GroupBy(property => property.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var allowedFieldNames = new HashSet<string>(
                availableFields
                    .Where(field => field != null && !string.IsNullOrWhiteSpace(field.Name))
                    .Select(field => field.Name),
                StringComparer.OrdinalIgnoreCase);

            // All unknown names are reported at once, sorted, so the message is stable across
            // runs.
            var unknownFieldNames = filterObject.Properties()
                .Where(property => !allowedFieldNames.Contains(property.Name))
                .Select(property => property.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (unknownFieldNames.Count > 0)
            {
                var allowed = allowedFieldNames.Count > 0
                    ? string.Join(", ", allowedFieldNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                    : "(none)";
                throw new ArgumentException(
                    $"Unknown filter field(s) for trigger '{trigger.TriggerName}': {string.Join(", ", unknownFieldNames)}. " +
                    $"Allowed fields: {allowed}.");
            }

            // Only fields declared with a name are checked; schema entries with null or blank
            // names are ignored throughout.
            foreach (var field in availableFields.Where(field => field != null && !string.IsNullOrWhiteSpace(field.Name)))
            {
                if (!propertiesByName.TryGetValue(field.Name, out var property))
                {
                    if (field.Required)
                    {
                        throw new ArgumentException($"Missing required filter field '{field.Name}' for trigger '{trigger.TriggerName}'.");
                    }

                    continue;
                }

                // An explicit JSON null counts as absent: allowed for optional fields and refused
                // for required ones.
                if (property.Value == null || property.Value.Type == JTokenType.Null || property.Value.Type == JTokenType.Undefined)
                {
                    if (field.Required)
                    {
                        throw new ArgumentException($"Filter field '{field.Name}' is required for trigger '{trigger.TriggerName}'.");
                    }

                    continue;
                }

                // Only the "string" type is enforced here; other declared types such as Guid pass
                // through without a type check.
                if (string.Equals(field.Type, "string", StringComparison.OrdinalIgnoreCase))
                {
                    if (property.Value.Type != JTokenType.String)
                    {
                        throw new ArgumentException($"Filter field '{field.Name}' for trigger '{trigger.TriggerName}' must be a string.");
                    }

                    // A required string must be non-blank; an optional string may be empty.
                    if (field.Required && string.IsNullOrWhiteSpace(property.Value.ToString()))
                    {
                        throw new ArgumentException($"Filter field '{field.Name}' is required for trigger '{trigger.TriggerName}'.");
                    }
                }
            }

            // Trigger-specific rules run last, after the generic schema checks have passed.
            ValidateTriggerSpecificFilter(trigger.TriggerName, propertiesByName);
        }

        private static JObject ParseFilterObject(string filterJson, string triggerName)
        {
            try
            {
                var token = JToken.Parse(filterJson);
                if (token is JObject objectToken)
                {
                    return objectToken;
                }

                // A JSON string holding object JSON is unwrapped once, so a double-encoded filter
                // is accepted.
                if (token.Type == JTokenType.String)
                {
                    var innerJson = token.Value<string>();
                    if (!string.IsNullOrWhiteSpace(innerJson))
                    {
                        return JObject.Parse(innerJson);
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches the inner JObject.Parse, so a quoted string holding non-object
                // JSON is reported as invalid JSON.
                throw new ArgumentException("filter for trigger '" + triggerName + "' must be a valid JSON object.", ex);
            }

            // Reached for numbers, arrays, booleans, null and blank quoted strings, which parse
            // but are not objects.
            throw new ArgumentException("filter for trigger '" + triggerName + "' must be a JSON object.");
        }

        private static void ValidateTriggerSpecificFilter(
            string triggerName,
            IDictionary<string, JProperty> propertiesByName)
        {
            // Only task-modified has a projectId rule. A JSON null projectId renders as empty
            // text, fails TryParse and is refused here.
            if (string.Equals(triggerName, "task-modified", StringComparison.OrdinalIgnoreCase)
                && propertiesByName.TryGetValue("projectId", out var projectIdProperty)
                && !Guid.TryParse(projectIdProperty?.Value?.ToString(), out _))
            {
                throw new ArgumentException("Filter field 'projectId' for trigger 'task-modified' must be a valid GUID.");
            }
        }
    }

    /// <summary>
    /// Deduplicates active subscriptions by content identity, not by row identity.
    /// </summary>
    public static class TriggerSubscriptionDeduplicator
    {
        /// <summary>
        /// Returns one logical subscription per exact agent, trigger, and normalized filter.
        /// Inactive rows are excluded.
        /// </summary>
        public static IReadOnlyList<AgentTriggerSubscription> GetUniqueActiveSubscriptions(
            IEnumerable<AgentTriggerSubscription> subscriptions, string triggerName = null)
        {
            // A null input yields an empty list rather than throwing.
            if (subscriptions == null)
            {
                return Array.Empty<AgentTriggerSubscription>();
            }

            // A blank trigger name means every trigger is included.
            return subscriptions
                .Where(subscription => subscription != null && subscription.IsActive)
                .Where(subscription => string.IsNullOrWhiteSpace(triggerName)
                    || string.Equals(subscription.TriggerName, triggerName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(subscription => new DeduplicationKey(
                    subscription.AgentId,
                    subscription.TriggerName ?? string.Empty,
                    NormalizeFilter(subscription.Filter)),
                    DeduplicationKeyComparer.Instance)
                .Select(group => group
                    .OrderBy(subscription => subscription.CreatedAtUtc)
                    .ThenBy(subscription => subscription.Id)
                    .First())
                .ToList();
        }

        /// <summary>
        /// Produces a stable JSON filter identity while preserving object and array semantics.
        /// </summary>
        public static string NormalizeFilter(string filterJson)
        {
            // Null and blank filters both normalize to null, so they de-duplicate together.
            if (string.IsNullOrWhiteSpace(filterJson))
            {
                return null;
            }

            var trimmed = filterJson.Trim();
            try
            {
                var parsed = JToken.Parse(trimmed);
                // Property order and whitespace are removed from the identity, e.g. {"b":1, "a":2}
                // and {"a":2,"b":1} both become {"a":2,"b":1}.
                return CanonicalizeToken(parsed).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                // Unparseable filters fall back to their trimmed text, so they still de-duplicate
                // by exact text instead of throwing.
                return trimmed;
            }
        }

        private static JToken CanonicalizeToken(JToken token)
        {
            if (token is JObject obj)
            {
                // Object keys are sorted ordinally, which is case-sensitive, so "A" and "a" stay
                // distinct keys.
                return new JObject(obj.Properties()
                    .OrderBy(property => property.Name, StringComparer.Ordinal)
                    .Select(property => new JProperty(property.Name, CanonicalizeToken(property.Value))));
            }

            if (token is JArray array)
            {
                // Array order is kept, because element order is meaningful; [1,2] and [2,1] stay
                // different filters.
                return new JArray(array.Select(CanonicalizeToken));
            }

            // Leaf values are cloned because a JToken can belong to only one parent in the new
            // tree.
            return token.DeepClone();
        }

        private sealed class DeduplicationKey
        {
            public DeduplicationKey(Guid agentId, string triggerName, string normalizedFilter)
            {
                AgentId = agentId;
                // Null parts become empty strings, so null and "" compare as equal.
                TriggerName = triggerName ?? string.Empty;
                NormalizedFilter = normalizedFilter ?? string.Empty;
            }

            public Guid AgentId { get; }

            public string TriggerName { get; }

            public string NormalizedFilter { get; }
        }

        private sealed class DeduplicationKeyComparer : IEqualityComparer<DeduplicationKey>
        {
            public static readonly DeduplicationKeyComparer Instance = new DeduplicationKeyComparer();

            public bool Equals(DeduplicationKey x, DeduplicationKey y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                // Trigger names compare case-insensitively, like the filter in
                // GetUniqueActiveSubscriptions; normalized filters compare exactly.
                return x.AgentId == y.AgentId
                    && string.Equals(x.TriggerName, y.TriggerName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.NormalizedFilter, y.NormalizedFilter, StringComparison.Ordinal);
            }

            public int GetHashCode(DeduplicationKey obj)
            {
                if (obj == null)
                {
                    return 0;
                }

                unchecked
                {
                    var hash = obj.AgentId.GetHashCode();
                    // The hash uses the same comparers as Equals, so keys that are equal always
                    // hash alike.
                    hash = (hash * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.TriggerName ?? string.Empty);
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(obj.NormalizedFilter ?? string.Empty);
                    return hash;
                }
            }
        }
    }
}
