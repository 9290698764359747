/*
 * Defines the get-page-analytics tool, which reports GA4 metrics for one page version against a
 * comparison window. ExecuteAsync validates the language and the store, resolves the item to a
 * GUID and resolves the caller's account. It then calls AnalyticsService.GetPageAnalyticsAsync
 * through RunAsync with the range built by AnalyticsRangeArgs.ToRange. The report is trimmed
 * before serialization: several lists are capped at five rows, daily trend points are folded into
 * weekly totals, and the Search Console and Clarity parts are flattened with notes.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Analytics.Functions;

/// <summary>
/// Adds the page, the site and the search switch to the shared range arguments.
/// </summary>
[PreserveNames]
public class GetPageAnalyticsArgs : AnalyticsRangeArgs
{
    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("itemId")]
    public string? ItemId { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("site")]
    public string? Site { get; set; }

    [JsonProperty("includeSearch")]
    public bool? IncludeSearch { get; set; }
}

public class GetPageAnalyticsFunction : AnalyticsFunctionBase
{
    public GetPageAnalyticsFunction(AnalyticsService service, ITraceLog traceLog) : base(service, traceLog) { }

    public override string FunctionName => "get-page-analytics";
    public override string Description =>
        "Read-only Google Analytics 4 metrics for one page (item, site and language): views, users, average engagement time per user and key events for a period (default the last 28 complete days) against a comparison period (default the previous one; or 52 weeks earlier; or explicit dates such as the days before a publish), weekly views, traffic sources, devices, session context (sessions including this page), Ixrovik publish dates in range, GA4 quality flags, optionally Google Search Console totals and top queries, and Microsoft Clarity behaviour signals (rage and dead clicks, quick-backs, scroll depth) when the site has a Clarity project. Use it to judge how a page is used before suggesting changes.";

    public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
    {
        // The range parameters come from WithRange; the schema requires store, itemId and
        // language.
        return Task.FromResult<GptFunctionParameters?>(new GptFunctionParameters
        {
            type = "object",
            properties = WithRange(new Dictionary<string, GptFunctionParameter>
            {
                ["store"] = StoreParameter(),
                ["itemId"] = new() { type = "string", description = "The page item ID (GUID) or its path in the store." },
                ["language"] = new() { type = "string", description = "Language of the page version, e.g. en or de-DE." },
                ["site"] = new() { type = "string", description = "Optional public site name when the item belongs to several sites." },
                ["includeSearch"] = new() { type = "boolean", description = "Also include Search Console totals and top queries (default true)." }
            }),
            required = new List<string> { "store", "itemId", "language" }
        });
    }

    public override Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User? user = null)
    {
        // Unlike the site ranking, empty arguments return null here instead of falling back to
        // defaults.
        if (!isComplete || string.IsNullOrWhiteSpace(args)) return Task.FromResult<ToolCallResult?>(null);
        var request = ParseFunctionArgs<GetPageAnalyticsArgs>(args);
        // A failed parse or a blank language stops the call with an error result.
        if (request is null || string.IsNullOrWhiteSpace(request.Language))
        {
            return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "itemId and language are required" });
        }

        var compareError = StoreRefusal(request.Store);
        if (compareError is not null) return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = compareError });
        var store = request.Store!;

        // ResolveItemId also returns null for a blank itemId, so a missing itemId is reported here
        // as not found.
        var itemId = ResolveItemId(store, request.ItemId, request.Language);
        if (itemId is null) return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "Item not found: " + request.ItemId });

        var executor = ExecutorName(context, user);
        if (string.IsNullOrWhiteSpace(executor)) return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "Access denied" });

        return RunAsync(async () =>
        {
            // An omitted includeSearch counts as true; only an explicit false drops the Search
            // Console data.
            var report = await Service.GetPageAnalyticsAsync(store, itemId.Value, request.Language!, request.Site, executor!, request.IncludeSearch != false, request.ToRange(), System.Threading.CancellationToken.None).ConfigureAwait(false);
            return new
            {
                report.Status,
                report.Message,
                page = report.Page is null ? null : new { report.Page.Store, report.Page.ItemId, report.Page.ItemName, report.Page.Language, report.Page.SiteName, report.Page.PageUrls },
                window = report.Window,
                headline = report.Headline.Select(Metric).ToList(),
                sessionContext = report.SessionContext.Select(Metric).ToList(),
                sessionContextNote = "Session metrics describe whole sessions that included this page, not this page's effectiveness.",
                keyEvents = report.KeyEvents.Take(5).ToList(),
                trend = report.Window?.Granularity == "week" ? report.Trend.Select(p => (object)new { date = p.Date, views = p.Views, users = p.Users }).ToList() : Weekly(report.Trend),
                channels = report.Channels.Take(5).ToList(),
                devices = report.Devices,
                countries = report.Countries.Take(5).ToList(),
                scroll90Events = report.Scroll90Events,
                publishEvents = report.PublishEvents,
                quality = report.Quality,
                search = Search(report.Search),
                clarity = report.Clarity is null ? null : new { report.Clarity.Status, report.Clarity.Message, report.Clarity.Days, report.Clarity.Url, report.Clarity.Sessions, report.Clarity.AverageScrollDepthPercent, report.Clarity.ActiveTimeSeconds, report.Clarity.Signals, report.Clarity.Notes, note = "Microsoft Clarity behaviour signals for the last few days only (no comparison window); percentages are shares of this page's Clarity sessions." },
                guidance = Guidance
            };
        }, o => "Page analytics retrieved.");
    }

    /// <summary>
    /// Groups trend points by their position in runs of seven, not by calendar week. For example,
    /// 30 daily points give four full weeks and a fifth week of two points. Each group keeps its
    /// first and last date and the summed views; users are not carried over. A null list yields an
    /// empty result.
    /// </summary>
    private static List<object> Weekly(List<AnalyticsTrendPoint> trend)
        => (trend ?? new List<AnalyticsTrendPoint>())
            .Select((p, i) => new { p, week = i / 7 })
            .GroupBy(x => x.week)
            .Select(g => (object)new { weekStarting = g.First().p.Date, weekEnding = g.Last().p.Date, views = g.Sum(x => x.p.Views) })
            .ToList();
}
