/*
 * Searches the "media" index of one store and locale for image items. It restricts the model's
 * query to the well-known image type ids and answers the id, database, language and version of
 * each hit as JSON. The result count is fixed at 20, validation is skipped, and no root items or
 * name-only matching are used. Any exception becomes an error result carrying its message.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class SearchImagesFunction : BaseAgentFunction
    {
        private readonly ISearchService _searchService;

        public SearchImagesFunction(ISearchService searchService, ITraceLog traceLog)
            : base(traceLog)
        {
            _searchService = searchService;
        }

        public override string FunctionName { get { return "search-images"; } }
        public override string Description { get { return "Search media database for images"; } }
        public override string DefaultFolderName { get { return "Search"; } }

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object"
            };
            parameters.properties.Add("store", new GptFunctionParameter
            {
                type = "string",
                description = "Exact content store ID to search."
            });
            parameters.properties.Add("locale", new GptFunctionParameter
            {
                type = "string",
                description = "Exact provider locale code to search."
            });
            // The query has no description; together with store and locale it is required.
            parameters.properties.Add("query", new GptFunctionParameter
            {
                type = "string"
            });
            parameters.required = new List<string> { "query", "store", "locale" };

            return Task.FromResult(parameters);
        }

        public class SearchFunctionArgs
        {
            public string Store { get; set; }
            public string Locale { get; set; }
            public string Query { get; set; }
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
        {
            // An incomplete call, empty arguments or unparsable arguments yield null rather than
            // an error result.
            if (!isComplete)
                return null;

            try
            {
                if (string.IsNullOrWhiteSpace(args))
                    return null;

                var parsed = ParseFunctionArgs<SearchFunctionArgs>(args);
                if (parsed == null)
                    return null;

                // The image type ids are braced and comma-joined, giving the same "|template:"
                // suffix form that search-content builds from typeKeys.
                var imagesWhere = string.Join(
                    ",",
                    WellKnownNativeTypes.Images.Select(id => Utils.ContentIdFormat.Braced(id)));

                // Positional arguments follow search-content's call: index "media", no root items,
                // at most 20 results, skipValidation true and nameOnly false.
                var imageDescriptors = await _searchService.SearchAsync(
                    null,
                    "media",
                    parsed.Query + "|template:" + imagesWhere,
                    null,
                    20,
                    true,
                    false,
                    parsed.Store,
                    parsed.Locale);

                // Each hit is reduced to four fields, with no description or attribute projection.
                var results = imageDescriptors
                    .Select(x => new {x.Id, x.Database, x.Language, x.Version})
                    .ToList();

                return new ToolCallResult { Json = JsonConvert.SerializeObject(results) };
            }
            catch (Exception ex)
            {
                TraceLog.Error<SearchImagesFunction>(ex);
                // The exception message is passed back in the error text.
                return new ToolCallResult { Error = "Error searching images: " + ex.Message };
            }
        }
    }
}
