/*
 * Exposes a read-only agent function that reports how one published page performs in search.
 * GetParametersAsync describes its JSON arguments: store, item, language and an optional site,
 * with the dictionary passed through WithRange. ExecuteAsync checks a complete call in a fixed
 * order: argument parsing and language, then the store refusal, then item resolution, then the
 * executor name. Only when every check passes does it call Service.GetSearchQueriesAsync inside
 * RunAsync, returning the processed data together with Guidance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Analytics.Functions
{
    /// <summary>
    /// Reads, for one published page, how it is shown in Google Search: totals last 28 days vs
    /// the previous 28, plus the top page-level search queries.
    /// </summary>
    public class GetSearchQueriesFunction : AnalyticsFunctionBase
    {
        public GetSearchQueriesFunction(AnalyticsService service, ITraceLog traceLog) : base(service, traceLog) { }

        public override string FunctionName => "get-search-queries";

        public override string Description => "Read-only Google Search Console data for one page: clicks, impressions, "
            + "CTR and average position from page-level queries (last 28 days of final data vs the previous 28) and the "
            + "top search queries. Use it for title, meta description and content suggestions.";

        /// <summary>
        /// Store, itemId and language are required in the schema and site is optional; the property
        /// dictionary passes through WithRange before it becomes the schema's properties.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = WithRange(new Dictionary<string, GptFunctionParameter>
                {
                    { "store", StoreParameter("Required. The exact content store id of the page, as its rows name it under 'store'.") },
                    { "itemId", new GptFunctionParameter { type = "string", description = "The page item ID (GUID) or its path in the store." } },
                    { "language", new GptFunctionParameter { type = "string", description = "Language of the page version, e.g. en." } },
                    { "site", new GptFunctionParameter { type = "string", description = "Optional public site name." } }
                }),
                required = new List<string> { "store", "itemId", "language" }
            });
        }

        public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete,
            AgentFunctionCallContext context, User user = null)
        {
            // An incomplete call, or one with blank arguments, returns a null result rather than
            // an error; only a complete call with argument text goes further.
            if (!isComplete || string.IsNullOrWhiteSpace(args))
                return Task.FromResult<ToolCallResult>(null);

            var p = ParseFunctionArgs<GetSearchQueriesArgs>(args);
            // A null parse result or a blank language stops the call; itemId is not checked here
            // and reaches ResolveItemId as given.
            if (p == null || string.IsNullOrWhiteSpace(p.Language))
                return Task.FromResult(new ToolCallResult { Error = "itemId and language are required" });

            // A non-null refusal text from StoreRefusal becomes the error as is, before any item
            // lookup.
            var refusal = StoreRefusal(p.Store);
            if (refusal != null)
                return Task.FromResult(new ToolCallResult { Error = refusal });

            var store = p.Store;
            // The item is resolved before the executor check, so an unknown item reports "Item not
            // found" whatever the caller.
            var resolved = ResolveItemId(store, p.ItemId, p.Language);
            if (!resolved.HasValue)
                return Task.FromResult(new ToolCallResult { Error = "Item not found: " + p.ItemId });

            // A blank executor name derived from the context and user is refused; otherwise the
            // name is passed to the service with the request.
            var executor = ExecutorName(context, user);
            if (string.IsNullOrWhiteSpace(executor))
                return Task.FromResult(new ToolCallResult { Error = "Access denied" });

            // The anonymous result pairs the service data, run through Search, with Guidance.
            // CancellationToken.None means the service call is not cancelled from here, and the
            // last lambda supplies the success message.
            return RunAsync(async () => (object)new
                {
                    Data = Search(await Service.GetSearchQueriesAsync(store, resolved.Value,
                        p.Language, p.Site, executor, p.ToRange(), CancellationToken.None).ConfigureAwait(false)),
                    Guidance
                },
                o => "Search Console data retrieved.");
        }
    }
}
