/*
 * Exposes an agent tool that creates a new version of a Sitecore item, in a given language, in the
 * master database. ExecuteAsync deserializes the arguments and parses the language. It loads the
 * item in that language via GetItemByIdOrPath and takes its latest version as the source for
 * EditService.CreateVersionAsync. It then records the new version in the agent context through
 * AddItemToContextAsync and returns both version numbers as Json. GetApprovalInfo asks for nothing
 * outside supervised mode, skips approval for items inside the agent's write scope, and otherwise
 * requires low-risk approval.
 */
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Agents;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Configuration;
using Newtonsoft.Json;
using Sitecore.Data.Managers;
using Sitecore.Publishing;

namespace Ixrovik.Ai.Functions
{
    public class AddVersionFunction : BaseAgentFunction
    {
        /// <summary>
        /// Neither this repository nor the edit service below is null-checked in the constructor.
        /// </summary>
        private readonly Agents.IAgentRepository _agentRepository;
        private readonly Operations.EditService _editService;

        /// <summary>
        /// The allowance store is optional and is handed to the base class.
        /// </summary>
        public AddVersionFunction(Agents.IAgentRepository agentRepository, 
            Operations.EditService editService, ITraceLog traceLog,
            IOperationAllowanceStore allowanceStore = null) : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }
        public override string FunctionName => "add-version";

