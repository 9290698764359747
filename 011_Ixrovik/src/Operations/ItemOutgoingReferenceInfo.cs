/*
 * Data carrier for an item's outgoing references: the linked targets, a total count, a
 * completeness label, an optional as-of time and a current flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

public class ItemOutgoingReferenceInfo
{
    public ItemDescriptor Item { get; set; }
    public List<OutgoingItemLinkInfo> ReferencedItems { get; set; }
    public int TotalReferenceCount { get; set; }
    public string Completeness { get; set; }
    public System.DateTimeOffset? AsOf { get; set; }
    /// <summary>
    /// When Current is null the property is left out of the serialized JSON instead of being
    /// written as null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? Current { get; set; }
}
