/*
 * Implements an agent tool that searches the media index for image items and returns their IDs as
 * a JSON array of GUID strings. The query is combined with a template filter covering unversioned
 * and versioned images, and the search runs under one fixed root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Search;
using Sitecore;

namespace Ixrovik.Ai.Functions;

public class SearchImagesFunction : BaseAgentFunction
{
    private readonly ISearchService _searchService;
    

    public class SearchFunctionArgs
    {
        public string Query { get; set; }
    }
    
    public SearchImagesFunction(ISearchService searchService, ITraceLog traceLog) : base(traceLog)
    {
        _searchService = searchService;
    }

    public override string FunctionName => "search-images";

    public override string Description => "Search media database for images";

    public override string DefaultFolderName => "Search";

    /// <summary>
    /// Advertises a single string argument, query, without marking it required.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "query", new GptFunctionParameter { type = "string" }

                },
            },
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

            var searchArgs = ParseFunctionArgs<SearchFunctionArgs>(args);
            // Blank or unparseable arguments return null instead of an error result.
            if (searchArgs == null)
                return null;

            // Use | separator for template filter (raw Sitecore syntax)
            // Template IDs for unversioned and versioned images
            var imageTemplateIds = string.Format("{0},{1}", Sitecore.TemplateIDs.UnversionedImage, Sitecore.TemplateIDs.VersionedImage);
            // With query "logo", this yields "logo|template:" followed by the two image template
            // IDs joined by a comma; a missing query leaves only the filter part.
            var queryWithTemplateFilter = $"{searchArgs.Query}|template:{imageTemplateIds}";

            // Searches the media index under MediaLibraryRootId only, caps the results at 20, and
            // passes true in the position SearchContentFunction fills with skipValidation.
            var results = await _searchService.SearchAsync(null, "media", queryWithTemplateFilter, new[] { MediaLibraryRootId }, 20, true);
            // Only GUIDs are returned, with no names or paths.
            var ids = results.Select(x => x.ID.Guid.ToString()).ToList();
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(ids)
            };
        }
        catch (Exception e)
        {
            // Errors are logged and returned as an error message instead of being thrown.
            TraceLog.Error<SearchImagesFunction>(e);
            return new ToolCallResult
            {
                Error = "Error searching images: " + e.Message
            };
        }
    }
    
    private static readonly string MediaLibraryRootId = "{3D6658D8-A0BF-4E75-B3E2-D050FABCF4E1}";
}
