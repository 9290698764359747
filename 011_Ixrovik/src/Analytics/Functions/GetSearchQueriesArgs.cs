/*
 * Arguments for a search-queries lookup: the shared range fields plus the page's store, item,
 * language and optional site, bound by their JSON names.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Analytics.Functions;

[PreserveNames]
public class GetSearchQueriesArgs : AnalyticsRangeArgs
{
    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("itemId")]
    public string? ItemId { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("site")]
    public string? Site { get; set; }
}
