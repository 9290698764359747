/*
 * Exposes a "delete-item" agent tool that moves one Sitecore item from the master database to the
 * recycle bin. The model sends JSON with a single itemId, which may be a GUID or a path; both
 * GetApprovalInfo and ExecuteAsync resolve it the same way through GetItemByIdOrPath.
 * GetApprovalInfo decides whether a human must approve: items inside the agent's write scope pass
 * without approval, and others require it. ExecuteAsync performs the recycle through EditService
 * and then removes the item from the agent's context. When ExecuteAsync fails, the static Describe
 * helpers build one diagnostic line about the call, its users and the item for the error log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Core.Logging;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Tasks.Functions;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using ApprovalInfo = Ixrovik.Models.ToolCallResult.ApprovalInfo;
using ApprovalStatus = Ixrovik.Models.ToolCallResult.ApprovalStatus;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Function to recycle an item from Sitecore.
    /// </summary>
    public class DeleteItemFunction : BaseAgentFunction
    {
        /// <summary>
        /// Passed to the base-class context helpers so they can read and update agent state after a
        /// delete or before an approval check.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly EditService _editService;

        /// <summary>
        /// Carries the tool arguments. The JSON key "itemId" maps here, and its value may be a GUID
        /// or a content path.
        /// </summary>
        public class DeleteItemArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }
        }

        /// <summary>
        /// allowanceStore is optional and is simply handed to the base class together with the
        /// trace log.
        /// </summary>
        public DeleteItemFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            Ixrovik.Agents.Allowances.IOperationAllowanceStore allowanceStore = null)
            : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        /// <summary>
        /// Also passed as the tool name to RefreshAgentContextForApproval during approval.
        /// </summary>
        public override string FunctionName => "delete-item";
        public override string Description => "Recycles an item from Sitecore, moving it to the recycle bin.";
        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Declares a schema with one required string argument, so the model is told that itemId
        /// must be present.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "itemId", new GptFunctionParameter { type = "string", description = "The ID (GUID) or path of the item to delete" } }
                },
                required = new List<string> { "itemId" }
            });
        }

        /// <summary>
        /// Returns null while arguments are still streaming or empty, which yields no tool result.
        /// Bad JSON, a missing id or an unresolvable item each produce an Error result, and
        /// failures inside the delete block are logged and also returned as Error.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User user = null)
        {
            TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");

            // Only execute when complete - partial execution has no value for delete
            if (!isComplete)
            {
                TraceLog.Info<DeleteItemFunction>("[DELETE ITEM EXECUTE] Returning null - not complete");
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                TraceLog.Info<DeleteItemFunction>("[DELETE ITEM EXECUTE] Returning null - args is null or empty");
                return null;
            }

            DeleteItemArgs parsed;
            try
            {
                // A JSON literal null deserializes to a null object without throwing; the
                // parsed?.ItemId below handles that case.
                parsed = JsonConvert.DeserializeObject<DeleteItemArgs>(args);
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            var itemId = parsed?.ItemId;
            // Declared outside the try block so the catch can still report whichever item was
            // resolved before the failure.
            Item item = null;

            if (string.IsNullOrWhiteSpace(itemId))
                return new ToolCallResult { Error = "Item ID/path is required" };

            try
            {
                var database = Factory.GetDatabase("master");
                item = GetItemByIdOrPath(database, itemId);

                if (item == null)
                    return new ToolCallResult { Error = "Item not found: " + itemId };

                // Id, name and path are read before the delete call, so the log line and the
                // success message do not depend on reading the item after it has been recycled.
                var parsedId = item.ID;
                var deletedItemId = item.ID.Guid.ToString();
                var deletedItemName = item.Name;
                var deletedItemPath = item.Paths.Path;

                // A one-element GUID list is sent. The acting user is the explicit user when
                // given, otherwise the session user. callId becomes the operation id, and the
                // tool-call id is taken from the context.
                await _editService.DeleteItemsAsync(
                    new List<Guid> { parsedId.Guid },
                    context?.Session,
                    user ?? context?.Session?.User,
                    new ItemDescriptor(item),
                    operationId: callId,
                    toolCallId: context?.CurrentToolCall?.ToolCallId);

                TraceLog.Info<DeleteItemFunction>($"Recycled item via EditService: {deletedItemId} ({deletedItemName}) at path {deletedItemPath}");

                // Uses the GUID string form, the same format used in the success message.
                await RemoveItemFromContextAsync(context, deletedItemId, _agentRepository);

                return new ToolCallResult
                {
                    Message = $"Item '{deletedItemName}' (ID: {deletedItemId}) recycled successfully"
                };
            }
            catch (Exception ex)
            {
                // The effective user is resolved the same way as in the delete call, so the log
                // shows who the operation actually ran as.
                var failureDiagnostics = BuildDeleteFailureDiagnostics(args, callId, context, user ?? context?.Session?.User, itemId, item);
                TraceLog.Error<DeleteItemFunction>($"Error recycling item. {failureDiagnostics}", ex);
                return new ToolCallResult { Error = "Failed to recycle item: " + ex.Message };
            }
        }

        /// <summary>
        /// Returns null when no approval is needed, Pending while arguments are incomplete, and
        /// Required with "high" risk for items outside the agent's scope. On an exception it still
        /// returns Required, so an error here does not bypass approval.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM APPROVAL] Mode: {context?.Mode}, Args: {args}");

            try
            {
                // Arguments are parsed before the isComplete check, so unparseable partial JSON
                // returns null instead of Pending.
                var parsed = this.ParseFunctionArgs<DeleteItemArgs>(args);
                if (parsed == null) return null;

                var db = Database.GetDatabase("master");

                if (!isComplete)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Pending,
                        Summary = "Awaiting complete arguments to evaluate approval."
                    };
                }

                // Populate context from upstream history so IsItemInAgentWriteHistory sees completed tool outputs.
                RefreshAgentContextForApproval(context, _agentRepository, FunctionName);

                // Resolve the item first — if it doesn't exist, the delete will fail so don't gate on approval
                string itemIdString = null;
                Item item = null;

                if (!string.IsNullOrWhiteSpace(parsed.ItemId))
                {
                    item = GetItemByIdOrPath(db, parsed.ItemId);
                    if (item != null)
                    {
                        itemIdString = item.ID.Guid.ToString();
                    }
                }

                // An unresolvable item is not gated. ExecuteAsync will then return "Item not
                // found" without deleting anything.
                if (item == null)
                {
                    TraceLog.Debug<DeleteItemFunction>($"Item {parsed.ItemId} no longer resolves in Sitecore - skipping approval check");
                    return null;
                }

                // Because item is non-null here, itemIdString is always set, and the scope check
                // receives the canonical GUID even when the model supplied a path.
                var isAuthorizedByPromptAccess = IsInAgentWriteScope(context, itemIdString ?? parsed.ItemId, db, "delete");
                if (isAuthorizedByPromptAccess)
                {
                    TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM APPROVAL] Item created by agent - no approval required");
                    return null;
                }

                var resolvedPath = item.Paths?.Path;
                var itemName = item.Name;
                TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM APPROVAL] Item NOT created by agent - approval required for '{itemName}'");

                // When the item has a parent, the scope records that parent with operation
                // "delete", so an approval can be extended to that parent's subtree. A root item
                // has no parent and gets a null scope.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will recycle the item '{itemName}'{(resolvedPath != null ? $" at '{resolvedPath}'" : "")}. " +
                              "This item was not created by the agent. The item can be restored from the recycle bin.",
                    RiskLevel = "high",
                    AllowableScope = item.Parent != null ? new AllowableScope
                    {
                        ParentItemId = item.Parent.ID.Guid.ToString(),
                        ParentItemPath = item.Parent.Paths?.Path,
                        OperationType = "delete"
                    } : null
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<DeleteItemFunction>($"Error in GetApprovalInfo: {ex.Message}", ex);
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will recycle an item from the content tree. The item can be restored from the recycle bin.",
                    RiskLevel = "high"
                };
            }
        }

        /// <summary>
        /// Builds one comma-separated key=value line and substitutes "(null)" for every missing
        /// value, so a partially built context never throws while the error is being logged.
        /// </summary>
        private static string BuildDeleteFailureDiagnostics(
            string rawArgs,
            string callId,
            AgentFunctionCallContext context,
            Operations.User effectiveUser,
            string requestedItemId,
            Item resolvedItem)
        {
            return
                $"[DELETE ITEM FAILURE] " +
                $"callId={callId ?? "(null)"}, " +
                $"toolCallId={context?.CurrentToolCall?.ToolCallId ?? "(null)"}, " +
                $"approvalBy={context?.CurrentToolCall?.ApprovalBy ?? "(null)"}, " +
                $"mode={context?.Mode ?? "(null)"}, " +
                $"agentId={context?.Agent?.Id.ToString() ?? "(null)"}, " +
                $"agentUserId={context?.Agent?.UserId ?? "(null)"}, " +
                $"impersonatedUser={context?.ImpersonatedUserName ?? "(null)"}, " +
                $"effectiveUser={DescribeOperationUser(effectiveUser)}, " +
                $"sessionUser={DescribeOperationUser(context?.Session?.User)}, " +
                $"sessionSitecoreUser={DescribeSitecoreUser(context?.Session?.SitecoreUserName)}, " +
                $"ambientSitecoreUser={DescribeAmbientSitecoreUser()}, " +
                $"requestedItemId={requestedItemId ?? "(null)"}, " +
                $"resolvedItem={DescribeItem(resolvedItem)}, " +
                $"rawArgs={rawArgs ?? "(null)"}";
        }

        /// <summary>
        /// Formats the operation user with name, admin, preview and agent flags. A null user
        /// becomes "(null)".
        /// </summary>
        private static string DescribeOperationUser(Operations.User user)
        {
            if (user == null)
            {
                return "(null)";
            }

            return $"{user.Name ?? "(null)"} " +
                   $"[fullName={user.FullName ?? "(null)"}, " +
                   $"isAdmin={user.IsAdministrator}, " +
                   $"isLimitedPreview={user.IsLimitedPreviewUser}, " +
                   $"ai={user.Ai}, " +
                   $"agentId={user.AgentId ?? "(null)"}]";
        }

        /// <summary>
        /// Reports the ambient Sitecore context user, which can differ from the session or
        /// effective user that the delete was run as.
        /// </summary>
        private static string DescribeAmbientSitecoreUser()
        {
            var ambientUser = Sitecore.Context.User;
            return ambientUser == null ? "(null)" : DescribeSitecoreUser(ambientUser.Name);
        }

        /// <summary>
        /// Resolves the account and lists at most 10 non-blank role names. Any exception is turned
        /// into resolveError text so the failure log is still produced.
        /// </summary>
        private static string DescribeSitecoreUser(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return "(null)";
            }

            try
            {
                var user = Sitecore.Security.Accounts.User.FromName(userName, true);
                var roles = TaskFunctionUserContextHelper.ResolveRoleNames(userName)
                    ?.Where(roleName => !string.IsNullOrWhiteSpace(roleName))
                    .Take(10)
                    .ToList();
                // Both a null result from ResolveRoleNames and an empty role list print as
                // "(none)".
                var rolesSummary = roles == null || roles.Count == 0
                    ? "(none)"
                    : string.Join(", ", roles);

                return $"{userName} " +
                       $"[resolved={user != null}, " +
                       $"isAuthenticated={user != null && user.IsAuthenticated}, " +
                       $"isAdmin={user != null && user.IsAdministrator}, " +
                       $"roles={rolesSummary}]";
            }
            catch (Exception ex)
            {
                return $"{userName} [resolveError={ex.Message}]";
            }
        }

        private static string DescribeItem(Item item)
        {
            if (item == null)
            {
                return "(null)";
            }

            // Uses the item's name when its path is unavailable. The read and write checks are
            // wrapped so that a throwing access check cannot abort the description.
            return $"'{item.Paths?.Path ?? item.Name}' " +
                   $"({item.ID}) " +
                   $"[language={item.Language?.Name ?? "(null)"}, " +
                   $"version={item.Version?.Number.ToString() ?? "(null)"}, " +
                   $"canRead={SafeItemAccessCheck(() => item.Access.CanRead())}, " +
                   $"canWrite={SafeItemAccessCheck(() => item.Access.CanWrite())}]";
        }

        /// <summary>
        /// Converts the check result to "true" or "false". A thrown exception becomes "error:"
        /// followed by its message.
        /// </summary>
        private static string SafeItemAccessCheck(Func<bool> accessCheck)
        {
            try
            {
                return accessCheck() ? "true" : "false";
            }
            catch (Exception ex)
            {
                return "error:" + ex.Message;
            }
        }
    }
}
