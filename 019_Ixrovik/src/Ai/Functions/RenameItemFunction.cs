/*
 * Renames a content item in the master database on behalf of an AI agent tool call named
 * "rename-item". GetParametersAsync publishes the JSON schema for itemId and newName. ExecuteAsync
 * parses those arguments, finds the item by ID or path, skips the work when the name already
 * matches, and delegates the rename to EditService. It then writes the new name and path back into
 * the agent's stored context. GetApprovalInfo decides whether supervised mode must ask before the
 * call runs, and adds the item's current name and path to the summary when it can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Exceptions;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function to rename an existing Sitecore item
    /// </summary>
    public class RenameItemFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to write the renamed item's name and path back into the agent's stored
        /// context; the rename itself goes through _editService.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly EditService _editService;

        public RenameItemFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        public override string FunctionName => "rename-item";
        public override string Description => "Renames an existing Sitecore item (changes the item name in the content tree).";
        public override string DefaultFolderName => "Content";
        
        /// <summary>
        /// Gets the parameters that this function accepts
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Both properties are required, and itemId may be a GUID or a path because the lookup
            // goes through GetItemByIdOrPath.
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "itemId", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The ID (GUID) or path (e.g. /sitecore/content/Home) of the item to rename"
                        }
                    },
                    {
                        "newName", new GptFunctionParameter
                        {
                            type = "string",
                            description = "The new name for the item"
                        }
                    }
                },
                required = new List<string> { "itemId", "newName" }
            };

            return Task.FromResult(parameters);
        }

        /// <summary>
        /// Executes the rename item operation
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            TraceLog.Info<RenameItemFunction>($"[RENAME ITEM EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");
            
            // Calls whose streamed arguments are still arriving produce no result at all, so
            // nothing runs until the arguments are complete.
            if (!isComplete)
            {
                return null;
            }

            // Parse arguments
            if (string.IsNullOrWhiteSpace(args))
            {
                // Blank arguments also yield null rather than an error result, the same outcome as
                // an incomplete call.
                return null;
            }

            RenameItemArgs renameArgs;
            try
            {
                // Malformed JSON becomes an error result; a JSON literal null deserializes to
                // null, which the null-conditional reads below turn into the "required" error.
                renameArgs = JsonConvert.DeserializeObject<RenameItemArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            string itemIdentifier = renameArgs?.ItemId;
            // Only newName is trimmed, so "  Start  " becomes "Start", while itemId is passed to
            // the lookup exactly as given.
            string newName = renameArgs?.NewName?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(itemIdentifier) || string.IsNullOrWhiteSpace(newName))
            {
                return new ToolCallResult { Error = "itemId and newName are required" };
            }

            try
            {
                // Get the database
                var database = Factory.GetDatabase("master");

                // Find the item to rename
                var itemToRename = GetItemByIdOrPath(database, itemIdentifier);
                if (itemToRename == null)
                {
                    return new ToolCallResult { Error = $"Item not found: {itemIdentifier}" };
                }
                // Name and path are captured before the rename, because the result reports the old
                // and new values side by side.
                string oldName = itemToRename.Name;
                string oldPath = itemToRename.Paths.Path;

                // No-op: same name
                if (string.Equals(oldName, newName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The comparison ignores case, so renaming "Home" to "home" returns this
                    // message and EditService is never called.
                    return new ToolCallResult
                    {
                        Message = $"Item is already named '{oldName}' (no change)."
                    };
                }

                // Rename using EditService
                var renamedItem = await _editService.RenameItemAsync(
                    itemToRename.ID.Guid,
                    newName,
                    context?.Session,
                    user ?? context?.Session?.User,
                    new ItemDescriptor(itemToRename),
                    callId,
                    context?.CurrentToolCall?.ToolCallId);

                // Runs only after EditService returns, and the ItemDescriptor passed to it was
                // built from the item before the rename. Failures inside this helper are
                // swallowed, so a stale context never turns a completed rename into an error.
                await UpdateItemInContextAsync(context, renamedItem);

                // For example, renaming Home to Start gives OldPath "/sitecore/content/Home" and
                // NewPath "/sitecore/content/Start", with the same Id.
                var result = new RenameItemResult
                {
                    Id = renamedItem.ID.Guid,
                    OldName = oldName,
                    NewName = renamedItem.Name,
                    OldPath = oldPath,
                    NewPath = renamedItem.Paths.Path
                };

                return new ToolCallResult
                {
                    Message = $"Renamed item '{oldName}' to '{renamedItem.Name}' (ID: {renamedItem.ID.Guid}).",
                    Json = JsonConvert.SerializeObject(result)
                };
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or from EditService is logged and returned as an
                // error result instead of propagating to the caller.
                TraceLog.Error<RenameItemFunction>("Error renaming item", ex);
                return new ToolCallResult { Error = $"Failed to rename item: {ex.Message}" };
            }
        }

        /// <summary>
        /// Finds context entries whose Id equals the item's GUID string and overwrites their Name
        /// and Path. The lambda returns whether any entry changed.
        /// </summary>
        private async Task UpdateItemInContextAsync(AgentFunctionCallContext context, Item updatedItem)
        {
            try
            {
                // No agent or no renamed item means there is no stored context to update.
                if (context?.Agent?.Id == null || updatedItem == null)
                {
                    return;
                }

                await UpdateAgentContextAsync(context, _agentRepository, agentContext =>
                {
                    if (agentContext?.Items == null || agentContext.Items.Count == 0)
                    {
                        return false;
                    }

                    bool changed = false;
                    // The GUID string is compared ignoring case, and every matching entry is
                    // updated, so duplicate entries for one item all receive the new name and
                    // path.
                    foreach (var item in agentContext.Items.Where(i => string.Equals(i.Id, updatedItem.ID.Guid.ToString(), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        item.Name = updatedItem.Name;
                        item.Path = updatedItem.Paths.FullPath;
                        changed = true;
                    }

                    return changed;
                });
            }
            catch (Exception ex)
            {
                // Logged at debug level only, because the rename has already succeeded by this
                // point.
                TraceLog.Debug<RenameItemFunction>($"Failed to update agent context item name/path: {ex.Message}");
            }
        }

        /// <summary>
        /// Arguments for rename-item function
        /// </summary>
        public class RenameItemArgs
        {
            /// <summary>
            /// The JSON names match the schema properties in GetParametersAsync.
            /// </summary>
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("newName")]
            public string NewName { get; set; }
        }

        /// <summary>
        /// Provide approval information for supervised mode.
        /// Renaming changes content structure and is considered medium risk.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Outside supervised mode no approval is needed. Incomplete arguments leave the status
            // Pending, and every other path returns Required with risk "medium".
            TraceLog.Info<RenameItemFunction>($"[RENAME ITEM APPROVAL] Mode: {context?.Mode}, Args: {args}");
            
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };
            }

            try
            {
                var parsed = ParseFunctionArgs<RenameItemArgs>(args);
                // Missing arguments still require approval, with a generic summary instead of an
                // error.
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.ItemId) || string.IsNullOrWhiteSpace(parsed.NewName))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will rename an item (required parameters missing).",
                        RiskLevel = "medium"
                    };
                }

                // Try to enrich with current name/path
                string currentName = null;
                string currentPath = null;
                try
                {
                    // This lookup only enriches the summary. Any exception is ignored, and the
                    // summary then falls back to the word "item" with no path.
                    var database = Sitecore.Data.Database.GetDatabase("master");
                    var item = GetItemByIdOrPath(database, parsed.ItemId);
                    if (item != null)
                    {
                        currentName = item.Name;
                        currentPath = item.Paths?.Path;
                    }
                }
                catch { }

                // For example: "This will rename the item 'Home' at '/sitecore/content/Home' to
                // 'Start'."
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will rename the item '{currentName ?? "item"}'{(currentPath != null ? $" at '{currentPath}'" : "")} to '{parsed.NewName}'.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // If parsing throws, approval is still required, with the most generic summary.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will rename an item in the content tree.",
                    RiskLevel = "medium"
                };
            }
        }
    }
}