        public override string Description => "Creates a new version of an item in a specified language. " +
               "Use this when you need to create a new version for editing without modifying the existing version.";
        
        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Define the function parameters
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { 
                        "itemId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) or path (e.g. /sitecore/content/Home) of the item to add a version to"
                        }
                    },
                    { 
                        "language", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The language code for the new version (e.g. 'en', 'de', 'fr'). If not specified, the default language will be used."
                        }
                    }
                },
                required = new List<string> { "itemId", "language" }
            };
            
            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // The raw argument string is logged on every call, including partial streamed ones.
            TraceLog.Info<AddVersionFunction>($"[ADD VERSION EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");

            if (!isComplete)
            {
                TraceLog.Info<AddVersionFunction>("[ADD VERSION EXECUTE] Returning null - not complete");
                return null;
            }

            // Blank arguments return null, the same as an incomplete call, rather than an error
            // result.
            if (string.IsNullOrWhiteSpace(args))
            {
                TraceLog.Info<AddVersionFunction>("[ADD VERSION EXECUTE] Returning null - args is null or empty");
                return null;
            }

            AddVersionArgs addVersionArgs;
            try
            {
                // The arguments are deserialized directly instead of through ParseFunctionArgs,
                // and a JSON error becomes the result's error text.
                addVersionArgs = JsonConvert.DeserializeObject<AddVersionArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            var itemId = addVersionArgs.ItemId;
            var language = addVersionArgs.Language;

            if (string.IsNullOrWhiteSpace(itemId))
                return new ToolCallResult { Error = "Item ID or path is required" };

            if (string.IsNullOrWhiteSpace(language))
                return new ToolCallResult { Error = "Language code is required" };

            // All item work runs against the master database, and any exception inside this block
            // becomes a "Failed to add version" error.
            try
            {
                // Get the Sitecore item using helper method that supports both GUID and path
                var database = Factory.GetDatabase("master");

                Sitecore.Globalization.Language parsedLanguage;
                // The language must parse before the item is loaded, because the item is fetched
                // in that language.
                if (!Sitecore.Globalization.Language.TryParse(language, out parsedLanguage))
                {
                    return new ToolCallResult { Error = $"Invalid language code: {language}" };
                }

                // The item is fetched in the requested language, so its version list reflects only
                // that language.
                Item item = GetItemByIdOrPath(database, itemId, language: parsedLanguage);
                if (item == null)
                    return new ToolCallResult { Error = $"Item not found: {itemId}" };

                // Get the latest version in the target language to use as source
                var latestVersion = item.Versions.GetLatestVersion();
                
                // The latest version is null when the item has no version in the requested
                // language, and then nothing is created.
                if (latestVersion == null)
                {
                    return new ToolCallResult { Error = $"No existing version found for item {itemId} in language {language}. Consider creating content in this language first." };
                }

                // Create new version using EditService
                var itemDescriptor = new ItemDescriptor(latestVersion);
                // The same descriptor is passed in two positions. The user falls back to the
                // session user, and callId and the current tool call id go along with the request.
                var result = await _editService.CreateVersionAsync(
                    itemDescriptor,
                    context?.Session,
                    user ?? context?.Session?.User,
                    itemDescriptor,
                    callId,
                    context?.CurrentToolCall?.ToolCallId
                );

                // Get the new version item
                var newVersionItem = result;

                // Add to agent context for tracking (version addition / creation)
                await AddItemToContextAsync(context, newVersionItem, _agentRepository, isRead: false, operation: "create-item");

                // PreviousVersion is the source version number read before the call, and Version
                // is the number on the item the service returned.
                return new ToolCallResult
                {
                    Message = $"Version {newVersionItem.Version.Number} created successfully for item '{newVersionItem.Name}' in language '{newVersionItem.Language.Name}'",
                    Json = JsonConvert.SerializeObject(new AddVersionResult
                    {
                        Id = newVersionItem.ID.Guid,
                        Name = newVersionItem.Name,
                        Path = newVersionItem.Paths.Path,
                        Language = newVersionItem.Language.Name,
                        Version = newVersionItem.Version.Number,
                        PreviousVersion = latestVersion.Version.Number
                    })
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack, and only its message is returned to the
                // agent.
                TraceLog.Error<AddVersionFunction>($"Error adding version", ex);
                return new ToolCallResult { Error = $"Failed to add version: {ex.Message}" };
            }
        }
        
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            TraceLog.Info<AddVersionFunction>($"[ADD VERSION APPROVAL] Mode: {context?.Mode}, Args: {args}");
            
            // In non-supervised modes, no approval is needed
            if (context?.IsSupervisedMode != true)
            {
                // Only supervised mode evaluates approval, and a null context or any other mode
                // returns NotRequired.
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }
            
            // If not complete, we can't analyze yet
            if (!isComplete)
            {
                // Approval analysis waits until the streamed arguments are complete.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };
            }
            
            try
            {
                var parsedArgs = ParseFunctionArgs<AddVersionArgs>(args);
                
                // A missing item id still requires approval, at low risk.
                if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.ItemId))
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will create a new version of an item (required parameters missing).",
                        RiskLevel = "low"
                    };
                
                // itemPath stays null when the lookup fails, and the summary then shows the raw
                // item id.
                string itemPath = null;
                
                try
                {
                    var database = Database.GetDatabase("master");
                    // The agent context is refreshed before the scope check, so the write scope
                    // reflects current data.
                    RefreshAgentContextForApproval(context, _agentRepository, FunctionName);

                    if (!string.IsNullOrWhiteSpace(parsedArgs.ItemId))
                    {
                        // Unlike ExecuteAsync, the lookup here passes no language.
                        var item = GetItemByIdOrPath(database, parsedArgs.ItemId);
                        if (item != null)
                        {
                            itemPath = item.Paths?.Path ?? item.Name;
                            // The GUID string of the resolved item, not the raw argument, is
                            // checked against the agent's write scope for "edit". An item inside
                            // that scope needs no approval.
                            var sitecoreItemId = item.ID.Guid.ToString();

                            // First check agent's declared write scope (from agent context)
                            if (IsInAgentWriteScope(context, sitecoreItemId, database, "edit"))
                            {
                                TraceLog.Info<AddVersionFunction>("[ADD VERSION APPROVAL] Item is in agent write scope - no approval required");
                                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                            }

                        }
                    }
                }
                catch
                {
                    // Ignore errors, proceed with normal approval check
                }
                
                // If we get here, approval is required
                var versionLanguageInfo = !string.IsNullOrWhiteSpace(parsedArgs.Language)
                    ? $" in language '{parsedArgs.Language}'"
                    : "";
                
                // Lookup or scope errors are swallowed by the inner catch and end here, so a
                // failure leads to a Required prompt rather than skipping approval.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will create a new version of '{itemPath ?? parsedArgs.ItemId}'{versionLanguageInfo}.",
                    RiskLevel = "low"
                };
            }
            catch
            {
                // If we can't parse the args or check the item, default to requiring approval
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will create a new version of an item.",
                    RiskLevel = "low"
                };
            }
        }
        
        // Class for deserializing function arguments
        public class AddVersionArgs
        {
            /// <summary>
            /// Holds either a GUID or a content path, and both forms are resolved by
            /// GetItemByIdOrPath.
            /// </summary>
            [JsonProperty("itemId")]
            public string ItemId { get; set; }
            
            /// <summary>
            /// A language code such as "en", which must pass Language.TryParse in ExecuteAsync.
            /// </summary>
            [JsonProperty("language")]
            public string Language { get; set; }
        }
    }
}
