/*
 * Copies one Sitecore item, optionally with its children, to a new parent in the master database
 * on the model's behalf. ExecuteAsync deserializes the arguments and resolves both the source item
 * and the parent by ID or path. It then works out the copy's name and passes everything to
 * EditService.CopyItemsAsync together with the session, user and tool-call ids. The first returned
 * item is added to the agent's context and reported as a message plus a JSON CopyItemResult.
 * GetApprovalInfo applies only in supervised mode. It stays Pending until the arguments are
 * complete, then summarizes the destination path, resolving the parent on a best-effort basis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Models;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Operations;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Configuration;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// AI function for copying Sitecore content items to new locations
    /// </summary>
    public class CopyItemFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to add the new copy to the agent's context after the copy succeeds.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        /// <summary>
        /// Performs the actual copy. This class only validates input and resolves items before
        /// calling it.
        /// </summary>
        private readonly EditService _editService;

        /// <summary>
        /// The allowance store is optional and is only forwarded to the base class.
        /// </summary>
        public CopyItemFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            IOperationAllowanceStore? allowanceStore = null)
            : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        public override string FunctionName => "copy-item";

        public override string Description => "Copies a Sitecore content item to a new parent location in the content tree";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// The schema requires copyItemId and parentItemId. The name and copyChildren arguments are
        /// optional.
        /// </summary>
        public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "copyItemId", new GptFunctionParameter { type = "string", description = "The ID (GUID) or path of the item to copy" } },
                    { "parentItemId", new GptFunctionParameter { type = "string", description = "The ID (GUID) or path of the parent item where the copy will be placed" } },
                    { "name", new GptFunctionParameter { type = "string", description = "Optional: New name for the copied item. If not provided, the original name will be used with a suffix if needed to avoid conflicts" } },
                    { "copyChildren", new GptFunctionParameter { type = "boolean", description = "Optional: If true, copies all children. Defaults to false" } }
                },
                required = new List<string> { "copyItemId", "parentItemId" }

            };

            return Task.FromResult<GptFunctionParameters?>(parameters);
        }

        public class CopyItemArgs
        {
            [JsonProperty("copyItemId")]
            public string? CopyItemId { get; set; }

            [JsonProperty("parentItemId")]
            public string? ParentItemId { get; set; }

            [JsonProperty("name")]
            public string? Name { get; set; }

            /// <summary>
            /// Defaults to false, so omitting copyChildren copies only the item itself.
            /// </summary>
            [JsonProperty("copyChildren")]
            public bool CopyChildren { get; set; } = false;
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            // Logs every invocation, including partial streamed ones, with the raw argument text.
            TraceLog.Info<CreateItemFunction>($"[COPY ITEM EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");
            if (!isComplete)
            {
                TraceLog.Info<CreateItemFunction>("[COPY ITEM EXECUTE] Returning null - not complete");
                return null;
            }

            // Empty arguments return null, exactly like an incomplete call, so no error result
            // reaches the model.
            if (string.IsNullOrWhiteSpace(args))
            {
                TraceLog.Info<CreateItemFunction>("[COPY ITEM EXECUTE] Returning null - args is null or empty");
                return null;
            }

            CopyItemArgs copyItemArgs;
            try
            {
                // Deserializes directly with JsonConvert. JSON errors are returned as the result's
                // Error text.
                copyItemArgs = JsonConvert.DeserializeObject<CopyItemArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            var parentItemId = copyItemArgs.ParentItemId;
            var copyItemId = copyItemArgs.CopyItemId;
            var name = copyItemArgs.Name;
            var deepCopy = copyItemArgs.CopyChildren;

            // Both identifiers must be present, and whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(parentItemId) || string.IsNullOrWhiteSpace(copyItemId))
                return new ToolCallResult { Error = "Parent item ID/path and copy item ID/path are required" };

            try
            {
                // Item lookups and the copy always target the master database.
                var database = Factory.GetDatabase("master");

                // Verify the item to copy exists
                var copyItem = GetItemByIdOrPath(database, copyItemId, null, null);
                if (copyItem == null)
                    return new ToolCallResult { Error = $"Copy item not found: {copyItemId}" };

                // Verify the parent item exists
                var parentItem = GetItemByIdOrPath(database, parentItemId, null, null);
                if (parentItem == null)
                    return new ToolCallResult { Error = $"Parent item not found: {parentItemId}" };

                // If no name is provided or it equals the original, append " - Copy" to the original name
                if (string.IsNullOrWhiteSpace(name) || name.Equals(copyItem.Name, StringComparison.OrdinalIgnoreCase))
                    name = copyItem.Name + " - Copy";

                // Use EditService.CopyItemsAsync
                var copiedItems = await _editService.CopyItemsAsync(
                    new List<Guid> { copyItem.ID.Guid },
                    parentItem.ID.Guid,
                    null,
                    context?.Session,
                    user ?? context?.Session?.User,
                    new ItemDescriptor(parentItem),
                    callId,
                    context?.CurrentToolCall?.ToolCallId,
                    name,
                    deepCopy);

                // Only the first returned item is reported. An empty result is treated as a failed
                // copy.
                var copiedItem = copiedItems.FirstOrDefault();
                if (copiedItem == null)
                    return new ToolCallResult { Error = "Failed to copy item" };

                TraceLog.Info<CopyItemFunction>($"Copied item: {copyItem.ID} ({copyItem.Name}) to {copiedItem.ID} ({copiedItem.Name}) under parent {parentItem.ID}");

                // Add copied item to agent context
                await AddItemToContextAsync(context, copiedItem, _agentRepository, true, "copy-item");

                // Create structured response
                var responseData = new CopyItemResult
                {
                    Id = copiedItem.ID.Guid,
                    Name = copiedItem.Name,
                    Path = copiedItem.Paths.Path,
                    ParentId = copiedItem.ParentID.Guid,
                    ParentName = copiedItem.Parent?.Name,
                    TemplateId = copiedItem.TemplateID.Guid,
                    TemplateName = copiedItem.TemplateName,
                    ChildrenCopied = copyItemArgs.CopyChildren,
                    SourceItemId = copyItem.ID.Guid,
                    SourceItemName = copyItem.Name
                };

                var jsonResult = JsonConvert.SerializeObject(responseData);

                return new ToolCallResult
                {
                    Message = $"Item '{copiedItem.Name}' copied successfully with ID: {copiedItem.ID.Guid}",
                    Json = jsonResult
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<CopyItemFunction>("Error copying item", ex);
                return new ToolCallResult { Error = $"Failed to copy item: {ex.Message}" };
            }
        }

        /// <summary>
        /// No approval is needed outside supervised mode. In supervised mode every outcome is
        /// Required with "medium" risk once the arguments are complete.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string? args, AgentFunctionCallContext? context, bool isComplete)
        {
            TraceLog.Info<CreateItemFunction>($"[COPY ITEM APPROVAL] Mode: {context?.Mode}, Args: {args}");
            if (context?.IsSupervisedMode != true)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            if (!isComplete)
            {
                return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
            }

            try
            {
                var parsed = ParseFunctionArgs<CopyItemArgs>(args);
                // Missing required ids still demand approval, but with a generic summary instead
                // of Pending.
                if (parsed is null || string.IsNullOrWhiteSpace(parsed.ParentItemId) || string.IsNullOrWhiteSpace(parsed.CopyItemId))
                {
                    // Fallback summary if required parameters are missing
                    return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will copy an item in the content tree (required parameters missing).", RiskLevel = "medium" };
                }

                // The summary uses the raw name or "new item". It does not use the " - Copy" name
                // that ExecuteAsync would derive. For example, parent /sitecore/content/Home with
                // no name gives "/sitecore/content/Home/new item".
                var newName = parsed.Name ?? "new item";
                string? parentPath = null;

                // Try to resolve the parent path for better summary
                try
                {
                    if (!string.IsNullOrWhiteSpace(parsed.ParentItemId))
                    {
                        var database = Database.GetDatabase("master");
                        var parentItem = GetItemByIdOrPath(database, parsed.ParentItemId, null, null);
                        if (parentItem != null)
                        {
                            // Falls back to the item name when Paths is null.
                            parentPath = parentItem.Paths?.Path ?? parentItem.Name;
                            parentPath = $"{parentPath}/{newName}";
                        }
                    }
                }
                catch { }

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will copy an item to '{parentPath ?? newName}' in the content tree.",
                    RiskLevel = "medium"
                };
            }
            catch
            {
                return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will copy an item in the content tree.", RiskLevel = "medium" };
            }
        }
    }
}
