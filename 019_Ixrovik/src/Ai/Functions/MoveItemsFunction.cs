/*
 * Exposes a "move-items" tool that moves content items under a new parent in the master database
 * through EditService.MoveItemsAsync. After the move it registers each moved item with the agent
 * context and returns a message plus a JSON summary. ExecuteAsync validates every id before
 * calling the service and turns exceptions during the move into error results. GetApprovalInfo is
 * evaluated separately. In supervised mode it always requires approval and builds a readable
 * summary from item names and paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sitecore.Configuration;
using Sitecore.Data;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function that moves Sitecore items to a new location.
    /// </summary>
    public class MoveItemsFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to record moved items in the call context through AddItemToContextAsync.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly EditService _editService;


        public MoveItemsFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog) : base(traceLog)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        public override string FunctionName => "move-items";

        public override string Description => "Moves Sitecore content items to a new parent location in the content tree";

        public override string DefaultFolderName => "Content";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    {
                        "itemIds", new GptFunctionParameter
                    {
                        type = "array",
                        items = new ArrayItems { type = "string" },
                        description = "Array of item IDs (GUIDs) to move"
                    }
                    },
                    {
                        "targetParentId", new GptFunctionParameter
                    {
                        type = "string",
                        description = "The ID (GUID) of the new parent item where items will be moved"
                    }
                    }
                },
                required = new List<string> { "itemIds", "targetParentId" }
            });
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string? args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Logs the raw argument text on every call, including partial streaming fragments.
            TraceLog.Info<MoveItemsFunction>($"[MOVE ITEMS EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");

            if (!isComplete)
            {
                TraceLog.Info<MoveItemsFunction>($"[MOVE ITEMS EXECUTE] Returning null - not complete");
                return null;
            }
            if (string.IsNullOrWhiteSpace(args))
            {
                TraceLog.Info<MoveItemsFunction>($"[MOVE ITEMS EXECUTE] Returning null - args is null or empty");
                return null;
            }

            MoveItemsArgs moveItemsArgs;
            try
            {
                // Malformed JSON is reported back to the model as an error, not swallowed.
                moveItemsArgs = JsonConvert.DeserializeObject<MoveItemsArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = $"Failed to parse arguments: {ex.Message}" };
            }

            var itemIds = moveItemsArgs.ItemIds;
            var targetParentId = moveItemsArgs.TargetParentId;

            // Both arguments are required; an empty array counts as missing.
            if (itemIds == null || itemIds.Length == 0)
                return new ToolCallResult { Error = "At least one item ID is required" };
            if (string.IsNullOrWhiteSpace(targetParentId))
                return new ToolCallResult { Error = "Target parent ID is required" };

            // Parse target parent ID
            if (!ID.TryParse(targetParentId, out var targetParentIdObj))
                return new ToolCallResult { Error = "Invalid target parent ID format" };

            // Everything from the database lookup through result building sits in one try, so any
            // exception becomes an error result.
            try
            {
                var database = Factory.GetDatabase("master");
                var targetParentItem = database.GetItem(targetParentIdObj);

                if (targetParentItem == null)
                    return new ToolCallResult { Error = "Target parent item not found" };

                // Parse item IDs to GUIDs
                var itemIdGuids = new List<Guid>();
                // Parsing is all-or-nothing: the first malformed id returns an error before any
                // item is moved.
                foreach (var itemIdStr in itemIds)
                {
                    if (!ID.TryParse(itemIdStr, out var itemId))
                    {
                        return new ToolCallResult { Error = $"Invalid item ID format: {itemIdStr}" };
                    }
                    itemIdGuids.Add(itemId.Guid);
                }

                // The explicit user takes precedence over the session user; the call id and
                // current tool-call id are passed along with the target parent descriptor.
                var movedItems = await _editService.MoveItemsAsync(
                    itemIdGuids,
                    targetParentIdObj.Guid,
                    null,
                    context?.Session,
                    user ?? context?.Session?.User,
                    new ItemDescriptor(targetParentItem),
                    callId,
                    context?.CurrentToolCall?.ToolCallId);

                // The count comes from the returned list, so it reflects items the service
                // actually moved rather than the number of ids requested.
                TraceLog.Info<MoveItemsFunction>($"Moved {movedItems.Count} item(s) via EditService to '{targetParentItem.Name}' ({targetParentItem.Paths.Path})");

                // Track moved items in context for future resolution
                foreach (var movedItem in movedItems)
                {
                    // Each moved item is added to the context with false and "create-item" as
                    // given, so later tool calls can resolve it.
                    await AddItemToContextAsync(context, movedItem, _agentRepository, false, "create-item");
                }

                // Prepare result
                var resultData = new MoveItemsResultDto
                {
                    MovedCount = movedItems.Count,
                    MovedItems = movedItems.Select(item => new MovedItemDto
                    {
                        Id = item.ID.Guid,
                        Name = item.Name,
                        NewPath = item.Paths.Path,
                        NewParentId = item.ParentID.Guid,
                        NewParentName = item.Parent?.Name
                    }).ToList(),
                    Errors = new List<string>()
                };

                var message = $"Successfully moved {movedItems.Count} item(s) to '{targetParentItem.Name}' ({targetParentItem.Paths.Path})";

                return new ToolCallResult
                {
                    Message = message,
                    Json = JsonConvert.SerializeObject(resultData)
                };
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception and turned into an error result, not
                // rethrown to the agent runtime.
                TraceLog.Error<MoveItemsFunction>("Error moving items", ex);
                return new ToolCallResult { Error = $"Failed to move items: {ex.Message}" };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            TraceLog.Info<MoveItemsFunction>($"[MOVE ITEMS APPROVAL] Mode: {context?.Mode}, Args: {args}");

            // Outside supervised mode moves run without approval.
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            // Approval can't be judged on partial arguments, so streaming calls report Pending.
            if (!isComplete)
            {
                return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
            }

            try
            {
                var functionArgs = ParseFunctionArgs<MoveItemsArgs>(args);
                // Missing or empty arguments still require approval, with a generic summary.
                if (functionArgs == null || functionArgs.ItemIds == null || functionArgs.ItemIds.Length == 0 || string.IsNullOrWhiteSpace(functionArgs.TargetParentId))
                    return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will move items in the content tree (required parameters missing).", RiskLevel = "medium" };

                var db = Sitecore.Data.Database.GetDatabase("master");
                var itemCount = functionArgs.ItemIds.Length;

                // Try to get item names for better context
                var itemNames = new List<string>();
                // At most five ids are looked up, which bounds database reads. Unparseable or
                // missing items are skipped, so itemNames can be shorter than itemCount.
                foreach (var itemId in functionArgs.ItemIds.Take(5))
                {
                    if (Sitecore.Data.ID.TryParse(itemId, out var id))
                    {
                        var item = db.GetItem(id);
                        if (item != null)
                        {
                            itemNames.Add($"'{item.Name}' ({item.Paths.Path})");
                        }
                    }
                }

                string? targetParentName = null;
                // The target is shown by name and path when it resolves; otherwise the summary
                // says "a new parent".
                if (Sitecore.Data.ID.TryParse(functionArgs.TargetParentId, out var targetParentId))
                {
                    var targetParentItem = db.GetItem(targetParentId);
                    if (targetParentItem != null)
                    {
                        targetParentName = $"'{targetParentItem.Name}' ({targetParentItem.Paths.Path})";
                    }
                }

                // With 7 ids and names found for four of them, three names are listed followed by
                // "..." because the ellipsis depends on itemCount, not on how many names were
                // found; a single unresolved id reads "1 item".
                var summary = itemCount == 1
                    ? $"This will move {itemNames.FirstOrDefault() ?? "1 item"} to {targetParentName ?? "a new parent"}."
                    : $"This will move {itemCount} item(s) including {string.Join(", ", itemNames.Take(3))}{(itemCount > 3 ? "..." : "")} to {targetParentName ?? "a new parent"}.";

                return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = summary, RiskLevel = "medium" };
            }
            catch (Exception ex)
            {
                TraceLog.Error<MoveItemsFunction>($"Error in GetApprovalInfo: {ex.Message}", ex);
                // If building the summary fails, approval is still required, with a generic
                // message.
                return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will move items in the content tree.", RiskLevel = "medium" };
            }
        }

        /// <summary>
        /// Target for JSON deserialization of the move arguments.
        /// </summary>
        public class MoveItemsArgs
        {
            [JsonProperty("itemIds")]
            public string[] ItemIds { get; set; }

            [JsonProperty("targetParentId")]
            public string TargetParentId { get; set; }
        }
    }
}
