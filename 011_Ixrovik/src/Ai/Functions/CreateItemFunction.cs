/*
 * Creates one content item directly under an exact parent coordinate on behalf of an agent, then
 * reports what was actually saved. GetParametersAsync advertises the argument schema,
 * GetApprovalInfo decides from the parsed arguments whether a person must approve the call, and
 * ExecuteAsync performs it. ExecuteAsync parses the arguments, refuses executable field content
 * and confirms the parent before EditService writes anything. After the write it registers the
 * item in the agent context, reads back the applied field values and, on request, a bounded
 * depth-first list of created descendants. The user captured at the start of execution is
 * re-entered around those follow-up reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Markup;
using Ixrovik.Utils;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Users;
using System.Threading;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent tool named "create-item". Both ExecuteAsync and GetApprovalInfo parse the same
    /// argument contract and resolve the parent through ReadExactParent.
    /// </summary>
    public class CreateItemFunction : BaseAgentFunction
    {
        /// <summary>
        /// The agent repository is only used when the created item is added to the agent context.
        /// The content stores may be null and are handed unchanged to the error-hint builder.
        /// </summary>
        private readonly IAgentRepository _agentRepository;
        private readonly EditService _editService;
        private readonly IActingSubjectAccessor _actingSubjects;
        private readonly IContentStores _contentStores;

        /// <summary>
        /// The model-facing rule that the requested type is created; it closes the tool's description.
        /// </summary>
        internal const string TypeTheUserAsked = "Create the type the user asked for: when this parent does not list it, find a parent whose get-insertoptions do (another item, or a root the facts name) instead of creating a different type.";

        public CreateItemFunction(
            IAgentRepository agentRepository,
            EditService editService,
            ITraceLog traceLog,
            IOperationAllowanceStore allowanceStore = null,
            IActingSubjectAccessor actingSubjects = null,
            IContentStores contentStores = null)
            : base(traceLog, allowanceStore)
        {
            _agentRepository = agentRepository;
            _editService = editService;
            _contentStores = contentStores;
            // When no accessor is injected, a ScopedSystemActingSubjectAccessor is used, so
            // _actingSubjects is never null in ExecuteAsync.
            _actingSubjects = actingSubjects ?? new ScopedSystemActingSubjectAccessor();
        }

        /// <summary>
        /// The same literal is passed as the source label when the new item is added to the
        /// context.
        /// </summary>
        public override string FunctionName => "create-item";

        /// <summary>
        /// The description deliberately ends with TypeTheUserAsked, so the model reads the type
        /// rule as the last instruction of the tool.
        /// </summary>
        public override string Description =>
            "Creates an item directly below one exact parent coordinate: the parent is where the item is placed. "
            + "Provide coordinateVersion 1, the exact store, the parent GUID, language and version, plus the typeKey of a type that parent accepts "
            + "(get-insertoptions for that parent lists them). " + TypeTheUserAsked;

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// The model-facing rule that a parent link field is never initialized here. It is stated
        /// on the initialFields parameter.
        /// </summary>
        internal static readonly string ParentLinkHint = "A parent link field (get-items marks it parentLinkField) is never an initial field: the item is placed under parentItemId, and move-items changes its parent later.";

        /// <summary>
        /// Seven arguments are required. initialFields, includeCreatedDescendants,
        /// maxCreatedDescendants and itemId are optional, and the defaults of false and 100 are
        /// advertised in the schema only. The 500 cap named here is enforced in ExecuteAsync.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new()
                {
                    { "initialFields", new GptFunctionParameter { type = "object", description = "Optional root field names or IDs mapped to string values (null resets a field). Values are validated and saved inside the create operation. Unknown or duplicate field identifiers fail creation. " + ParentLinkHint } },
                    { "coordinateVersion", new GptFunctionParameter { type = "integer", description = "Coordinate contract marker; must be 1." } },
                    { "store", new GptFunctionParameter { type = "string", description = "Exact owning content store identity for the parent and the type." } },
                    { "language", new GptFunctionParameter { type = "string", description = "Exact parent language; the created root uses this language." } },
                    { "version", new GptFunctionParameter { type = "integer", description = "Exact nonnegative parent version (0 means latest)." } },
                    { "includeCreatedDescendants", new GptFunctionParameter { type = "boolean", default_value = false, description = "Return bounded descendant identities and relative paths." } },
                    { "maxCreatedDescendants", new GptFunctionParameter { type = "integer", default_value = 100, description = "Maximum descendant rows, capped at 500." } },
                    { "parentItemId", new GptFunctionParameter { type = "string", description = "Exact non-empty parent item GUID; paths are not accepted. The new item is placed directly under it; to create at the top of a store, pass the store root." } },
                    { "typeKey", new GptFunctionParameter { type = "string", description = "Exact opaque type key in the declared store, as get-insertoptions returns it (typeKey) for this parent or as an item stub carries it. Every key get-insertoptions returns is accepted. Names and paths are not accepted." } },
                    { "name", new GptFunctionParameter { type = "string", description = ItemNameValidationHelper.BuildParameterDescription("The name for the new item.") } },
                    { "itemId", new GptFunctionParameter { type = "string", description = "Optional ID (GUID) to use for the new item. If not specified, a new ID will be generated automatically." } }
                },
                @required = new List<string> { "coordinateVersion", "store", "parentItemId", "language", "version", "typeKey", "name" }
            });
        }

        /// <summary>
        /// Steps run in a fixed order: parse, refuse executable content, verify the parent, create,
        /// record in context, then read back. Each refusal before the create returns an error
        /// without writing anything.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Arguments still streaming in produce no result at all, so nothing runs on a partial
            // object.
            if (!isComplete)
            {
                return null;
            }

            // Empty or whitespace arguments are rejected here, before the contract parser sees
            // them.
            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "One exact create-item argument object is required" };
            }

            if (!CreateItemArgumentsContract.TryParse(args, out var createItemArgs, out var argumentError))
            {
                return new ToolCallResult { Error = argumentError };
            }

            // The executable-content check runs before any read or write, so such values never
            // reach the edit service.
            var executableRefusal = ExecutableContentRefusal.For(context, createItemArgs.InitialFields);
            if (executableRefusal != null)
            {
                return new ToolCallResult { Error = executableRefusal };
            }
            var itemName = createItemArgs.Name;
            // Captured once here and re-entered later around the descendant and field reads that
            // follow the create.
            var capturedExecutionUser = ToolExecutionUserScope.Capture(context, user);

            // The scope holds the current acting subject and is disposed when the method returns,
            // on every exit path below.
            using var capturedActingSubject =
                new ActingSubjectOverrideScope(_actingSubjects.Current);
            try
            {
                // A null parent means the coordinate is missing or resolved to different content.
                // Creation is not attempted in that case.
                if (ReadExactParent(createItemArgs) == null)
                {
                    return new ToolCallResult
                    {
                        Error = "The exact parent coordinate is unavailable or resolved to different content."
                    };
                }

                ContentItemDescriptor newItem;
                try
                {
                    // The explicit user wins over the session user. Both the callId and the
                    // current tool call id are passed on with the optional item id and initial
                    // fields.
                    newItem = await _editService.CreateContentItemAsync(
                        createItemArgs.ToParentCoordinate(),
                        createItemArgs.TypeKey,
                        itemName,
                        context?.Session,
                        user ?? context?.Session?.User,
                        callId,
                        context?.CurrentToolCall?.ToolCallId,
                        createItemArgs.ItemId,
                        createItemArgs.InitialFields);
                }
                catch (ContentCreateTargetRefusedException refused)
                {
                    // A refused target is returned as an error enriched with placement hints built
                    // from the requested coordinate and type key.
                    return new ToolCallResult
                    {
                        Error = ComponentContentPlacement.WithItemToolsHint(
                            refused.Message,
                            _contentStores,
                            createItemArgs.Store,
                            createItemArgs.ParentItemId,
                            createItemArgs.Language,
                            createItemArgs.Version,
                            createItemArgs.TypeKey)
                    };
                }
                // The new item is recorded in the agent context before any read-back, so a read
                // failure after this point still leaves the item registered.
                await AddItemToContextAsync(context, newItem, _agentRepository, true, "create-item");
                // Clamps the requested limit to the range 1 through 500. For example, 0 becomes 1,
                // 800 becomes 500 and 100 stays 100.
                var descendantLimit = Math.Max(1, Math.Min(500, createItemArgs.MaxCreatedDescendants));
                // One row beyond the limit is requested so truncation can be detected without a
                // count query. With a limit of 100, up to 101 rows are read. If 101 come back,
                // only 100 are returned and DescendantsTruncated is true.
                var createdDescendants = createItemArgs.IncludeCreatedDescendants
                    ? await CreatedDescendantsAsync(
                        capturedExecutionUser,
                        newItem.StoreId,
                        newItem.Id,
                        newItem.LanguageName,
                        newItem.Version,
                        descendantLimit + 1)
                    : null;
                Dictionary<string, string> appliedValues;
                List<object> descendants;
                bool descendantsTruncated;
                using (ToolExecutionUserScope.Enter(capturedExecutionUser))
                {
                    // A non-positive created version is passed to the field reads as null, and a
                    // positive one is passed unchanged.
                    var createdVersion = newItem.Version <= 0 ? (int?)null : newItem.Version;
                    // Keys stay exactly as the caller sent them, while values are read back from
                    // the stored item. The result therefore shows the saved value, which may
                    // differ from the requested one. Null initialFields gives an empty map.
                    appliedValues = (createItemArgs.InitialFields ?? new Dictionary<string, string>())
                        .ToDictionary(
                            entry => entry.Key,
                            entry => AppliedValueOf(
                                newItem.StoreId,
                                newItem.Id,
                                newItem.LanguageName,
                                createdVersion,
                                entry.Key));
                    // Each row carries its path relative to the new item rather than its full
                    // path.
                    descendants = createdDescendants == null
                        ? null
                        : createdDescendants.Take(descendantLimit).Select(item =>
                            (object)new
                            {
                                id = item.Id,
                                name = item.Name,
                                typeKey = item.TypeKey,
                                relativePlace = RelativePlaceOf(newItem.Path, item.Path)
                            }).ToList();
                    descendantsTruncated = createdDescendants != null && createdDescendants.Count > descendantLimit;
                }
                // When the descriptor carries no type key, one is derived from the store and
                // template id.
                var result = new CreateItemResult
                {
                    CoordinateVersion = 1,
                    Id = newItem.Id,
                    Language = newItem.LanguageName,
                    Version = newItem.Version,
                    Store = newItem.StoreId,
                    Name = newItem.Name,
                    Path = newItem.Path,
                    TypeKey = newItem.TypeKey ?? ContractAgentReads.KeyOf(
                        newItem.StoreId,
                        newItem.TemplateId),
                    TemplateName = newItem.TemplateName,
                    AppliedValues = appliedValues,
                    Descendants = descendants,
                    DescendantsTruncated = descendantsTruncated
                };

                // Property names are preserved so the model sees the CreateItemResult names
                // unchanged.
                return new ToolCallResult
                {
                    Message = $"Item '{itemName}' created successfully with ID: {newItem.Id}",
                    PreserveJsonPropertyNames = true,
                    Json = JsonConvert.SerializeObject(result)
                };
            }
            catch (Exception ex)
            {
                // Every other failure, including one during read-back after a successful create,
                // is logged and returned as an error with the same placement hints.
                TraceLog.Error<CreateItemFunction>($"Error creating item", ex);
                return new ToolCallResult
                {
                    Error = ComponentContentPlacement.WithItemToolsHint(
                        $"Failed to create item: {ex.Message}",
                        _contentStores,
                        createItemArgs.Store,
                        createItemArgs.ParentItemId,
                        createItemArgs.Language,
                        createItemArgs.Version,
                        createItemArgs.TypeKey)
                };
            }
        }

        /// <summary>
        /// A key that parses as a non-empty GUID is looked up by field id, and braces are accepted,
        /// so "{…}" is trimmed before parsing. When no field is found by that id, or the key is not
        /// a GUID, the lookup falls back to FieldValueOf with the key as given.
        /// </summary>
        private static string AppliedValueOf(string store, Guid itemId, string locale, int? version, string key)
        {
            if (Guid.TryParse((key ?? string.Empty).Trim().Trim('{', '}'), out var fieldId)
                && fieldId != Guid.Empty)
            {
                var byId = ContractAgentReads.FieldById(store, itemId, locale, version, fieldId);
                if (byId != null)
                {
                    return byId.CanonicalValue;
                }
            }

            return ContractAgentReads.FieldValueOf(store, itemId, locale, version, key);
        }

        /// <summary>
        /// Walks the subtree below rootId in depth-first pre-order using an explicit stack,
        /// stopping once take rows are collected. Children are pushed in reverse, so the first
        /// child is popped first. For example, with root children A and B and A's child A1, the
        /// order is A, A1, B.
        /// </summary>
        private static async Task<List<AgentItemRow>> CreatedDescendantsAsync(
            ToolExecutionUserScope.CapturedUser capturedUser,
            string store,
            Guid rootId,
            string locale,
            int version,
            int take)
        {
            var rows = new List<AgentItemRow>();
            var pending = new Stack<AgentItemRow>();
            Task<IReadOnlyList<AgentItemRow>> read;
            IReadOnlyList<AgentItemRow> children;
            using (ToolExecutionUserScope.Enter(capturedUser))
            {
                // The read is started inside the user scope and awaited after the scope closes. A
                // negative version is sent as 0.
                read = ContractAgentReads.ChildrenAsync(store, rootId, locale, version < 0 ? 0 : version, CancellationToken.None);
            }
            children = await read;
            foreach (var child in (children ?? Array.Empty<AgentItemRow>()).Reverse())
            {
                pending.Push(child);
            }
            while (pending.Count > 0 && rows.Count < take)
            {
                var current = pending.Pop();
                rows.Add(current);
                // Stops before reading the children of the last accepted row, which avoids one
                // read whose results would be discarded.
                if (rows.Count >= take)
                {
                    break;
                }
                using (ToolExecutionUserScope.Enter(capturedUser))
                {
                    // Each row is read with its own locale and version rather than the root's,
                    // again with a negative version sent as 0.
                    read = ContractAgentReads.ChildrenAsync(
                        store, current.Id, current.Locale, current.Version < 0 ? 0 : current.Version, CancellationToken.None);
                }
                children = await read;
                foreach (var child in (children ?? Array.Empty<AgentItemRow>()).Reverse())
                {
                    pending.Push(child);
                }
            }
            return rows;
        }

        /// <summary>
        /// Strips the root path prefix by ordinal comparison. For example, root "/a/b" and place
        /// "/a/b/c/d" give "c/d". A place outside the root is returned whole, and an empty input on
        /// either side gives null.
        /// </summary>
        private static string RelativePlaceOf(string rootPlace, string place)
        {
            if (string.IsNullOrEmpty(rootPlace) || string.IsNullOrEmpty(place))
            {
                return null;
            }
            return place.StartsWith(rootPlace, StringComparison.Ordinal)
                ? place.Substring(rootPlace.Length).TrimStart('/')
                : place;
        }

        /// <summary>
        /// Decides in this order: pending for partial arguments, required at medium risk for
        /// unparseable ones, required at high risk for executable field values, and not required
        /// outside supervised mode. Next comes not required when the parent is inside the agent's
        /// write scope, and otherwise required at medium risk. Any unexpected exception yields a
        /// generic medium-risk requirement.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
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
                if (!CreateItemArgumentsContract.TryParse(args, out var createItemArgs, out var argumentError))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This create request is inactive: " + argumentError + ".",
                        RiskLevel = "medium"
                    };
                }

                // Lists the keys whose values contain executable markup, which are reported by
                // name in the summary.
                var executableFields = (createItemArgs.InitialFields ?? new Dictionary<string, string>())
                    .Where(entry => ExecutableMarkup.Contains(entry.Value))
                    .Select(entry => entry.Key)
                    .ToList();
                if (executableFields.Count > 0)
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will create an item and set "
                            + EditFieldsArgumentsContract.FormatFieldList(executableFields)
                            + " to a value that contains potentially executable code.",
                        RiskLevel = "high",
                        Details = new Dictionary<string, object>
                        {
                            ["initialFields"] = createItemArgs.InitialFields,
                            ["store"] = createItemArgs.Store,
                            ["language"] = createItemArgs.Language,
                            ["version"] = createItemArgs.Version
                        }
                    };
                }
                // Checked after the executable-content case, so executable values need approval
                // even outside supervised mode.
                if (context?.IsSupervisedMode != true)
                {
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                }

                var itemName = createItemArgs.Name ?? "new item";
                string targetPath = null;
                // A failed parent read is swallowed, and the summary then falls back to the bare
                // item name instead of a path.
                try
                {
                    var parentItem = ReadExactParent(createItemArgs);
                    if (parentItem != null)
                    {
                        // For example, parent path "/content/home" and name "news" give
                        // "/content/home/news". A parent without a path uses its name instead.
                        targetPath = $"{parentItem.Path ?? parentItem.Name}/{itemName}";
                        if (IsInAgentWriteScope(context, parentItem, "create"))
                        {
                            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
                        }
                    }
                }
                catch { }

                // The summary wording scales with the count. One field gives "and initialize 1
                // root field", three give "3 root fields", and zero adds nothing.
                var initialFieldCount = createItemArgs.InitialFields?.Count ?? 0;
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will create a new item{(initialFieldCount > 0 ? $" and initialize {initialFieldCount} root field{(initialFieldCount == 1 ? "" : "s")}" : string.Empty)} at '{targetPath ?? itemName}' in the content tree.",
                    RiskLevel = "medium",
                    Details = new Dictionary<string, object>
                    {
                        ["initialFields"] = createItemArgs.InitialFields,
                        ["store"] = createItemArgs.Store,
                        ["language"] = createItemArgs.Language,
                        ["version"] = createItemArgs.Version
                    }
                };
            }
            catch
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will create a new item in the content tree.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Shared by execution and approval, so both judge the same exact store, parent id,
        /// language and version.
        /// </summary>
        private static AgentItemRow ReadExactParent(CreateItemArgumentsContract.Arguments arguments)
        {
            return ContractAgentReads.ExactParent(
                arguments.Store, arguments.ParentItemId, arguments.Language, arguments.Version);
        }

    }
}
