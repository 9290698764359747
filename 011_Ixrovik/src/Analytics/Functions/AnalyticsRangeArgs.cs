/*
 * Holds the date-range arguments the tools accept, bound by their JSON names, and copies them
 * unchanged into an AnalyticsRangeRequest for the service.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Analytics.Functions;

[PreserveNames]
public class AnalyticsRangeArgs
{
    [JsonProperty("days")]
    public int? Days { get; set; }

    [JsonProperty("startDate")]
    public string? StartDate { get; set; }

    [JsonProperty("endDate")]
    public string? EndDate { get; set; }

    [JsonProperty("compare")]
    public string? Compare { get; set; }

    [JsonProperty("compareStartDate")]
    public string? CompareStartDate { get; set; }

    [JsonProperty("compareEndDate")]
    public string? CompareEndDate { get; set; }

    /// <summary>
    /// Copies the values without validation or defaults, so a null Days or a missing date stays
    /// null in the request.
    /// </summary>
    public AnalyticsRangeRequest ToRange() => new()
    {
        Days = Days,
        StartDate = StartDate,
        EndDate = EndDate,
        Compare = Compare,
        CompareStartDate = CompareStartDate,
        CompareEndDate = CompareEndDate
    };
}
