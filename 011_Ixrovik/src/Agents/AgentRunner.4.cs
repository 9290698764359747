/*
 * Turns project properties into a flat, case-insensitive key/value map for agent prompts.
 * Properties that reference an item collection are expanded into one descriptor per member, each
 * member's path and name being looked up by store name and item id. A failed collection lookup is
 * logged and yields an empty list, so building the map carries on. The rest of the partial class
 * holds static helpers for id text and message prefixes, and small JSON-mapped types for message
 * metadata.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Services;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Ixrovik.Agents
{
    public partial class AgentRunner
    {
        /// <summary>
        /// Builds a flat dictionary of PropertyKey → value from project properties.
        /// String properties go directly; item collection references are resolved to
        /// a compact list of member descriptors (store, itemId, path, name, language,
        /// includeSubitems) for use in agent prompts.
        /// </summary>
        private async Task<Dictionary<string, object>> BuildProjectPropertiesByKeyAsync(
            IEnumerable<ProjectProperty> properties)
        {
            // Keys compare case-insensitively, so a later property whose key differs only in case
            // overwrites an earlier one. Null input yields an empty map.
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (properties == null) return map;

            foreach (var prop in properties)
            {
                if (prop == null || string.IsNullOrWhiteSpace(prop.PropertyKey))
                    continue;

                // The store must be available and the id present to expand members; otherwise the
                // next branch stores the id as text, or null when it is absent.
                if (string.Equals(prop.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase)
                    && prop.ItemCollectionId.HasValue && _collectionStore != null)
                {
                    map[prop.PropertyKey] = await ResolveCollectionItemsAsync(prop.ItemCollectionId.Value);
                }
                else if (string.Equals(prop.ValueType, "itemCollectionRef", StringComparison.OrdinalIgnoreCase))
                {
                    map[prop.PropertyKey] = prop.ItemCollectionId?.ToString();
                }
                else
                {
                    // Any other ValueType, including null, stores StringValue unchanged.
                    map[prop.PropertyKey] = prop.StringValue;
                }
            }

            return map;
        }

        /// <summary>
        /// Resolves a collection's members into a compact list of descriptors for the
        /// agent prompt, adding each member's path/name/id/language/subitems so the
        /// agent can ground its reasoning in real items.
        /// </summary>
        private async Task<List<object>> ResolveCollectionItemsAsync(Guid collectionId)
        {
            // Catching here means one bad collection becomes an empty list instead of failing the
            // whole property map.
            try
            {
                var members = await _collectionStore.GetCollectionItemsAsync(collectionId);
                if (members == null || !members.Any())
                    return new List<object>();

                // Each member becomes a dictionary, boxed as object to fit the list type.
                return members.Select(DescribeCollectionMemberForAgent).ToList<object>();
            }
            catch (Exception ex)
            {
                _traceLog.Warn<AgentRunner>($"Failed to resolve collection {collectionId}: {ex.Message}");
            }

            return new List<object>();
        }

        internal static Dictionary<string, object> DescribeCollectionMemberForAgent(CollectionItem member)
        {
            // Resolve path+name only when the member references a store.
            var item = !string.IsNullOrWhiteSpace(member.Store)
                ? DescribeCollectionMember(member.Store, member.ItemId)
                : null;
            // Path and name show "(no store)" when the member has no store and "(not found)" when
            // the store is named but the lookup returned null.
            var unresolvedPlaceholder = !string.IsNullOrWhiteSpace(member.Store) ? "(not found)" : "(no store)";

            return new Dictionary<string, object>
            {
                ["store"] = !string.IsNullOrWhiteSpace(member.Store) ? member.Store : null,
                ["itemId"] = member.ItemId.ToString("D"),
                ["path"] = item?.Path ?? unresolvedPlaceholder,
                ["name"] = item?.Name ?? unresolvedPlaceholder,
                ["language"] = member.Language,
                ["includeSubitems"] = member.IncludeSubitems
            };
        }

        /// <summary>
        /// Resolves an item reference to its path + name for an agent prompt, using trusted
        /// direct store access.
        /// Returns null when the store is unknown or the item doesn't exist.
        /// </summary>
        internal static AgentItemRow DescribeCollectionMember(string memberStore, Guid itemId)
        {
            // Returning null here makes the caller fall back to its placeholder text.
            if (itemId == Guid.Empty || string.IsNullOrWhiteSpace(memberStore)) return null;
            var storeId = ContractAgentReads.StoreIdNamed(memberStore);
            if (storeId == null) return null;
            // The lookup runs inside the entered scope, and the using block disposes that scope
            // after the result is fetched.
            using (SystemContentScope.Enter()) return ContractAgentReads.ItemById(storeId, itemId);
        }

        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value.Trim();
            // Trims, strips one pair of surrounding braces, then lowercases: " {AB-CD} " becomes
            // "ab-cd". "{}" has length 2, so it keeps its braces.
            if (normalized.StartsWith("{") && normalized.EndsWith("}") && normalized.Length > 2)
                normalized = normalized.Substring(1, normalized.Length - 2);

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Static, so the Guid-to-int entries are shared by every AgentRunner instance; the
        /// concurrent dictionary allows access from many threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, int> ReservedAssistantMessageIndexes = new();
        /// <summary>
        /// Matches text such as "requested about 1200 tokens" or "resulted in 42 tokens",
        /// case-insensitively, and captures the number in the "tokens" group; at most 9 digits
        /// keeps it within int range.
        /// </summary>
        private static readonly Regex RequestedTokensRegex = new("(?:requested\\s+about\\s+|requested\\s+|resulted\\s+in\\s+)(?<tokens>\\d{1,9})\\s+tokens", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a leading prefix such as "[From Planner]:" or "[Trigger: Nightly]:". The
        /// bracketed text cannot contain "]", and the match must begin at the start of the string.
        /// </summary>
        private static readonly Regex ReservedPrefixRegex = new(@"^\[(?:From|Trigger:) [^\]]+\]:", RegexOptions.Compiled | RegexOptions.Singleline);

        [PreserveNames]
        private class TriggerDataDto
        {
            /// <summary>
            /// The JSON property name is set to "TriggerName" explicitly.
            /// </summary>
            [JsonProperty("TriggerName")]
            public string TriggerName { get; set; }
        }

        [PreserveNames]
        private class MessageAttachmentsMetadataDto
        {
            /// <summary>
            /// With NullValueHandling.Ignore, a null list or origin is left out of the serialized
            /// JSON.
            /// </summary>
            [JsonProperty("attachments", NullValueHandling = NullValueHandling.Ignore)]
            public List<AgentMessageAttachment> Attachments { get; set; }

            [JsonProperty("origin", NullValueHandling = NullValueHandling.Ignore)]
            public MessageOriginMetadataDto Origin { get; set; }
        }

        [PreserveNames]
        private class MessageOriginMetadataDto
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("sourceAgentName", NullValueHandling = NullValueHandling.Ignore)]
            public string SourceAgentName { get; set; }

            [JsonProperty("triggerName", NullValueHandling = NullValueHandling.Ignore)]
            public string TriggerName { get; set; }
        }

        // Minimal tracker for content deltas
        private sealed class ContentTracker
        {
            /// <summary>
            /// Starts at 0 for each new tracker and holds a content length that is kept between
            /// updates.
            /// </summary>
            public int PreviousContentLength { get; set; }
        }
    }
}
