/*
 * Implements the "delete-item" agent tool, which recycles one content item named by an exact
 * store, GUID, language and version coordinate. ExecuteAsync parses the arguments, rereads that
 * exact item and asks AgentWriteBasis for a write basis, failing with a read-first message when
 * there is none. It then hands the basis revision to EditService, so a change made since the read
 * comes back as a ContentRevisionConflictException. After a successful recycle it removes the item
 * from the agent context and forgets its ledger entry. GetApprovalInfo repeats the parse and exact
 * read to decide whether a person must approve the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Content;
using Ixrovik.Content.Security;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Utils;
using IxrovikTraceLog = Ixrovik.ITraceLog;

namespace Ixrovik.Ai.Functions
{
    public class DeleteItemFunction : BaseAgentFunction
    {
        private readonly IAgentRepository _agentRepository;
        private readonly EditService _editService;

        /// <summary>
        /// allowanceStore is optional and is passed straight to the base class together with the
        /// trace log.
        /// </summary>
        public DeleteItemFunction(IAgentRepository agentRepository, EditService editService, IxrovikTraceLog traceLog, Agents.Allowances.IOperationAllowanceStore? allowanceStore = null) : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
        }

        public override string FunctionName => "delete-item";

        public override string Description => "Recycles one exact content coordinate. Provide coordinateVersion 1, exact store, item GUID, language and version. Read the item first; if it changed after you read it, nothing is recycled.";

        public override string DefaultFolderName => "Content";

        public override bool RequiresApprovalInAutonomousMode => true;

        /// <summary>
        /// The schema requires all five coordinate fields, so a call may not omit the language or
        /// version and fall back to a default item.
        /// </summary>
        public override Task<Clients.GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) => Task.FromResult(new Clients.GptFunctionParameters
        {
            type = "object",
            properties = ExactMutationProperties(),
            required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" }
        });

        /// <summary>
        /// Returns null while the arguments are still incomplete. Every other path returns a
        /// ToolCallResult that carries either a Message or an Error, so exceptions are never passed
        /// to the caller.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string? args, string? callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM EXECUTE] Called with isComplete={isComplete}, callId={callId}, args={args}");

            // Partial arguments cannot be parsed into a coordinate, so nothing is read or recycled
            // until isComplete is true.
            if (!isComplete)
            {
                TraceLog.Info<DeleteItemFunction>("[DELETE ITEM EXECUTE] Returning null - not complete");
                return null!;
            }

            if (!SingleItemMutationArgumentsContract.TryParseDelete(args, out var deleteItemArgs, out var parseError))
                return new ToolCallResult { Error = parseError };

            // Declared outside the try block so that the conflict handler can still name the item,
            // or pass null if the read itself threw.
            AgentItemRow? itemToDelete = null;
            try
            {
                itemToDelete = ReadExact(deleteItemArgs);
                // A missing item is reported as an error. The request is never redirected to some
                // other version or language.
                if (itemToDelete == null)
                    return new ToolCallResult { Error = "The exact item coordinate is unavailable or resolved to different content." };

                // The Guid is captured here so that the context cleanup after the recycle matches
                // this exact item.
                var parsedId = itemToDelete.Id;
                // The write basis is checked before any edit. Without one, the tool sends back a
                // read-first message naming the item and recycles nothing.
                if (AgentWriteBasis.Item(deleteItemArgs.ToCoordinate()) is not { } basis)
                    return new ToolCallResult { Error = AgentWriteBasis.ReadFirst(itemToDelete.Name) };
                var deletedItemId = itemToDelete.Id.ToString();
                var deletedItemName = itemToDelete.Name;
                var deletedItemPath = itemToDelete.Path;

                // If no user is passed in, the session user is used. A null context gives null
                // session and tool-call ids rather than an exception.
                await _editService.DeleteItemAsync(
                    deleteItemArgs.ToCoordinate(),
                    basis.Revision,
                    context?.Session,
                    user ?? context?.Session?.User,
                    itemToDelete.ToItemDescriptor(),
                    callId: callId,
                    toolCallId: context?.CurrentToolCall?.ToolCallId
                );
                TraceLog.Info<DeleteItemFunction>($"Recycled item via EditService: {deletedItemId} ({deletedItemName}) at path {deletedItemPath}");

                // Context cleanup and the ledger reset run only after DeleteItemAsync returns. If
                // it throws, the agent context and the ledger stay untouched.
                await RemoveExactItemFromContextAsync(context, deleteItemArgs.Store, parsedId);
                AgentRevisionLedger.Current?.Forget(deleteItemArgs.ToCoordinate());

                return new ToolCallResult
                {
                    Message = $"Item '{deletedItemName}' (ID: {deletedItemId}) recycled successfully"
                };
            }
            catch (ContentRevisionConflictException conflict)
            {
                // A revision conflict is turned into a changed-since-read message instead of the
                // generic failure text.
                return new ToolCallResult
                {
                    Error = AgentWriteBasis.Words(conflict, AgentWriteBasis.ChangedSinceRead(itemToDelete?.Name))
                };
            }
            catch (Exception ex)
            {
                // deleteItemArgs is always set here because parsing succeeded before the try
                // block. The "D" format writes the GUID with hyphens and no braces.
                var diagnostics = BuildDeleteFailureDiagnostics(args, callId, context, user ?? context?.Session?.User, deleteItemArgs.ItemId.ToString("D"), itemToDelete);
                TraceLog.Error<DeleteItemFunction>("Error recycling item. " + diagnostics, ex);
                return new ToolCallResult
                {
                    Error = "Failed to recycle item: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Decides whether a human must approve the call. Pending means the arguments are partial,
        /// Failed means they are unparseable or the item is missing, NotRequired covers items in
        /// the agent's write scope, and Required covers everything else.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string? args, AgentFunctionCallContext context, bool isComplete)
        {
            TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM APPROVAL] Mode: {context?.Mode}, Args: {args}");
            try
            {
                if (!isComplete)
                    return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
                if (!SingleItemMutationArgumentsContract.TryParseDelete(args, out var deleteItemArgs, out var parseError))
                    return new ApprovalInfo { Status = ApprovalStatus.Failed, Summary = "The delete-item arguments could not be read: " + parseError + "." };

                // The agent context is refreshed before the scope check, so that items the agent
                // added in this session are counted.
                RefreshAgentContextForApproval(context, _agentRepository, FunctionName);
                var itemToDelete = ReadExact(deleteItemArgs);
                if (itemToDelete == null)
                {
                    TraceLog.Debug<DeleteItemFunction>($"Exact item {deleteItemArgs.Store}/{deleteItemArgs.ItemId:D}/{deleteItemArgs.Language}/{deleteItemArgs.Version} is unavailable");
                    return new ApprovalInfo { Status = ApprovalStatus.Failed, Summary = $"Item not found: {deleteItemArgs.ItemId:D} in store '{deleteItemArgs.Store}', language '{deleteItemArgs.Language}', version {deleteItemArgs.Version}. The request is not rebound to another item." };
                }

                // Check if this item was created by the agent in the current scope
                if (IsInAgentWriteScope(context, itemToDelete, "delete"))
                {
                    // Only reached when IsInAgentWriteScope returned true for a "delete" operation
                    // on the exact item that was resolved.
                    TraceLog.Info<DeleteItemFunction>("[DELETE ITEM APPROVAL] Item created by agent - no approval required");
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                }

                TraceLog.Info<DeleteItemFunction>($"[DELETE ITEM APPROVAL] Item NOT created by agent - approval required for '{itemToDelete.Name}'");

                var itemPath = itemToDelete.Path;
                // A root item, whose ParentId is Guid.Empty, has no parent to describe. In that
                // case parent stays null and no allowable scope is offered.
                var parent = itemToDelete.ParentId == Guid.Empty ? null : ContractAgentReads.Describe(deleteItemArgs.Store, itemToDelete.ParentId, deleteItemArgs.Language, 0);

                // A reusable delete scope under the parent is offered only when the parent
                // resolved and its StoreId matches the item's StoreId, compared ordinally.
                // Otherwise AllowableScope is null.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will recycle the exact item '{itemToDelete.Name}'{(itemPath != null ? $" at '{itemPath}'" : "")} in store '{deleteItemArgs.Store}', language '{deleteItemArgs.Language}', version {deleteItemArgs.Version}. This item was not created by the agent.",
                    RiskLevel = "high",
                    AllowableScope = parent is null || !string.Equals(parent.StoreId, itemToDelete.StoreId, StringComparison.Ordinal) ? null : new AllowableScope { Store = parent.StoreId, ParentItemId = parent.Id.ToString(), ParentItemPath = parent.Path, OperationType = "delete" }
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<DeleteItemFunction>($"Error in GetApprovalInfo: {ex.Message}", ex);
                // Any failure during evaluation ends in Required with high risk, so an error never
                // lets the delete skip approval.
                return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This exact-coordinate recycle request could not be evaluated and will not be rebound to ambient editor state.", RiskLevel = "high" };
            }
        }

        /// <summary>
        /// Execution and approval both use this lookup, so each sees the same item for the same
        /// coordinate.
        /// </summary>
        private static AgentItemRow ReadExact(SingleItemMutationArgumentsContract.Arguments arguments)
        {
            return ContractAgentReads.ExactItem(
                arguments.Store,
                arguments.ItemId,
                arguments.Language,
                arguments.Version);
        }

        private async Task RemoveExactItemFromContextAsync(AgentFunctionCallContext? context, string store, Guid itemId)
        {
            await UpdateAgentContextAsync(context, _agentRepository, agentContext => ApplyDeleteToContext(agentContext, store, itemId));
        }

        /// <summary>
        /// Returns true when anything was removed or cleared. A null context returns false and
        /// changes nothing.
        /// </summary>
        internal static bool ApplyDeleteToContext(AgentContextData? agentContext, string store, Guid itemId)
        {
            if (agentContext == null)
                return false;

            var changed = false;
            if (agentContext.Items != null)
            {
                // Every matching entry is removed, duplicates included. The matches are copied to
                // a list first so that the collection is not changed while it is being enumerated.
                var removedItems = agentContext.Items
                    .Where(item => SameStoreAndItem(item, store, itemId))
                    .ToList();

                foreach (var removedItem in removedItems)
                    agentContext.Items.Remove(removedItem);

                changed = removedItems.Count > 0;
            }

            // When the current item is the recycled one, both the reference and the id are
            // cleared, so no stale current item remains.
            if (SameStoreAndItem(agentContext.CurrentItemRef, store, itemId))
            {
                agentContext.CurrentItemRef = null;
                agentContext.CurrentItemId = null;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// The store must match ordinally, so case counts. The id must parse as a Guid, so braced
        /// and hyphenated forms of the same GUID both match, while a null or malformed id never
        /// matches.
        /// </summary>
        internal static bool SameStoreAndItem(ItemDescriptor? item, string store, Guid itemId)
        {
            return item != null
                && string.Equals(item.Database, store, StringComparison.Ordinal)
                && Guid.TryParse(item.Id, out var parsedId)
                && parsedId == itemId;
        }

        /// <summary>
        /// These descriptions restate the parse rules: the coordinate marker must be 1, paths and
        /// wildcards are rejected, and the version is nonnegative.
        /// </summary>
        private static Dictionary<string, Clients.GptFunctionParameter> ExactMutationProperties() => new()
        {
            ["coordinateVersion"] = new Clients.GptFunctionParameter { type = "integer", description = "Coordinate contract marker; must be 1." },
            ["store"] = new Clients.GptFunctionParameter { type = "string", description = "Exact owning content store identity." },
            ["itemId"] = new Clients.GptFunctionParameter { type = "string", description = "Exact non-empty item GUID; paths are not accepted." },
            ["language"] = new Clients.GptFunctionParameter { type = "string", description = "Exact item language; wildcards are not accepted." },
            ["version"] = new Clients.GptFunctionParameter { type = "integer", description = "Exact nonnegative item version." }
        };

        /// <summary>
        /// Builds one log line from every identity and coordinate source available. Each absent
        /// value is written as "(null)" so that the fields keep their order.
        /// </summary>
        private static string BuildDeleteFailureDiagnostics(
            string? rawArgs,
            string? callId,
            AgentFunctionCallContext? context,
            User? effectiveUser,
            string? requestedItemId,
            AgentItemRow? resolvedItem)
        {
            return $"[DELETE ITEM FAILURE] " +
                   $"callId={callId ?? "(null)"}, " +
                   $"toolCallId={context?.CurrentToolCall?.ToolCallId ?? "(null)"}, " +
                   $"approvalBy={context?.CurrentToolCall?.ApprovalBy ?? "(null)"}, " +
                   $"mode={context?.Mode ?? "(null)"}, " +
                   $"agentId={context?.Agent?.Id.ToString() ?? "(null)"}, " +
                   $"agentUserId={context?.Agent?.UserId ?? "(null)"}, " +
                   $"impersonatedUser={context?.ImpersonatedUserName ?? "(null)"}, " +
                   $"effectiveUser={DescribeOperationUser(effectiveUser)}, " +
                   $"sessionUser={DescribeOperationUser(context?.Session?.User)}, " +
                   $"sessionAccount={DescribeAccount(context?.Session?.AccountName)}, " +
                   $"ambientAccount={DescribeAmbientAccount()}, " +
                   $"requestedItemId={requestedItemId ?? "(null)"}, " +
                   $"resolvedItem={DescribeItem(resolvedItem, context, effectiveUser)}, " +
                   $"rawArgs={rawArgs ?? "(null)"}";
        }

        private static string DescribeOperationUser(User? user)
        {
            if (user == null)
                return "(null)";

            return $"{user.Name ?? "(null)"} " +
                   $"[fullName={user.FullName ?? "(null)"}, " +
                   $"isAdmin={user.IsAdministrator}, " +
                   $"isLimitedPreview={user.IsLimitedPreviewUser}, " +
                   $"ai={user.Ai}, " +
                   $"agentId={user.AgentId ?? "(null)"}]";
        }

        /// <summary>
        /// A blank ambient user name short-circuits to "(null)" before any account lookup runs.
        /// </summary>
        private static string DescribeAmbientAccount()
        {
            var ambientUserName = ContentSubjects.DescribeAmbient()?.UserName;
            if (string.IsNullOrWhiteSpace(ambientUserName))
                return "(null)";

            return DescribeAccount(ambientUserName);
        }

        /// <summary>
        /// Lists at most ten roles, skipping blank role names. A lookup exception is folded into
        /// the text as resolveError, so a diagnostics call never throws.
        /// </summary>
        private static string DescribeAccount(string? userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return "(null)";

            try
            {
                var resolved = ContentSubjects.DescribeAccount(userName);
                var roleNames = (TaskFunctionUserContextHelper.ResolveRoleNames(userName) ?? Enumerable.Empty<string>())
                    .Where(roleName => !string.IsNullOrWhiteSpace(roleName))
                    .Take(10)
                    .ToList();
                var roles = roleNames.Count == 0 ? "(none)" : string.Join(", ", roleNames);

                return $"{userName} " +
                       $"[resolved={resolved != null}, " +
                       $"exists={ContentSubjects.ExistsAccount(userName)}, " +
                       $"isAdmin={resolved?.IsAdministrator ?? false}, " +
                       $"roles={roles}]";
            }
            catch (Exception ex)
            {
                return $"{userName} [resolveError={ex.Message}]";
            }
        }

        /// <summary>
        /// Falls back to the name when the item has no path. Both access checks run through
        /// SafeItemAccessCheck, so a failing check shows up as text in the log.
        /// </summary>
        private static string DescribeItem(AgentItemRow? item, AgentFunctionCallContext? context, User? effectiveUser)
        {
            if (item == null)
                return "(null)";

            return $"'{item.Path ?? item.Name}' " +
                   $"({ContentIdFormat.Braced(item.Id)}) " +
                   $"[language={item.Locale ?? "(null)"}, " +
                   $"version={item.Version}, " +
                   $"canRead={SafeItemAccessCheck(() => HasExplicitItemAccess(item, context, effectiveUser, ContentAccessRight.Read))}, " +
                   $"canWrite={SafeItemAccessCheck(() => HasExplicitItemAccess(item, context, effectiveUser, ContentAccessRight.Write))}]";
        }

        /// <summary>
        /// Turns an exception from the check into "error:" followed by its message, so the failure
        /// log is still written when the access checks fail.
        /// </summary>
        private static string SafeItemAccessCheck(Func<bool> accessCheck)
        {
            try
            {
                return accessCheck() ? "true" : "false";
            }
            catch (Exception ex)
            {
                return $"error:{ex.Message}";
            }
        }
    }
}
