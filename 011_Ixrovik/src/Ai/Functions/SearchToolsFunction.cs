/*
 * Lets the agent look up tools it may load by keyword and reports each match with a short
 * description. ExecuteAsync checks the call and reads the loadable menu entries from an internally
 * built LoadToolsFunction. It ranks those entries with ToolSearchRanker, cuts each description to
 * 200 characters and marks the tools already callable in this context. The result is returned as
 * JSON, with a ranker hint in place of matches when nothing is found. No approval is ever
 * required.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Linq;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions;

public sealed class SearchToolsFunction : BaseAgentFunction
{
    private const int MaxDescriptionLength = 200;
    /// <summary>
    /// This LoadToolsFunction is used here only for its GetLoadableMenuEntries list, which supplies
    /// the tool names and descriptions that get ranked.
    /// </summary>
    private readonly LoadToolsFunction _catalog;

    public SearchToolsFunction(IAgentToolLoadService loader, System.IServiceProvider services, ITraceLog traceLog) : base(traceLog)
    {
        _catalog = new LoadToolsFunction(loader, services, traceLog);
    }

    public override string FunctionName => "search-tools";

    public override string Description =>
        "Find authorized tools by name or description keywords. Returns short matches; use load-tools with exact names to make them callable.";

    public override string DefaultFolderName => "Agents";

    public override async Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return new GptFunctionParameters
        {
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "query", new GptFunctionParameter
                    {
                        type = "string",
                        description = "One or more keywords matched against tool names and descriptions, for example 'translate' or 'publish workflow'. A tool matches when any keyword matches; prefer short, specific words over full sentences."
                    }
                },
                {
                    "limit", new GptFunctionParameter
                    {
                        type = "integer",
                        default_value = 5,
                        description = "Maximum matches, from 1 to 20 (default 5)."
                    }
                }
            },
            required = new List<string> { "query" }
        };
    }

    public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
    {
        if (!isComplete)
        {
            // A null result while the arguments are still streaming, so only a completed call is
            // searched.
            return Task.FromResult<ToolCallResult>(null);
        }
        // With no agent, or in read-only mode, the call returns an error instead of results.
        if (context?.Agent == null || context.IsReadOnlyMode)
        {
            return Task.FromResult(new ToolCallResult { Error = "Tool discovery is unavailable in this mode." });
        }
        var parsedArgs = ParseFunctionArgs<SearchArgs>(args);
        // Trimming means a query of only spaces counts as empty. A null parse result also reaches
        // the error below.
        var query = parsedArgs?.Query?.Trim();
        if (string.IsNullOrEmpty(query))
        {
            return Task.FromResult(new ToolCallResult { Error = "A non-empty query is required." });
        }
        // Clamps the limit to 1..20. For example, 0 or -3 becomes 1, 50 becomes 20, and an omitted
        // limit keeps the SearchArgs default of 5.
        var limit = Math.Max(1, Math.Min(20, parsedArgs.Limit));
        var candidates = _catalog
            .GetLoadableMenuEntries(context)
            .Select(tool => new ToolSearchRanker.Candidate { Name = tool.SanitizedName, Description = tool.Description });
        var matches = ToolSearchRanker.Rank(query, candidates, limit)
            .Select(match => new SearchToolMatch
            {
                Name = match.Name,
                Description = match.Description.Substring(0, Math.Min(MaxDescriptionLength, match.Description.Length)),
                Loaded = context.AvailableToolNames.Contains(match.Name, System.StringComparer.OrdinalIgnoreCase)
            })
            .ToList();
        var response = new SearchToolsResponse
        {
            Matches = matches,
            Hint = matches.Count > 0 ? null : ToolSearchRanker.BuildNoMatchHint(query)
        };
        return Task.FromResult(new ToolCallResult { Json = JsonConvert.SerializeObject(response) });
    }

    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        return new ApprovalInfo { Status = global::ApprovalStatus.NotRequired };
    }

    private sealed class SearchArgs
    {
        [JsonProperty("query")] public string Query { get; set; }
        /// <summary>
        /// The default of 5 applies when the JSON has no "limit" property.
        /// </summary>
        [JsonProperty("limit")] public int Limit { get; set; } = 5;
    }
}

public sealed class SearchToolsResponse
{
    [JsonProperty("matches")] public List<SearchToolMatch> Matches { get; set; }
    [JsonProperty("hint", NullValueHandling = NullValueHandling.Ignore)] public string Hint { get; set; }
}

public sealed class SearchToolMatch
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("description")] public string Description { get; set; }
    [JsonProperty("loaded")] public bool Loaded { get; set; }
}
