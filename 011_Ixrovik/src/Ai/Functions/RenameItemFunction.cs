/*
 * Renames one content item addressed by an exact coordinate (store, item GUID, language, version).
 * ExecuteAsync validates arguments through SingleItemMutationArgumentsContract and reads the
 * current row through ContractAgentReads. It then gets a write expectation from AgentWriteBasis
 * and hands the coordinate, the expected revision, the expected name and the new name to
 * EditService. After a successful rename, the agent's saved context is patched so that matching
 * item references show the new name and path, and the coordinate is forgotten in the current
 * AgentRevisionLedger. GetApprovalInfo parses the same arguments to decide whether approval is
 * needed and builds a readable summary, tolerating failed reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Agents.Execution;
using Ixrovik.Content;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function to rename an item in the content tree.
    /// </summary>
    public class RenameItemFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to save the patched agent context after a rename.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Performs the rename itself, including the revision and name expectations passed to it.
        /// </summary>
        private readonly EditService _editService;

        public RenameItemFunction(IAgentRepository agentRepository, EditService editService, ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        public override string FunctionName => "rename-item";

        public override string Description =>
            "Renames one exact content coordinate. Provide coordinateVersion 1, exact store, item GUID, language, " +
            "version and newName. Read the item first; if its name changed after you read it, nothing is renamed.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// All six fields are required here. The stricter rules in the descriptions (exact GUID, no
        /// wildcards, no surrounding whitespace) are checked by the contract parser in ExecuteAsync
        /// and GetApprovalInfo.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Coordinate contract marker; must be 1."
                    },
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Exact owning content store identity."
                    },
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Exact non-empty item GUID; paths are not accepted."
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Exact item language; wildcards are not accepted."
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Exact nonnegative item version."
                    },
                    ["newName"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The exact new item name; surrounding whitespace is rejected."
                    }
                },
                required = new List<string>
                {
                    "coordinateVersion",
                    "store",
                    "itemId",
                    "language",
                    "version",
                    "newName"
                }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Logging happens before the completeness check, so every partial call is also logged
            // with its raw arguments.
            TraceLog.Info<RenameItemFunction>($"[RENAME ITEM EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");
            if (!isComplete) return null;

            // A parse failure returns the parser's own message without reading or changing
            // anything.
            if (!SingleItemMutationArgumentsContract.TryParseRename(
                    args,
                    out var renameArgs,
                    out var argumentError))
            {
                return new ToolCallResult { Error = argumentError };
            }

            var newName = renameArgs.NewName;

            try
            {
                // The item is read again at execution time; a null row stops the call before any
                // write.
                var row = ReadExact(renameArgs);
                if (row == null)
                    return new ToolCallResult { Error = "The exact item coordinate is unavailable or resolved to different content." };

                // Old name and path are captured before the rename so the result can report both
                // states.
                var oldName = row.Name;
                var oldPath = row.Path;
                // When no write expectation exists for the coordinate, the call stops with the
                // message ReadFirst builds from the current name, and no rename is attempted.
                var expectation = AgentWriteBasis.Item(renameArgs.ToCoordinate());
                if (expectation == null)
                    return new ToolCallResult { Error = AgentWriteBasis.ReadFirst(oldName) };

                // The user is the explicit caller if one is given, otherwise the session's user.
                // Both the call ID and the current tool call ID are passed along with a descriptor
                // of the row just read.
                var renamedItem = await _editService.RenameContentItemAsync(
                    renameArgs.ToCoordinate(),
                    expectation.Revision,
                    newName,
                    context?.Session,
                    user ?? context?.Session?.User,
                    row.ToItemDescriptor(),
                    callId,
                    context?.CurrentToolCall?.ToolCallId,
                    expectation.Name);

                // Failures while patching context are swallowed inside this helper, so a rename
                // that succeeded is not reported as failed.
                await UpdateItemInContextAsync(context, renamedItem);
                // Runs only after the rename returns; a rename that throws skips this and leaves
                // the ledger entry in place.
                AgentRevisionLedger.Current?.Forget(renameArgs.ToCoordinate());

                // Everything except the old name and path comes from the item the edit service
                // returned, and coordinateVersion is always written as 1.
                return new ToolCallResult
                {
                    Message = $"Renamed item '{oldName}' to '{renamedItem.Name}' (ID: {renamedItem.Id}).",
                    Json = Newtonsoft.Json.JsonConvert.SerializeObject(new RenameItemResult
                    {
                        CoordinateVersion = 1,
                        Store = renamedItem.StoreId,
                        Id = renamedItem.Id,
                        Language = renamedItem.LanguageName,
                        Version = renamedItem.Version,
                        OldName = oldName,
                        NewName = renamedItem.Name,
                        OldPath = oldPath,
                        NewPath = renamedItem.Path
                    })
                };
            }
            catch (Exception ex)
            {
                // Errors are logged with the exception and returned with its message.
                TraceLog.Error<RenameItemFunction>("Error renaming item", ex);
                return new ToolCallResult { Error = "Failed to rename item: " + ex.Message };
            }
        }

        /// <summary>
        /// Skipped when there is no agent ID or no renamed item; exceptions are logged only at
        /// debug level.
        /// </summary>
        private async Task UpdateItemInContextAsync(AgentFunctionCallContext context, ContentItemDescriptor updatedItem)
        {
            if (context?.Agent?.Id == null || updatedItem == null) return;

            try
            {
                await UpdateAgentContextAsync(context, _agentRepository, agentContext =>
                    ApplyRenameToContext(agentContext, updatedItem));
            }
            catch (Exception ex)
            {
                TraceLog.Debug<RenameItemFunction>($"Failed to update agent context item name/path: {ex.Message}");
            }
        }

        /// <summary>
        /// Entries are matched with DeleteItemFunction.SameStoreAndItem using only store and item
        /// ID, so every matching entry in Items is updated, along with CurrentItemRef. A null Items
        /// list is treated as empty. The method returns true if at least one entry changed.
        /// </summary>
        internal static bool ApplyRenameToContext(AgentContextData agentContext, ContentItemDescriptor updatedItem)
        {
            if (agentContext == null || updatedItem == null)
                return false;

            var changed = false;
            foreach (var item in (agentContext.Items ?? new List<AgentItemDescriptor>())
                .Where(item => DeleteItemFunction.SameStoreAndItem(item, updatedItem.StoreId, updatedItem.Id)))
            {
                item.Name = updatedItem.Name;
                item.Path = updatedItem.Path;
                changed = true;
            }

            // The current item reference is checked on the same match rule, independently of the
            // Items list.
            if (DeleteItemFunction.SameStoreAndItem(
                agentContext.CurrentItemRef,
                updatedItem.StoreId,
                updatedItem.Id))
            {
                agentContext.CurrentItemRef.Name = updatedItem.Name;
                agentContext.CurrentItemRef.Path = updatedItem.Path;
                changed = true;
            }

            return changed;
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            TraceLog.Info<RenameItemFunction>("[RENAME ITEM APPROVAL] Mode: " + context?.Mode + ", Args: " + args);

            // While arguments are still streaming, approval stays pending rather than being
            // decided on partial input.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate approval."
                };
            }

            try
            {
                // Invalid arguments still require approval, and the summary carries the parser's
                // reason.
                if (!SingleItemMutationArgumentsContract.TryParseRename(args, out var parsed, out var reason))
                {
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.Required,
                        Summary = "This rename request is inactive: " + reason + ".",
                        RiskLevel = "medium"
                    };
                }

                // A null context or a null supervised flag counts as unsupervised, so a valid
                // rename then needs no approval.
                if (context?.IsSupervisedMode != true)
                {
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.NotRequired
                    };
                }

                // The read here is best effort. If it fails or finds nothing, the summary uses
                // "item" and leaves out the path.
                string itemPath = null;
                string itemName = null;
                try
                {
                    var row = ReadExact(parsed);
                    if (row != null)
                    {
                        itemName = row.Name;
                        itemPath = row.Path;
                    }
                }
                catch
                {
                }

                // For example, name "Home", path "/content/Home", store "main", language "en",
                // version 1 and new name "Start" give: This will rename the exact item 'Home' at
                // '/content/Home' in store 'main', language 'en', version 1 to 'Start'.
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Required,
                    Summary =
                        $"This will rename the exact item '{itemName ?? "item"}'{(itemPath != null ? " at '" + itemPath + "'" : "")} " +
                        $"in store '{parsed.Store}', language '{parsed.Language}', version {parsed.Version} to '{parsed.NewName}'.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                // Any other exception falls back to a generic summary that still requires
                // approval.
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Required,
                    Summary = "This will rename an item in the content tree.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Shared by ExecuteAsync and GetApprovalInfo, so both read the item with the same exact
        /// coordinate.
        /// </summary>
        private static AgentItemRow ReadExact(SingleItemMutationArgumentsContract.Arguments arguments)
            => ContractAgentReads.ExactItem(
                arguments.Store,
                arguments.ItemId,
                arguments.Language,
                arguments.Version);
    }
}
