/*
 * Implements an agent tool that runs a full-text search over content items and returns a JSON list
 * of item summaries. ExecuteAsync normalises the arguments, resolves root items given as paths to
 * IDs, and encodes template filters into the query string. It then passes everything to
 * ISearchService. For limited preview users, results are narrowed through IAgentAccessService
 * before being mapped to SearchResultDto. Unusable arguments return null, while exceptions become
 * an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Search;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Query;

namespace Ixrovik.Ai.Functions;

public class SearchContentFunction : BaseAgentFunction
{
    private readonly ISearchService _searchService;
    private readonly IAgentAccessService _agentAccessService;


    /// <summary>
    /// Argument shape parsed from the call's JSON; the MaxResults and SkipValidation defaults apply
    /// when the arguments leave them out.
    /// </summary>
    public class SearchContentFunctionArgs
    {
        public string Query { get; set; }
        public string Index { get; set; }
        public string[] RootItems { get; set; }
        public string[] TemplateIds { get; set; }
        public int MaxResults { get; set; } = 10;
        public bool SkipValidation { get; set; } = false;
    }
    
    public SearchContentFunction(ISearchService searchService, ITraceLog traceLog, IAgentAccessService agentAccessService) : base(traceLog)
    {
        _searchService = searchService;
        _agentAccessService = agentAccessService;
    }

    public override string FunctionName => "search-content";

    public override string Description => "Search the master index to find content items. Can filter by item subtree and/or template types.";

    public override string DefaultFolderName => "Search";

    /// <summary>
    /// Advertises the arguments to the model; only query is required.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "query", new GptFunctionParameter
                    {
                        type = "string",
                        description =
                            "The search query. Does NOT support boolean operators or targeting specific fields."
                    }
                },
                {
                    "index", new GptFunctionParameter
                    {
                        type = "string",
                        description = "Search index to use (defaults to 'master')"
                    }
                },
                {
                    "maxResults", new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Maximum number of results to return (default 10, max 50)"
                    }
                },
                {
                    "rootItems", new GptFunctionParameter
                    {
                        type = "array",
                        items = new ArrayItems { type = "string" },
                        description = "Optional. Item IDs (GUIDs) or paths to limit search scope to specific subtrees"
                    }
                },
                {
                    "templateIds", new GptFunctionParameter
                    {
                        type = "array",
                        items = new ArrayItems { type = "string" },
                        description = "Optional. Template IDs (Guids) to filter results by template type."
                    }
                },
                {
                    "skipValidation", new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Optional. Skip search query validation (default false)."
                    }
                }
            },
            required = new List<string> { "query" }
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
    {
        if (!isComplete)
            return null;

        try
        {
            if (string.IsNullOrWhiteSpace(args))
                return null;

            var searchArgs = ParseFunctionArgs<SearchContentFunctionArgs>(args);
            // Blank or unparseable arguments return null rather than an error result. An
            // out-of-range maxResults is then reset to 10, not clamped, so 80 becomes 10 rather
            // than 50.
            if (searchArgs == null)
                return null;

            // Validate maxResults
            if (searchArgs.MaxResults <= 0 || searchArgs.MaxResults > 50)
                searchArgs.MaxResults = 10;

            // Stays null when no roots are given; once any are given it becomes an array, which is
            // empty if none of them resolve.
            string[] rootItemIds = null;
            if (searchArgs.RootItems != null && searchArgs.RootItems.Length > 0)
            {
                // Paths are always resolved in the master database, even when a different index is
                // requested.
                var db = Database.GetDatabase("master");
                var itemIds = new List<string>();
                foreach (var rootItem in searchArgs.RootItems)
                {
                    if (string.IsNullOrWhiteSpace(rootItem))
                        continue;

                    // Check if it's already an ID (GUID format)
                    if (ID.IsID(rootItem))
                    {
                        // Values in ID form are passed on as written, without checking that the
                        // item exists.
                        itemIds.Add(rootItem);
                    }
                    // Otherwise treat as path
                    else if (rootItem.StartsWith("/"))
                    {
                        // A path counts only with a leading slash. A path with no matching item,
                        // or a value that is neither an ID nor a path, is dropped without notice.
                        var item = db.GetItem(rootItem);
                        if (item is not null)
                        {
                            itemIds.Add(item.ID.ToString());
                        }
                    }
                }
                rootItemIds = itemIds.ToArray();
            }

            // Build query with template filter if templateIds provided
            var queryWithTemplates = searchArgs.Query;
            if (searchArgs.TemplateIds != null && searchArgs.TemplateIds.Length > 0)
            {
                var templateIdString = string.Join(",", searchArgs.TemplateIds);
                // Templates travel inside the query string: query "news" with templates A and B
                // becomes "news|template:A,B". How that form is interpreted is left to the search
                // service.
                queryWithTemplates = $"{searchArgs.Query}|template:{templateIdString}";
            }

            // Index defaults to master, and maxResults and the skip-validation flag are passed
            // straight through.
            var results = await _searchService.SearchAsync(null, searchArgs.Index ?? "master", queryWithTemplates, rootItemIds, searchArgs.MaxResults, searchArgs.SkipValidation);

            // Results are filtered only for a limited preview user; a null context, session or
            // user skips filtering.
            if (context?.Session?.User?.IsLimitedPreviewUser == true && results.Count > 0)
            {
                // Each hit is described by ID, language and version number for the access check.
                var itemDescriptors = results.Select(item => new ItemDescriptor
                {
                    Id = item.ID.ToString(),
                    Language = item.Language.Name,
                    Version = item.Version.Number
                }).ToList();

                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(itemDescriptors);
                var authorizedIds = new HashSet<string>(authorizedDescriptors.Select(d => d.Id));
                // Results are kept by matching ID strings against the authorised descriptors, so
                // the list can end up shorter than maxResults.
                results = results.Where(item => authorizedIds.Contains(item.ID.ToString())).ToList();
            }

            // Each remaining item becomes a DTO with GUID IDs, path, template and language, plus
            // whether Helper.HasLayout reports a layout.
            var searchResults = results.Select(x => new SearchResultDto
            {
                Id = x.ID.Guid,
                Name = x.Name,
                Path = x.Paths.Path,
                TemplateId = x.TemplateID.Guid,
                TemplateName = x.TemplateName,
                Language = x.Language.Name,
                HasLayout = Helper.HasLayout(x)
            }).ToList();

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(searchResults)
            };
        }
        catch (Exception e)
        {
            // Exceptions from path lookup, search or access filtering are logged and returned as
            // an error message.
            TraceLog.Error<SearchContentFunction>(e);
            return new ToolCallResult
            {
                Error = "Error searching content: " + e.Message
            };
        }
    }
}
