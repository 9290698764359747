/*
 * Handles the agent's request to open a content item in the user's interface. The arguments are
 * parsed and checked, and the item is looked up in the master database for the given language and
 * version. For limited preview users, the item is first passed through IAgentAccessService and
 * refused if it falls outside their scope. Only then is a "load-item" websocket message sent to
 * the caller's session. The result carries a JSON summary of the item's name, path, language and
 * version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Registered as the "load-item" tool; itemId is the only required argument.
    /// </summary>
    public class LoadItemFunction : BaseAgentFunction
    {
        private readonly IAgentAccessService _agentAccessService;

        public LoadItemFunction(ITraceLog traceLog, IAgentAccessService agentAccessService) : base(traceLog)
        {
            _agentAccessService = agentAccessService;
        }

        public override string FunctionName => "load-item";

        public override string Description => "Sends a load-item command to the user interface via websocket to load a specific item";

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "itemId", new GptFunctionParameter { type = "string", description = "The ID (GUID) of the item to load" } },
                    { "language", new GptFunctionParameter { type = "string", description = "Optional. Language of the item to load (defaults to current page language)" } },
                    { "version", new GptFunctionParameter { type = "integer", description = "Optional. Version of the item to load (0 for latest, defaults to current page version)" } }
                },
                required = new List<string> { "itemId" }
            });
        }

        /// <summary>
        /// Each validation failure returns an Error result; only a found, authorized item causes a
        /// websocket send.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Incomplete streamed arguments are ignored, and null tells the caller nothing was
            // executed.
            if (!isComplete)
                return null;

            // Blank arguments also yield null rather than an error, so a missing itemId is only
            // reported once some JSON is present.
            if (string.IsNullOrWhiteSpace(args))
                return null;

            LoadItemFunctionArgs loadItemArgs;
            try
            {
                loadItemArgs = JsonConvert.DeserializeObject<LoadItemFunctionArgs>(args);
            }
            catch (Exception ex)
            {
                // Malformed JSON is reported through the exception message instead of being
                // thrown.
                return new ToolCallResult { Error = ex.Message};
            }
            

            // Validate required parameters
            if (string.IsNullOrWhiteSpace(loadItemArgs.ItemId))
                return new ToolCallResult { Error = "Item ID is required" };

            // Parse the item ID
            if (!ID.TryParse(loadItemArgs.ItemId, out ID itemId))
                return new ToolCallResult { Error = "Invalid item ID format" };

            // Get the database
            Database database = Factory.GetDatabase("master");

            // Parse language (optional)
            Language language = string.IsNullOrWhiteSpace(loadItemArgs.Language)
                ? Language.Parse("en") // Default language
                : Language.Parse(loadItemArgs.Language);

            // Parse version (optional, 0 = latest)
            Sitecore.Data.Version version = loadItemArgs.Version.HasValue && loadItemArgs.Version.Value > 0
                ? Sitecore.Data.Version.Parse(loadItemArgs.Version.Value)
                : Sitecore.Data.Version.Latest;

            // Verify the item exists
            Item item = database.GetItem(itemId, language, version);
            // A missing item, or an item with no such language or version, stops here before any
            // access check or message is sent.
            if (item == null)
                return new ToolCallResult { Error = "Item not found" };

            // Check authorization for limited preview users before loading
            // This function does not fetch protected item content, but it still must not reveal or forward out-of-scope item details.
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                // The descriptor uses the resolved item's own version number, so the access check
                // sees a concrete version even when Latest was requested.
                var itemDescriptor = new ItemDescriptor
                {
                    Id = item.ID.ToString(),
                    Language = item.Language.Name,
                    Version = item.Version.Number
                };
                // A single descriptor is filtered, and an empty result means the item is outside
                // the user's scope.
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor }, null);
                if (!authorizedDescriptors.Any())
                {
                    // Returning here keeps the item's name and path out of the result for users
                    // who may not see it.
                    return new ToolCallResult { Error = "Access denied - item is not in review scope for limited preview user" };
                }
            }
            

            // Send the load-item command via websocket
            try
            {
                // Sends the requested id, language name and parsed version number to the user's
                // session; failures in sending are caught below.
                await Websockets.SendMessageToUserSession(context.Session, "load-item",  new ItemDescriptor(itemId.Guid, language.Name, version.Number));

                // The Message is human-readable, and the Json echoes what was sent along with the
                // item's name and full content path.
                return new ToolCallResult
                {
                    Message = $"Load item command sent for item: {item.Name} ({itemId})",
                    Json = JsonConvert.SerializeObject(new LoadItemResult
                    {
                        Command = "load-item",
                        ItemId = itemId.ToString(),
                        ItemName = item.Name,
                        ItemPath = item.Paths.Path,
                        ItemLanguage = language.Name,
                        ItemVersion = version.Number
                    })
                };
            }
            catch (Exception ex)
            {
                // The failure is logged with its exception before being returned to the agent as
                // an error.
                TraceLog.Error<LoadItemFunction>("Error sending load-item command via websocket", ex);
                return new ToolCallResult { Error = "Failed to send load-item command: " + ex.Message };
            }
        }

        /// <summary>
        /// Deserialized straight from the tool arguments. A null, zero or negative Version selects
        /// the latest version.
        /// </summary>
        public class LoadItemFunctionArgs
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
