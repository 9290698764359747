/*
 * Exposes a "get-suggestions" agent tool that loads a page item from the Sitecore master database
 * by ID, language and version. It then returns, as JSON, the suggested edits the injected
 * SuggestedEditsService finds for that item. The item is resolved before the service is called, so
 * an unknown page yields an error result rather than an empty list.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.SuggestedEdits;
using Sitecore.Configuration;
using Sitecore.Globalization;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class GetSuggestionsFunction : BaseAgentFunction
    {
        private readonly SuggestedEditsService _suggestedEditsService;

        public GetSuggestionsFunction(ITraceLog traceLog, SuggestedEditsService suggestedEditsService) : base(traceLog)
        {
            _suggestedEditsService = suggestedEditsService;
        }

        public override string FunctionName => "get-suggestions";
        public override string Description => "Get all suggested edits for the specified page";
        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "pageId", new GptFunctionParameter { type = "string", description = "Required. Page ID." } },
                    { "pageLanguage", new GptFunctionParameter { type = "string", description = "Required. Page language." } },
                    { "pageVersion", new GptFunctionParameter { type = "integer", description = "Required. Version of the page (0 for latest)." } }
                },
                required = new List<string> { "pageId", "pageLanguage", "pageVersion" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // While arguments are still streaming, the call returns null, so nothing is read until
            // the call is whole.
            if (!isComplete) return null;

            var functionArgs = ParseFunctionArgs<GetSuggestionsFunctionArgs>(args);
            if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.PageId))
                return new ToolCallResult { Error = "pageId is required" };

            // The page ID is parsed as a Sitecore ID, the type the database lookup below takes.
            if (!Sitecore.Data.ID.TryParse(functionArgs.PageId, out var pageId))
                return new ToolCallResult { Error = "Invalid pageId format" };

            // The item is always read from the database named "master".
            var database = Factory.GetDatabase("master");
            // A missing language falls back to "en".
            var lang = Language.Parse(functionArgs.PageLanguage ?? "en");
            // A version of 0 or below selects the latest version (0 → Latest, -1 → Latest, 2 →
            // version 2).
            var version = functionArgs.PageVersion > 0 ? Sitecore.Data.Version.Parse(functionArgs.PageVersion) : Sitecore.Data.Version.Latest;
            // GetItem returns null when the item does not exist in that language and version, and
            // that case is handled next.
            var pageItem = database.GetItem(pageId, lang, version);
            
            if (pageItem == null) 
                return new ToolCallResult { Error = "Page not found" };

            // The suggestions are looked up by the resolved item, not by the raw ID, so they match
            // the chosen language and version.
            var suggestions = await _suggestedEditsService.GetSuggestedEditsByMainItemAsync(pageItem, null);

            // Whatever the service returns is serialized as-is with System.Text.Json.
            return new ToolCallResult
            {
                Json = JsonSerializer.Serialize(suggestions)
            };
        }

        /// <summary>
        /// Argument shape bound from the model's JSON; PageVersion stays 0 when absent, which
        /// selects the latest version.
        /// </summary>
        public class GetSuggestionsFunctionArgs
        {
            public string PageId { get; set; }
            public string PageLanguage { get; set; }
            public int PageVersion { get; set; }
        }
    }
}
