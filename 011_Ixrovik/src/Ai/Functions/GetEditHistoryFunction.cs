/*
 * Exposes an agent tool that returns an item's edit operations as JSON, either for the whole item
 * or for one field. ExecuteAsync waits for a complete call, parses the arguments with
 * GetEditHistoryArgumentsContract and clamps the result limit. It then runs CanReadHistory before
 * any history query. CanReadHistory checks the listed store, the access service's answer, the
 * stored row and, for a field request, the field's readability. Only after that is
 * EditOperationSqlStore queried. Authorization failures and query failures are reported as
 * separate tool errors.
 */
using Newtonsoft.Json;
using Ixrovik;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// AI function to get the edit history for an item.
    /// </summary>
    public class GetEditHistoryFunction : BaseAgentFunction
    {
        /// <summary>
        /// Queried for both the field-level and the item-level history.
        /// </summary>
        private readonly EditOperationSqlStore _editOperationSqlStore;
        /// <summary>
        /// Null when built through the public constructor; CanReadHistory then resolves native
        /// field support per call instead.
        /// </summary>
        private readonly Ixrovik.Content.IEditorNativeFieldSupport _nativeFields;
        private readonly IAgentAccessService _agentAccessService;
        private readonly IContentStores _stores;

        /// <summary>
        /// Passes null for native field support, so CanReadHistory resolves it when a field is
        /// checked.
        /// </summary>
        public GetEditHistoryFunction(
            ITraceLog traceLog,
            EditOperationSqlStore editOperationSqlStore,
            IAgentAccessService agentAccessService,
            IContentStores stores) : this(traceLog, editOperationSqlStore, agentAccessService, stores, null)
        {
        }

        /// <summary>
        /// Lets native field support be injected; the other three dependencies throw
        /// ArgumentNullException when null, but nativeFields may be null.
        /// </summary>
        internal GetEditHistoryFunction(
            ITraceLog traceLog,
            EditOperationSqlStore editOperationSqlStore,
            IAgentAccessService agentAccessService,
            IContentStores stores,
            IEditorNativeFieldSupport nativeFields) : base(traceLog)
        {
            _editOperationSqlStore = editOperationSqlStore ?? throw new ArgumentNullException(nameof(editOperationSqlStore));
            _agentAccessService = agentAccessService ?? throw new ArgumentNullException(nameof(agentAccessService));
            _stores = stores ?? throw new ArgumentNullException(nameof(stores));
            _nativeFields = nativeFields;
        }

        public override string FunctionName => "get-edit-history";

        public override string Description => "Get the edit history for an item. If fieldId is provided, returns history for that specific field only.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Describes the arguments to the model; the actual checking is done by
        /// GetEditHistoryArgumentsContract.TryParse in ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Exact content store id of the item, as its rows name it under 'store'."
                    },
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. The item ID."
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. The item language (e.g., 'en')."
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. The exact item version (0 is Current in an unversioned store). Omit for all versions."
                    },
                    ["fieldId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. If provided, returns history for this specific field only."
                    },
                    ["limit"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. Maximum number of results to return (default: 50)."
                    }
                },
                required = new List<string> { "store", "itemId", "language" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Partial calls do no work and produce a null result until the arguments are complete.
            if (!isComplete)
                return null;

            GetEditHistoryArgumentsContract.Arguments functionArgs;
            string contractError;
            // A parse failure returns the contract's own error text as the tool error.
            if (!GetEditHistoryArgumentsContract.TryParse(args, out functionArgs, out contractError))
                return new ToolCallResult { Error = contractError };

            var itemGuid = functionArgs.ItemId;
            var fieldGuid = functionArgs.FieldId;
            // Worked limits: omitted gives 50, 0 or -5 become 50, 500 becomes 200, and 120 stays
            // 120.
            int limit = functionArgs.Limit ?? 50;
            if (limit <= 0) limit = 50;
            if (limit > 200) limit = 200;

            try
            {
                // The access check runs before any history is read; if it throws, the call is
                // denied instead of continuing without a check.
                if (!await CanReadHistory(functionArgs, itemGuid, fieldGuid))
                    return new ToolCallResult { Error = "Access denied - history target is not readable" };
            }
            catch (Exception ex)
            {
                TraceLog.Error<GetEditHistoryFunction>("History target authorization failed", ex);
                return new ToolCallResult { Error = "Access denied - history target authorization is unavailable" };
            }

            try
            {
                // A field id switches to the field-level query, which also returns old and new
                // values.
                if (fieldGuid.HasValue)
                {
                    // The limit comes before the version here, unlike GetEditHistory below. The
                    // version is read through HistoryTargetCoordinates, and a null coordinate
                    // leaves it null.
                    var fieldHistory = _editOperationSqlStore.GetFieldHistory(functionArgs.Store, itemGuid, functionArgs.Language, fieldGuid.Value, limit, functionArgs.Version)
                        .Select(op => new
                        {
                            date = op.Date,
                            userName = op.User?.Name,
                            userAi = op.User?.Ai ?? false,
                            userAgentId = op.User?.AgentId,
                            description = op.Description,
                            undone = op.Undone,
                            oldValue = op.OldValue,
                            newValue = op.Value,
                            version = HistoryTargetCoordinates.ForPersistence(op)?.Version
                        });

                    // NullValueHandling.Ignore drops null properties such as a missing userName or
                    // version, while userAi is present even without a user because it defaults to
                    // false.
                    return new ToolCallResult { Json = JsonConvert.SerializeObject(fieldHistory, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }) };
                }

                // Item-level entries carry the operation id and type but no field values; the
                // version comes from the operation's main item.
                var history = _editOperationSqlStore.GetEditHistory(functionArgs.Store, itemGuid, functionArgs.Language, functionArgs.Version, limit)
                    .Select(op => new
                    {
                        id = op.Id,
                        type = op.Type,
                        date = op.Date,
                        userName = op.User?.Name,
                        userAi = op.User?.Ai ?? false,
                        userAgentId = op.User?.AgentId,
                        description = op.Description,
                        undone = op.Undone,
                        version = op.MainItem?.Version
                    });

                return new ToolCallResult { Json = JsonConvert.SerializeObject(history, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }) };
            }
            catch (Exception ex)
            {
                // The item id goes into the log, and the exception message is passed back to the
                // agent in the error.
                TraceLog.Error<GetEditHistoryFunction>($"Error getting edit history for item {functionArgs.ItemId}", ex);
                return new ToolCallResult { Error = "Error retrieving edit history: " + ex.Message };
            }
        }

        /// <summary>
        /// Returns true only when the store exists, the item coordinate is authorized and readable,
        /// and, when fieldId is given, that field is readable too.
        /// </summary>
        private async Task<bool> CanReadHistory(GetEditHistoryArgumentsContract.Arguments args, Guid itemId, System.Guid? fieldId)
        {
            // Store ids are compared ordinally, so a difference in case fails; a null store list
            // also fails.
            var store = _stores.Stores?.FirstOrDefault(listed =>
                listed != null && string.Equals(listed.Id, args.Store, StringComparison.Ordinal));
            if (store == null)
                return false;
            // Builds a descriptor for this item and language, with Database set to the requested
            // store.
            ItemDescriptor Descriptor(int version) => new ItemDescriptor(itemId, args.Language, version) { Database = args.Store };
            // An omitted version is checked as version 0.
            int requestedVersion = args.Version ?? 0;
            // The filter must return a descriptor matching all four parts of the request; a null
            // result, a different version or a different language denies access.
            var authorized = await _agentAccessService.FilterAuthorizedItems(new[] { Descriptor(requestedVersion) });
            if (authorized == null || !authorized.Any(d =>
                d != null && Guid.TryParse(d.Id, out Guid parsed) && parsed == itemId &&
                string.Equals(d.Database, args.Store, StringComparison.Ordinal) &&
                string.Equals(d.Language, args.Language, StringComparison.Ordinal) &&
                d.Version == requestedVersion))
                return false;

            // For an omitted or zero version the row's own version is accepted. That row version,
            // not the requested one, is used for the field checks below.
            var row = ContractServiceReads.Read(Descriptor(requestedVersion), _stores, withChildren: false);
            if (row == null || row.Id != itemId ||
                !string.Equals(row.StoreId, args.Store, StringComparison.Ordinal) ||
                !string.Equals(row.LanguageName, args.Language, StringComparison.Ordinal) ||
                (args.Version.GetValueOrDefault() > 0 && row.Version != args.Version.Value) ||
                !AgentAccess.MayReadPair(row.StoreId, row.Id, row.LanguageName, row.Version))
                return false;
            // Without a field, the item-level checks are enough.
            if (!fieldId.HasValue)
                return true;
            // Injected support wins; otherwise it is resolved only when the kernel is composed,
            // and stays null if it is not.
            var nativeFields = _nativeFields ??
                (KernelAvailability.IsComposed
                    ? NativeAdapterAccess.Resolve<IEditorNativeFieldSupport>(null, "Native history field access")
                    : null);
            // Native field checks apply only when the store's provider name matches the native
            // support's provider name exactly.
            if (nativeFields != null &&
                string.Equals(store.ProviderName, nativeFields.ProviderName, StringComparison.Ordinal))
                return nativeFields.CanReadField(Descriptor(row.Version), fieldId.Value);
            // Other stores pass only when the contract field lookup finds the field at the row's
            // version.
            return ContractAgentReads.FieldById(args.Store, args.ItemId, args.Language, row.Version, fieldId.Value) != null;
        }
    }
}
