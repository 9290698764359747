/*
 * Defines the find-pages-by-performance tool: its argument class, the JSON schema offered to the
 * model, and the execution that ranks a site's pages through AnalyticsService.FindPagesAsync.
 * Execution first settles which site to rank, either by its name or through an item given with its
 * store. It then resolves the caller's account and only then runs the query inside RunAsync. The
 * report is reshaped into an anonymous object with notes and the shared guidance before
 * serialization.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;
using Ixrovik.Operations;

namespace Ixrovik.Analytics.Functions;

/// <summary>
/// Bound from the model's call arguments; every member is optional, and ExecuteAsync applies the
/// defaults.
/// </summary>
[PreserveNames]
public class FindPagesByPerformanceArgs
{
    [JsonProperty("site")]
    public string? Site { get; set; }

    [JsonProperty("store")]
    public string? Store { get; set; }

    [JsonProperty("itemId")]
    public string? ItemId { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }

    [JsonProperty("sort")]
    public string? Sort { get; set; }

    [JsonProperty("minViews")]
    public int? MinViews { get; set; }

    [JsonProperty("limit")]
    public int? Limit { get; set; }

    [JsonProperty("days")]
    public int? Days { get; set; }
}

public class FindPagesByPerformanceFunction : AnalyticsFunctionBase
{
    public FindPagesByPerformanceFunction(AnalyticsService service, ITraceLog traceLog) : base(service, traceLog) { }

    public override string FunctionName => "find-pages-by-performance";
    public override string Description =>
        "Read-only site-wide GA4 ranking of pages for the last 28 complete days, e.g. most viewed pages or high-traffic pages with the lowest engagement time. Returns items (ID, name, path) with views, users, average engagement seconds and key events. Only pages you may read are listed; URLs that map to no item are omitted.";

    public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
    {
        // The schema requires no argument; ExecuteAsync enforces the rule that a site or an itemId
        // must be given.
        return Task.FromResult<GptFunctionParameters?>(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["site"] = new() { type = "string", description = "Public site name. Give this or itemId." },
                ["store"] = StoreParameter("Required with itemId: the exact content store id of that item, as its rows name it under 'store'. A site named by its name needs none."),
                ["itemId"] = new() { type = "string", description = "Any item (GUID or path in the store) in the site, used to find the site when no name is given." },
                ["language"] = new() { type = "string", description = "Language to rank, e.g. en. Defaults to the site's language." },
                ["sort"] = new() { type = "string", description = "Ranking order.", Enum = PageRankingSorts.All.ToList() },
                ["minViews"] = new() { type = "integer", description = "Ignore pages with fewer views (default 100; low-traffic pages support no conclusion)." },
                ["limit"] = new() { type = "integer", description = "Number of pages, 1-50 (default 20)." },
                ["days"] = new() { type = "integer", description = "Length of the period in days, ending on the last complete day (default 28, max 730)." }
            },
            required = new List<string>()
        });
    }

    public override Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
    {
        // Returns null while the call arguments are still streaming in.
        if (!isComplete) return Task.FromResult<ToolCallResult?>(null);
        // Blank arguments parse as an empty object, and a failed parse falls back to empty
        // arguments, so the site check below reports what is missing.
        var request = ParseFunctionArgs<FindPagesByPerformanceArgs>(string.IsNullOrWhiteSpace(args) ? "{}" : args) ?? new FindPagesByPerformanceArgs();

        // The item is explicit: reading it under the wrong store id finds the wrong item or
        // none, and the site scope below would then follow that wrong item.
        Guid? contextItem = null;
        var store = request.Store;
        // The store is checked only when an itemId is given; a site named directly needs no store.
        if (!string.IsNullOrWhiteSpace(request.ItemId))
        {
            var storeError = StoreRefusal(store);
            if (storeError is not null) return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = storeError });
            contextItem = ResolveItemId(store, request.ItemId, request.Language);
            // An item that does not resolve stops the call rather than falling back to the site
            // name.
            if (contextItem is null) return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "Item not found: " + request.ItemId });
        }

        // Reached with neither an item nor a site name; one of the two has to locate the site.
        if (contextItem is null && string.IsNullOrWhiteSpace(request.Site))
        {
            return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "Give a site name or an itemId inside the site." });
        }

        var executor = ExecutorName(context, user);
        // A blank account name ends the call before any analytics query.
        if (string.IsNullOrWhiteSpace(executor)) return Task.FromResult<ToolCallResult?>(new ToolCallResult { Error = "Access denied" });

        return RunAsync(async () =>
        {
            // Defaults to 100 minimum views, 20 pages and 28 days when the arguments omit them.
            // Sort, language and limit are passed to the service unchecked.
            var report = await Service.FindPagesAsync(request.Site, store, contextItem, request.Language, request.Sort, request.MinViews ?? 100, request.Limit ?? 20, executor!, System.Threading.CancellationToken.None, request.Days ?? 28).ConfigureAwait(false);
            // omittedRows counts the GA4 rows left out of pages, and the note next to it explains
            // which rows those are.
            return new
            {
                report.Status, report.Message, site = report.SiteName, report.Language, sort = report.Sort,
                minViews = report.MinViews, window = report.Window, pages = report.Pages, omittedRows = report.OmittedRows,
                omittedNote = "GA4 rows that resolved to no item, or to items you may not read.",
                quality = report.Quality, guidance = Guidance
            };
        }, o => "Page ranking retrieved.");
    }
}
