/*
 * Gives the AI agent a web search tool: it declares a schema with a required query and an optional
 * result count. Once a call's arguments are complete, it reads the Google Search credentials and
 * sends one GET request to the Google Custom Search JSON API. Parsing, validation and
 * configuration problems come back as ToolCallResult errors, and the API's response body is passed
 * back unchanged as JSON. The settings store is read on every execution, so changed credentials
 * apply to the next call.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Ixrovik.Ai.Functions
{
    public class GoogleSearchFunction : BaseAgentFunction
    {
        /// <summary>
        /// Credential source. It must not be null, and ExecuteAsync queries it on each call rather
        /// than caching the result.
        /// </summary>
        private readonly Settings.IGoogleSearchSettingsStore _googleSearchSettings;

        public GoogleSearchFunction(ITraceLog traceLog,
            Settings.IGoogleSearchSettingsStore googleSearchSettings) : base(traceLog)
        {
            _googleSearchSettings = googleSearchSettings
                ?? throw new ArgumentNullException(nameof(googleSearchSettings));
        }

        public override string FunctionName => "google-search";
        public override string Description => "Search the web for real-time information using Google";
        public override string DefaultFolderName => "Research";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Only query is required. The schema's default of 5 for numResults matches the
            // initializer in GoogleSearchArgs, so change the two together.
            return Task.FromResult<GptFunctionParameters>(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["query"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The search query"
                    },
                    ["numResults"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Number of search results to return (max 10)",
                        default_value = 5
                    }
                },
                required = new List<string> { "query" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // This function is synchronous, not streaming
            if (!isComplete)
            {
                // Partial argument chunks produce no result; the search runs once, on the final
                // complete call.
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                // Blank arguments also yield null, not an error result.
                return null;
            }

            var httpClient = new HttpClient();
            var searchArgs = ParseFunctionArgs<GoogleSearchArgs>(args);
            // A null parse result is logged with the raw arguments and reported back as invalid
            // input.
            if (searchArgs == null)
            {
                TraceLog.Error<GoogleSearchFunction>($"Failed to parse Google search args: {args}");
                return new ToolCallResult { Error = "Invalid search arguments" };
            }

            if (string.IsNullOrWhiteSpace(searchArgs.Query))
            {
                return new ToolCallResult { Error = "Search query is required" };
            }

            // Credentials come from the Google Search settings, falling back to the host settings.
            var googleSearch = GoogleSearchCredentials.Resolve(
                _googleSearchSettings.Get(), name => Hosting.HostSettings.GetSetting(name));

            if (!googleSearch.IsConfigured)
            {
                TraceLog.Warn<GoogleSearchFunction>("Google search is not configured; fill API Key and Search Engine ID in the Google Search settings or set Ixrovik.GoogleCustomSearch.ApiKey and Ixrovik.GoogleCustomSearch.EngineId.");
                return new ToolCallResult
                {
                    Error = "Google search is not configured on this environment. An administrator has to fill API Key and Search Engine ID in the Google Search settings."
                };
            }

            var apiKey = googleSearch.ApiKey;
            var searchEngineId = googleSearch.SearchEngineId;

            try
            {
                // The query is percent-escaped, while the key and engine ID are inserted as
                // resolved. The count is capped at 10: a request for 25 sends num=10, and a
                // request for 3 sends num=3.
                var googleSearchUrl = $"https://www.googleapis.com/customsearch/v1?key={apiKey}&cx={searchEngineId}&q={Uri.EscapeDataString(searchArgs.Query)}&num={Math.Min(searchArgs.NumResults, 10)}";

                var response = await httpClient.GetAsync(googleSearchUrl);
                // A non-success status throws here, and the catch below turns that into an error
                // result with the exception message.
                response.EnsureSuccessStatusCode();

                var jsonResponse = await response.Content.ReadAsStringAsync();

                // Return the raw JSON from Google API

                return new ToolCallResult { Json = jsonResponse };
            }
            catch (Exception ex)
            {
                // Network and status failures are logged with the exception and returned as an
                // error result, so nothing propagates to the agent caller.
                TraceLog.Error<GoogleSearchFunction>($"Google search failed: {ex.Message}", ex);
                return new ToolCallResult { Error = $"Google search failed: {ex.Message}" };
            }
        }

        // Helper classes for deserializing the function call parameters
        public class GoogleSearchArgs
        {
            [JsonProperty("query")]
            public string Query { get; set; }

            /// <summary>
            /// When the JSON omits numResults, the initializer leaves 5 in place.
            /// </summary>
            [JsonProperty("numResults")]
            public int NumResults { get; set; } = 5;
        }
    }
}
