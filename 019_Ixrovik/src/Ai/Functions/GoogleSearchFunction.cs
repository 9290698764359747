/*
 * Exposes a "google-search" agent tool that sends the model's query to the Google Custom Search
 * JSON API and hands the raw response body back to the model unchanged. ExecuteAsync parses and
 * checks the arguments, then builds the request URI with an escaped query and a result count
 * capped at 10. Any HTTP or network failure is logged and turned into an error result.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GoogleSearchFunction : BaseAgentFunction
    {
        public GoogleSearchFunction(ITraceLog traceLog) : base(traceLog)
        {
        }

        public override string FunctionName => "google-search";
        public override string Description => "Search the web for real-time information using Google";
        public override string DefaultFolderName => "Research";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "query", new GptFunctionParameter { type = "string", description = "The search query" } },
                    { "numResults", new GptFunctionParameter { type = "integer", description = "Number of search results to return (max 10)", default_value = 5 } }
                },
                required = new List<string> { "query" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Incomplete calls and blank argument text both return null rather than an error
            // result.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            HttpClient httpClient = new HttpClient();

            // A parse failure logs the raw argument text, which helps trace what the model sent.
            var searchArgs = ParseFunctionArgs<GoogleSearchArgs>(args);
            if (searchArgs == null)
            {
                TraceLog.Error<GoogleSearchFunction>("Failed to parse Google search args: " + args);
                return new ToolCallResult { Error = "Invalid search arguments" };
            }

            if (string.IsNullOrWhiteSpace(searchArgs.Query))
                return new ToolCallResult { Error = "Search query is required" };

            try
            {
                string apiKey = "YOUR_GOOGLE_API_KEY";
                string searchEngineId = "YOUR_SEARCH_ENGINE_ID";
                
                // The query is escaped with Uri.EscapeDataString so spaces, '&' or '=' cannot
                // break the query string; the count is capped at 10 (25 → 10, 3 → 3, omitted → 5
                // from the property default).
                string requestUri = $"https://www.googleapis.com/customsearch/v1?key={apiKey}&cx={searchEngineId}&q={Uri.EscapeDataString(searchArgs.Query)}&num={Math.Min(searchArgs.NumResults, 10)}";
                
                HttpResponseMessage response = await httpClient.GetAsync(requestUri);
                // A non-success HTTP status throws here and is caught below, so HTTP errors reach
                // the model as error results.
                response.EnsureSuccessStatusCode();
                
                string jsonResponse = await response.Content.ReadAsStringAsync();

                // The API's JSON body is passed through without parsing, so the model sees
                // Google's own response structure.
                return new ToolCallResult
                {
                    Json = jsonResponse
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<GoogleSearchFunction>($"Google search failed: {ex.Message}", ex);
                return new ToolCallResult
                {
                    Error = $"Google search failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Arguments bound by Newtonsoft; NumResults keeps its initializer value of 5 when the key
        /// is absent.
        /// </summary>
        public class GoogleSearchArgs
        {
            [JsonProperty("query")]
            public string Query { get; set; }

            [JsonProperty("numResults")]
            public int NumResults { get; set; } = 5;
        }
    }
}
