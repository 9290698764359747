/*
 * Returns the insert options of one Sitecore item as JSON, so an agent can see which templates it
 * may create children from. ExecuteAsync deserializes the arguments with Json.NET and validates
 * the item ID. It then loads the item from master in the requested or default language and
 * version. For limited preview users, it checks through IAgentAccessService that the item is in
 * scope. Finally it maps each result of Masters.GetMasters through Helper.GetInsertOptionDto and
 * serializes the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Masters;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions
{
    public class GetInsertOptionsFunction : BaseAgentFunction
    {
        private readonly IAgentAccessService _agentAccessService;
        
        public GetInsertOptionsFunction(ITraceLog traceLog, IAgentAccessService agentAccessService) : base(traceLog)
        {
            _agentAccessService = agentAccessService;
        }
        
        public override string FunctionName => "get-insertoptions";
        public override string Description => "Returns the available insert options (templates) for a specific item. These are the templates that can be used to create child items.";

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { 
                        "itemId", new GptFunctionParameter 
                        { 
                            type = "string", 
                            description = "The ID (GUID) of the item to get insert options for" 
                        } 
                    },
                    { 
                        "language", new GptFunctionParameter 
                        { 
                            type = "string", 
                            description = "Optional. Language of the item (defaults to current page language)" 
                        } 
                    },
                    { 
                        "version", new GptFunctionParameter 
                        { 
                            type = "integer", 
                            description = "Optional. Version of the item (0 for latest, defaults to current page version)" 
                        } 
                    }
                },
                required = new List<string>{"itemId"}
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // An incomplete call or blank arguments yield null rather than an error result.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            GetInsertOptionsArgs functionArgs;
            try
            {
                // A malformed JSON payload is caught here and its parser message is returned as
                // the Error.
                functionArgs = JsonConvert.DeserializeObject<GetInsertOptionsArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            if (string.IsNullOrWhiteSpace(functionArgs.ItemId))
                return new ToolCallResult { Error = "Item ID is required" };

            // The ID must parse as a Sitecore ID, so a GUID with or without braces passes but a
            // path does not.
            if (!ID.TryParse(functionArgs.ItemId, out var itemId))
                return new ToolCallResult { Error = "Invalid item ID format" };

            var database = Factory.GetDatabase("master");
            // An empty language falls back to "en".
            var language = !string.IsNullOrWhiteSpace(functionArgs.Language) 
                ? Language.Parse(functionArgs.Language) 
                : Language.Parse("en");
            // A version of null, 0 or a negative number selects the latest version; 2 selects
            // version 2.
            var version = functionArgs.Version is null or <= 0 
                ? Sitecore.Data.Version.Latest 
                : Sitecore.Data.Version.Parse((int)functionArgs.Version.Value);

            var item = database.GetItem(itemId, language, version);
            if (item == null)
                return new ToolCallResult { Error = "Item not found" };

            // Check if user is limited preview user and has access to this item
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                // The descriptor is built from the loaded item, so a request for version 0 is
                // checked against the actual latest version number, not against 0.
                var itemDescriptor = new Ixrovik.Operations.ItemDescriptor
                {
                    Id = item.ID.ToString(),
                    Language = item.Language.Name,
                    Version = item.Version.Number
                };

                // The service returns the subset of descriptors the user may see; an empty subset
                // means this single item is outside the review scope. Users who are not limited
                // preview users skip this check entirely.
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor });
                if (!authorizedDescriptors.Any())
                {
                    return new ToolCallResult { Error = "Access denied - item is not in review scope for limited preview user" };
                }
            }

            try
            {
                var insertOptions = Sitecore.Data.Masters.Masters.GetMasters(item);
                // No insert options is a valid answer, so an empty JSON array is returned instead
                // of an error.
                if (insertOptions == null || insertOptions.Count == 0)
                {
                    return new ToolCallResult { Json = "[]" };
                }

                // Each insert option is converted to a DTO before serialization, so the output
                // shape is whatever Helper.GetInsertOptionDto produces.
                var optionsData = insertOptions.Select(Helper.GetInsertOptionDto).ToList();
                var json = JsonConvert.SerializeObject(optionsData);
                return new ToolCallResult { Json = json };
            }
            catch (Exception ex)
            {
                // Exceptions from reading insert options are logged and their message is passed
                // back to the agent instead of being rethrown.
                TraceLog.Error<GetInsertOptionsFunction>("Error getting insert options", ex);
                return new ToolCallResult { Error = "Failed to get insert options: " + ex.Message };
            }
        }

        /// <summary>
        /// JsonProperty names match the camelCase keys advertised in GetParametersAsync.
        /// </summary>
        public class GetInsertOptionsArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }
            
            [JsonProperty("language")]
            public string Language { get; set; }
            
            [JsonProperty("version")]
            public int? Version { get; set; }
        }
    }
}
