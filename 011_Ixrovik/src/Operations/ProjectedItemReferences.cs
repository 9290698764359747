/*
 * Shapes item-reference query results for JSON through Newtonsoft attributes. Each
 * ProjectedItemRow holds a ready-made JObject plus the descriptor that goes with it for
 * authorization, and the serializer ignores both. Rows therefore appear only as the bare JObjects
 * that the two result classes project from Rows on every read. The requested item is exposed the
 * same way, as a ProjectedLinkItem built from the ignored Item descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    public sealed class ProjectedItemRow
    {
        public ProjectedItemRow(JObject value, ItemDescriptor authorizationDescriptor)
        {
            Value = value;
            AuthorizationDescriptor = authorizationDescriptor;
        }

        [JsonIgnore]
        public JObject Value { get; }

        [JsonIgnore]
        public ItemDescriptor AuthorizationDescriptor { get; }
    }

    public sealed class ProjectedLinkItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("store")]
        public string Store { get; set; }
        [JsonProperty("language")]
        public string Language { get; set; }
        [JsonProperty("version")]
        public int Version { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Returns null for a null descriptor, so item serializes as null while Item is unset; the
        /// descriptor's Database goes out as store.
        /// </summary>
        public static ProjectedLinkItem Of(ItemDescriptor item)
        {
            return item == null ? null : new ProjectedLinkItem
            {
                Id = item.Id,
                Store = item.Database,
                Language = item.Language,
                Version = item.Version,
                Name = item.Name,
                Path = item.Path
            };
        }
    }

    public sealed class ProjectedItemReferenceInfo
    {
        [JsonIgnore]
        public ItemDescriptor Item { get; set; }
        /// <summary>
        /// Built anew on each read, so later changes to Item show in the next serialization.
        /// </summary>
        [JsonProperty("item")]
        public ProjectedLinkItem RequestedItem => ProjectedLinkItem.Of(Item);
        /// <summary>
        /// Starts empty, so a result without rows serializes referencingItems as an empty array.
        /// </summary>
        [JsonIgnore]
        public List<ProjectedItemRow> Rows { get; set; } = new List<ProjectedItemRow>();
        [JsonProperty("referencingItems")]
        public List<JObject> ReferencingItems => Rows.Select(row => row.Value).ToList();
        /// <summary>
        /// Set by the caller, not counted from Rows.
        /// </summary>
        [JsonProperty("totalReferenceCount")]
        public int TotalReferenceCount { get; set; }
        /// <summary>
        /// Left out of the JSON while null, like asOf and current below.
        /// </summary>
        [JsonProperty("completeness", NullValueHandling = NullValueHandling.Ignore)]
        public string Completeness { get; set; }
        [JsonProperty("asOf", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? AsOf { get; set; }
        [JsonProperty("current", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Current { get; set; }
    }

    public sealed class ProjectedItemOutgoingReferenceInfo
    {
        [JsonIgnore]
        public ItemDescriptor Item { get; set; }
        [JsonProperty("item")]
        public ProjectedLinkItem RequestedItem => ProjectedLinkItem.Of(Item);
        [JsonIgnore]
        public List<ProjectedItemRow> Rows { get; set; } = new List<ProjectedItemRow>();
        /// <summary>
        /// Drops each row's authorization descriptor and keeps only its JObject.
        /// </summary>
        [JsonProperty("referencedItems")]
        public List<JObject> ReferencedItems => Rows.Select(row => row.Value).ToList();
        [JsonProperty("totalReferenceCount")]
        public int TotalReferenceCount { get; set; }
        [JsonProperty("completeness", NullValueHandling = NullValueHandling.Ignore)]
        public string Completeness { get; set; }
        [JsonProperty("asOf", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? AsOf { get; set; }
        [JsonProperty("current", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Current { get; set; }
    }
}
