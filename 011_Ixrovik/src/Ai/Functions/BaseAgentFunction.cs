/*
 * Abstract base for agent tool functions that supplies default tool metadata, an empty parameter
 * schema, and a no-approval default. It also provides shared helpers: argument parsing,
 * write-scope checks, access and locale checks, and changes to the agent's persisted context.
 * Write scope is decided by `_allowanceStore` when one is injected; otherwise it falls back to
 * `CreatedByAgent` flags stored in the agent's own context items. Every context change goes
 * through `UpdateAgentContextAsync`, which follows a fixed order: reload the agent, apply a
 * delegate, persist, replace `context.Agent.Context`, then stream a `ContextUpdate` message.
 * `NoopFunction` is a stand-alone placeholder that reports its description as an error when
 * executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Models;
using Ixrovik.Operations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Base implementation for agent functions with common functionality
    /// </summary>
    public abstract class BaseAgentFunction : IAgentFunction, IAgentToolRequirements
    {
        /// <summary>
        /// Fixed template id returned by `ToolTemplateId` unless a subclass overrides it;
        /// `NoopFunction` returns it as well.
        /// </summary>
        public static readonly Guid DefaultToolTemplateId = Guid.Parse("a2e8a0d9-7b1f-4d1a-a2d8-8f3ea6d6f0b1");
        public static readonly Guid ToolFolderTemplateId = Guid.Parse("7e3f9d9d-8e84-4e57-b12e-6e9c99d4fd11");

        /// <summary>
        /// Folder name constants used by `DefaultFolderName`; the MCP entry's value is "Mcp", which
        /// differs from its member name.
        /// </summary>
        public static class ToolFolderNames
        {
            public const string Content = "Content";
            public const string Components = "Components";
            public const string Agents = "Agents";
            public const string Collaboration = "Collaboration";
            public const string Research = "Research";
            public const string Images = "Images";
            public const string Search = "Search";
            public const string Communication = "Communication";
            public const string General = "General";
            public const string Scripts = "Scripts";
            public const string McpServerTools = "Mcp";
        }

        /// <summary>
        /// Creates a placeholder function that can be used when a tool is already in context
        /// but the function implementation isn't available (e.g., yielded agent tools)
        /// </summary>
        public class NoopFunction : IAgentFunction
        {
            /// <summary>
            /// Name and description are stored as given, with no null check; they become the tool's
            /// name, its display name and its execution error text.
            /// </summary>
            private readonly string _name;
            private readonly string _description;

            /// <summary>
            /// Builds a placeholder whose metadata matches the base defaults: streaming allowed, no
            /// approval, default template id, General folder and no required fields.
            /// </summary>
            public NoopFunction(string name, string description)
            {
                _name = name;
                _description = description;
            }

            public string FunctionName => _name;
            public string Description => _description;
            public bool AllowStreamingExecution => true;
            public bool RequiresApprovalInAutonomousMode => false;
            public Guid ToolTemplateId => DefaultToolTemplateId;
            public string DefaultFolderName => ToolFolderNames.General;

            public IReadOnlyList<string> GetRequiredFieldNames() => Array.Empty<string>();

            public Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
            {
                return Task.FromResult(new GptFunctionParameters
                {
                    type = "object",
                    properties = new Dictionary<string, GptFunctionParameter>()
                });
            }

            /// <summary>
            /// Never performs work: every call, complete or partial, returns a result whose `Error`
            /// is the description passed to the constructor.
            /// </summary>
            public Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
            {
                return Task.FromResult(new ToolCallResult { Error = _description });
            }

            public Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
            {
                extendedToolCall.DisplayName = _name;
                return Task.CompletedTask;
            }

            public ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }
        }

        /// <summary>
        /// `TraceLog` is used by every helper for warnings and errors. `_allowanceStore` may be
        /// null, and that null selects the legacy in-context scope path in `IsInAgentWriteScope`
        /// and skips ownership registration in `AddItemToContextAsync`.
        /// </summary>
        protected readonly ITraceLog TraceLog;
        protected readonly IOperationAllowanceStore _allowanceStore;

        /// <summary>
        /// Single-argument constructor for functions that need no allowance store; it chains with a
        /// null store, so scope checks use the agent-context fallback.
        /// </summary>
        protected BaseAgentFunction(ITraceLog traceLog)
            : this(traceLog, allowanceStore: null)
        {
        }

        protected BaseAgentFunction(ITraceLog traceLog, IOperationAllowanceStore allowanceStore)
        {
            TraceLog = traceLog;
            _allowanceStore = allowanceStore;
        }

        /// <summary>
        /// Tool identity. Code owns this — it is never sourced from the database.
        /// </summary>
        public abstract string FunctionName { get; }

        /// <summary>
        /// The tool description presented to the model.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Whether this function supports streaming execution
        /// </summary>
        public virtual bool AllowStreamingExecution => true;

        /// <summary>
        /// Defaults to no approval in autonomous mode; functions that change content can override
        /// this.
        /// </summary>
        public virtual bool RequiresApprovalInAutonomousMode => false;

        /// <summary>
        /// Null means no specific provider is required.
        /// </summary>
        public virtual string RequiredProvider => null;

        /// <summary>
        /// An empty list means the tool needs no content capabilities.
        /// </summary>
        public virtual IReadOnlyList<ContentCapability> RequiredCapabilities =>
            Array.Empty<ContentCapability>();

        /// <summary>
        /// Subclasses override these three members to place the tool under another template, folder
        /// or required-field set.
        /// </summary>
        public virtual Guid ToolTemplateId => DefaultToolTemplateId;

        public virtual string DefaultFolderName => ToolFolderNames.General;

        public virtual IReadOnlyList<string> GetRequiredFieldNames() => Array.Empty<string>();

        /// <summary>
        /// Get the parameters schema for this function
        /// </summary>
        public virtual Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Default schema is an empty object with no properties, so the model calls the tool
            // without arguments unless a subclass overrides this.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>()
            });
        }

        /// <summary>
        /// Execute the function with the given arguments
        /// </summary>
        public abstract Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null);

        /// <summary>
        /// Set the description for displaying the tool call in the UI
        /// </summary>
        public virtual Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            // Default UI label is the bare function name; subclasses can override to show argument
            // details and can use `isComplete` to tell partial calls from finished ones.
            extendedToolCall.DisplayName = FunctionName;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The default ignores the arguments and always reports that no approval is needed.
        /// </summary>
        public virtual ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
        }

        /// <summary>
        /// Helper method to safely parse function arguments
        /// </summary>
        protected T ParseFunctionArgs<T>(string args) where T : class
        {
            // Blank or whitespace-only arguments yield null rather than an empty object, so
            // callers must null-check the result.
            if (string.IsNullOrWhiteSpace(args))
            {
                return null;
            }

            try
            {
                // First attempt: deserialize the JSON directly into `T`.
                return JsonConvert.DeserializeObject<T>(args);
            }
            catch (Exception jsonEx)
            {
                try
                {
                    // Fallback for arguments that did not deserialize directly, for example a JSON
                    // string literal that itself contains an object encoded as text.
                    var parsed = JToken.Parse(args);

                    // A scalar token such as "\"{\\\"path\\\":\\\"/a\\\"}\"" unwraps to the inner
                    // text {"path":"/a"}, which is then deserialized again; a scalar with blank
                    // inner text yields null.
                    if (parsed is JValue jValue)
                    {
                        var inner = jValue.Value?.ToString();
                        if (!string.IsNullOrWhiteSpace(inner))
                        {
                            // If this second deserialization throws, the inner catch logs both
                            // messages and returns null.
                            var reparsed = JsonConvert.DeserializeObject<T>(inner);
                            return reparsed;
                        }

                        return null;
                    }

                    // A non-scalar token (object or array) is converted with `ToObject`, which
                    // applies the serializer's default settings.
                    return parsed.ToObject<T>();
                }
                catch (Exception jsonTokenEx)
                {
                    // Both exception messages and the raw arguments go to the debug log; the
                    // caller only sees null.
                    TraceLog.Debug<BaseAgentFunction>("COULD NOT PARSE FUNCTION ARGS: " + args + " " + jsonEx.Message + " | " + jsonTokenEx.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Create an error result
        /// </summary>
        protected static ToolCallResult ErrorResult(string errorMessage, bool isComplete)
        {
            // During streaming, partial calls produce no result at all, so an error is reported
            // only once the call is complete.
            if (!isComplete)
            {
                return null;
            }

            return new ToolCallResult
            {
                Error = errorMessage
            };
        }

        /// <summary>
        /// Best-effort refresh of the agent's persisted context for an approval-status check.
        /// </summary>
        protected AgentContextData RefreshAgentContextForApproval(
            AgentFunctionCallContext context,
            IAgentRepository agentRepository,
            string functionName)
        {
            // Returns null without any lookup when there is no agent id or no repository, leaving
            // the live context as it was.
            if (context?.Agent?.Id == null || agentRepository == null)
            {
                return null;
            }

            try
            {
                // Blocks the calling thread until the repository read finishes, because approval
                // checks are synchronous; messages and skill ids are not loaded.
                var refreshedAgent = Task.Run(async () =>
                    await agentRepository.GetAgentAsync(context.Agent.Id, includeMessages: false, includeAssignedSkillIds: false)
                ).GetAwaiter().GetResult();

                if (refreshedAgent?.Context == null)
                {
                    return null;
                }

                // The live context is replaced with the stored one, so later checks in the same
                // call see the refreshed items and components.
                context.Agent.Context = refreshedAgent.Context;
                return refreshedAgent.Context;
            }
            catch (Exception ex)
            {
                // Any failure during the reload is logged with the function name as a prefix and
                // yields null; the existing live context is kept.
                TraceLog.Warn<BaseAgentFunction>("[" + functionName + "] Failed to reload agent context for approval check: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Normalize an item identifier for scope comparisons. Ixrovik identifies
        /// items by GUID; this strips braces and folds case so equivalent spellings
        /// of the same id compare equal.
        /// </summary>
        protected static string NormalizeId(string s)
        {
            // Blank input yields null, so two blank ids never compare equal through this method.
            if (string.IsNullOrWhiteSpace(s)) return null;

            var trimmed = s.Trim();

            // Remove GUID braces if present
            if (trimmed.StartsWith("{") && trimmed.EndsWith("}") && trimmed.Length > 2)
                trimmed = trimmed.Substring(1, trimmed.Length - 2);

            // Example: " {0A1B-FF} " trims, loses its braces and becomes "0a1b-ff". A bare "{}"
            // keeps its braces because its length is not greater than 2.
            return trimmed.ToLowerInvariant();
        }

        /// <summary>
        /// Legacy in-context scope lookup. Requires the store as well as id, so a
        /// page in the master store never matches a same-id entry from the web
        /// store. Used only when no SQL scope store is wired.
        /// </summary>
        protected bool IsCreatedByAgent(AgentContextData context, string id, string store = null)
        {
            // Null context, or an id that is blank after normalization, is never in scope.
            if (context == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            var normalizedId = NormalizeId(id);
            if (normalizedId == null)
            {
                return false;
            }

            // Without a store name this always returns false, even when an item with the same id
            // exists, because matching requires store and id together.
            if (!string.IsNullOrWhiteSpace(store) && context.Items != null)
            {
                // Only the first entry matching both normalized id and exact, case-sensitive store
                // is consulted; its `CreatedByAgent` flag decides the result.
                var exactItem = context.Items.FirstOrDefault(i =>
                    NormalizeId(i.Id) == normalizedId &&
                    string.Equals(i.Database, store, StringComparison.Ordinal));
                if (exactItem != null && exactItem.CreatedByAgent)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the agent's context holds a component created by the agent whose id, page
        /// id, page store, page language and page version all match. Component and page ids are
        /// compared after normalization; store, language and version are compared exactly.
        /// </summary>
        protected bool IsComponentCreatedByAgent(AgentFunctionCallContext context, string componentId, AgentItemRow page)
        {
            if (page == null || string.IsNullOrWhiteSpace(page.StoreId) || string.IsNullOrWhiteSpace(componentId))
            {
                return false;
            }

            // `Any` returns null when the context or its component list is missing, and the `==
            // true` comparison turns that null into false.
            return context?.Agent?.Context?.Components?.Any(component =>
                   component.CreatedByAgent &&
                   NormalizeId(component.ComponentId) == NormalizeId(componentId) &&
                   NormalizeId(component.PageItem?.Id) == NormalizeId(page.Id.ToString()) &&
                   string.Equals(component.PageItem?.Database, page.StoreId, StringComparison.Ordinal) &&
                   component.PageItem.Language == page.Locale &&
                   component.PageItem.Version == page.Version) == true;
        }

        /// <summary>
        /// If an item name or path is provided, determine if the item is within scope (i.e. was created by the
        /// agent during its work.)
        /// </summary>
        protected bool IsInAgentWriteScope(AgentFunctionCallContext context, string id, string databaseName = null, string operationType = "*")
        {
            // A null database name fails immediately; an empty or unknown name still goes through
            // the lookup and fails later because no item is found.
            if (databaseName == null)
            {
                return false;
            }

            // Resolves the id-or-path to a stored row; if nothing is found, the null item becomes
            // an empty store and `Guid.Empty`, which the private overload rejects.
            var item = ContractAgentReads.ItemByIdOrPath(
                ContractAgentReads.StoreIdNamed(databaseName), id);
            // The default operation type "*" is passed through unchanged.
            return IsInAgentWriteScope(context, item?.StoreId, item?.Id ?? Guid.Empty, operationType);
        }

        /// <summary>
        /// These typed overloads pull store and id from an already-resolved item, and a null item
        /// is rejected in the same way.
        /// </summary>
        protected bool IsInAgentWriteScope(AgentFunctionCallContext context, AgentItemRow item, string operationType = "*")
        {
            return IsInAgentWriteScope(context, item?.StoreId, item?.Id ?? Guid.Empty, operationType);
        }

        protected bool IsInAgentWriteScope(AgentFunctionCallContext context, ContentItemDescriptor item, string operationType = "*")
        {
            return IsInAgentWriteScope(context, item?.StoreId, item?.Id ?? Guid.Empty, operationType);
        }

        /// <summary>
        /// Core scope decision shared by all public overloads. The item is in scope when it, or any
        /// of its ancestors in the same store, is owned by the agent (or by its project) for the
        /// requested operation type.
        /// </summary>
        private bool IsInAgentWriteScope(AgentFunctionCallContext context, string store, Guid itemGuid, string operationType)
        {
            // An unresolved item (empty store or `Guid.Empty`) or a missing agent is never in
            // scope.
            if (string.IsNullOrWhiteSpace(store) || itemGuid == Guid.Empty)
            {
                return false;
            }

            if (context?.Agent == null)
            {
                return false;
            }

            // Guid.ToString() gives lowercase hyphenated text, which already matches
            // `NormalizeId`'s output for the legacy comparison.
            var normalizedId = itemGuid.ToString();
            // The operation type is canonicalized: blank becomes "*", and " Write " becomes
            // "write".
            var requestedOperationType = string.IsNullOrWhiteSpace(operationType) ? "*" : operationType.Trim().ToLowerInvariant();

            // When a scope store is wired it is the single source of truth; the
            // in-context scan below is the fallback for deployments without one.
            if (_allowanceStore != null)
            {
                // Blocks synchronously on the store queries; unlike the context helpers, this path
                // has no catch, so store exceptions propagate to the caller.
                var agentForScope = context.Agent;
                return Task.Run(async () =>
                {
                    // An agent with a project checks allowances at project level only; an agent
                    // without one checks its own allowances. The item is checked first, then each
                    // ancestor in the order `AncestorIds` returns them, stopping at the first hit.
                    if (agentForScope.ProjectId.HasValue)
                    {
                        if (await _allowanceStore.HasAllowanceInProjectAsync(
                            agentForScope.ProjectId.Value, store, itemGuid, requestedOperationType))
                        {
                            return true;
                        }
                    }
                    else if (await _allowanceStore.HasAllowanceForAgentAsync(
                        agentForScope.Id, store, itemGuid, requestedOperationType))
                    {
                        return true;
                    }

                    // Ancestor checks let a child inherit scope from a folder or parent that the
                    // agent or project owns.
                    foreach (var ancestorId in AncestorIds(store, itemGuid))
                    {
                        if (agentForScope.ProjectId.HasValue)
                        {
                            if (await _allowanceStore.HasAllowanceInProjectAsync(
                                agentForScope.ProjectId.Value, store, ancestorId, requestedOperationType))
                            {
                                return true;
                            }
                        }
                        else if (await _allowanceStore.HasAllowanceForAgentAsync(
                            agentForScope.Id, store, ancestorId, requestedOperationType))
                        {
                            return true;
                        }
                    }

                    return false;
                }).GetAwaiter().GetResult();
            }

            // Legacy path, used only without an allowance store: it reads the `CreatedByAgent`
            // flags on items in the live context, matched by store.
            var agentContext = context.Agent.Context;
            if (IsCreatedByAgent(agentContext, normalizedId, store))
            {
                return true;
            }

            // A child inherits the scope of any ancestor the agent created in
            // the same store.
            if (agentContext?.Items != null)
            {
                // Ancestors are walked only when the context has an item list at all, because
                // otherwise no ancestor can match.
                foreach (var ancestorId in AncestorIds(store, itemGuid))
                {
                    if (IsCreatedByAgent(agentContext, ancestorId.ToString(), store))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A null result from the ancestor lookup is treated as no ancestors, so callers can always
        /// iterate.
        /// </summary>
        private static IReadOnlyList<Guid> AncestorIds(string store, Guid itemId)
        {
            return ContractAgentReads.AncestorIdsOf(store, itemId) ?? Array.Empty<Guid>();
        }

        /// <summary>
        /// Adds the item to the agent's persisted context. It returns true only when a new entry
        /// was added and saved; a duplicate, missing input or any failure returns false.
        /// </summary>
        protected async Task<bool> AddItemToContextAsync(AgentFunctionCallContext context, ContentItemDescriptor item, IAgentRepository agentRepository, bool createdByAgent = false, string source = "create-item")
        {
            try
            {
                if (context?.Agent?.Id == null || item == null)
                {
                    TraceLog.Warn<BaseAgentFunction>($"Cannot add item to context: Agent={context?.Agent?.Id}, Item={item?.Id}");
                    return false;
                }

                // Ownership is registered in the allowance store before the context is updated. A
                // registration failure is only logged, so the item can still be added to the
                // context without a matching allowance.
                if (createdByAgent && _allowanceStore != null)
                {
                    try
                    {
                        await _allowanceStore.RegisterItemOwnershipAsync(
                            context.Agent.Id,
                            item.StoreId,
                            item.Id,
                            context.Agent.TaskId,
                            context.Agent.ProjectId,
                            source ?? "create-item");
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn<BaseAgentFunction>($"Failed to register operation allowance in SQL store: {ex.Message}");
                    }
                }

                // The delegate runs against the freshly loaded stored context, not the live one,
                // inside `UpdateAgentContextAsync`.
                var updated = await UpdateAgentContextAsync(context, agentRepository, (agentContext) =>
                {
                    agentContext.Items = agentContext.Items ?? new List<AgentItemDescriptor>();

                    // Duplicate key is id text, exact store, language and version. The same item
                    // in another language or version is added as a separate entry, and an existing
                    // entry's `CreatedByAgent` flag is never changed.
                    var existing = agentContext.Items.FirstOrDefault(p =>
                        p.Id == item.Id.ToString() &&
                        string.Equals(p.Database, item.StoreId, StringComparison.Ordinal) &&
                        p.Language == item.LanguageName &&
                        p.Version == item.Version);
                    if (existing == null)
                    {
                        var descriptor = createdByAgent
                            ? new AgentItemDescriptor(item) { CreatedByAgent = true }
                            : new AgentItemDescriptor(item);
                        agentContext.Items.Add(descriptor);
                        return true;
                    }
                    return false;
                });

                // `UpdateAgentContextAsync` returns null both for "no change" and for failures, so
                // a duplicate also reports false here.
                return updated != null;
            }
            catch (Exception ex)
            {
                TraceLog.Error<BaseAgentFunction>($"Error adding item to context: {item?.Id}", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes every context entry whose id text equals `itemId` exactly, across all stores,
        /// languages and versions. The match is case-sensitive, so a braced or uppercase id does
        /// not match a lowercase stored one.
        /// </summary>
        protected async Task<bool> RemoveItemFromContextAsync(AgentFunctionCallContext context, string itemId, IAgentRepository agentRepository)
        {
            try
            {
                if (context?.Agent?.Id == null || string.IsNullOrWhiteSpace(itemId))
                {
                    TraceLog.Warn<BaseAgentFunction>($"Cannot remove item from context: Agent={context?.Agent?.Id}, ItemId={itemId}");
                    return false;
                }

                var updated = await UpdateAgentContextAsync(context, agentRepository, (agentContext) =>
                {
                    if (agentContext.Items == null || agentContext.Items.Count == 0)
                    {
                        return false;
                    }

                    // The matches are copied to a list first, so that removing them does not
                    // change the collection being enumerated.
                    var toRemove = agentContext.Items.Where(p => p.Id == itemId).ToList();
                    if (toRemove.Any())
                    {
                        foreach (var item in toRemove)
                        {
                            agentContext.Items.Remove(item);
                        }
                        return true;
                    }
                    return false;
                });

                return updated != null;
            }
            catch (Exception ex)
            {
                TraceLog.Error<BaseAgentFunction>($"Error removing item from context: {itemId}", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds a component record to the agent context, enriched with name, type and rendering id
        /// when a components provider and page are supplied. It returns true only when a new entry
        /// was saved.
        /// </summary>
        protected async Task<bool> AddComponentToContextAsync(
            AgentFunctionCallContext context,
            string componentId,
            AgentItemRow pageItem,
            IAgentRepository agentRepository,
            bool createdByAgent = false,
            Ixrovik.ComponentProviders.IComponentsProvider componentsProvider = null)
        {
            try
            {
                if (context?.Agent?.Id == null || string.IsNullOrWhiteSpace(componentId))
                {
                    TraceLog.Warn<BaseAgentFunction>(
                        $"Cannot add component to context: Agent={context?.Agent?.Id}, ComponentId={componentId}");
                    return false;
                }

                try
                {
                    Ixrovik.ComponentProviders.ComponentData componentData = null;
                    // Component data is fetched before the update delegate runs, so the delegate
                    // does no lookups. A lookup failure is logged at debug level and the component
                    // is still added without metadata.
                    if (componentsProvider != null && pageItem != null)
                    {
                        try
                        {
                            componentData = componentsProvider.GetComponent(componentId);
                        }
                        catch (Exception ex)
                        {
                            TraceLog.Debug<BaseAgentFunction>(
                                $"Could not retrieve component data for {componentId}: {ex.Message}");
                        }
                    }

                    var updated = await UpdateAgentContextAsync(context, agentRepository, (agentContext) =>
                    {
                        agentContext.Components = agentContext.Components ?? new List<ComponentContext>();

                        // Duplicates are detected only when `pageItem` is non-null. With a null
                        // page, `existing` is always null, so every call adds another entry.
                        var existing = agentContext.Components.FirstOrDefault(c =>
                            (c.ComponentId?.Equals(componentId, StringComparison.InvariantCultureIgnoreCase) ?? false) &&
                            pageItem != null &&
                            NormalizeId(c.PageItem?.Id) == NormalizeId(pageItem.Id.ToString()) &&
                            string.Equals(c.PageItem?.Database, pageItem.StoreId, StringComparison.Ordinal) &&
                            c.PageItem.Language == pageItem.Locale &&
                            c.PageItem.Version == pageItem.Version);
                        if (existing == null)
                        {
                            var componentContext = new ComponentContext { ComponentId = componentId, CreatedByAgent = createdByAgent };

                            // Only components tied to a page carry a page descriptor; that
                            // descriptor is what `IsComponentCreatedByAgent` later matches
                            // against.
                            if (pageItem != null)
                            {
                                componentContext.PageItem = pageItem.ToItemDescriptor();
                            }

                            if (componentData != null)
                            {
                                componentContext.ComponentName = componentData.Name;
                                componentContext.ComponentType = componentData.Type;

                                if (componentData.RenderingItem != null)
                                {
                                    componentContext.RenderingItemId = componentData.RenderingItem.Id.ToString();

                                    // Fallback naming: the type comes from the rendering item's
                                    // name when the component has no type of its own.
                                    if (string.IsNullOrEmpty(componentContext.ComponentType))
                                    {
                                        componentContext.ComponentType = componentData.RenderingItem.Name;
                                    }
                                }

                                // The name falls back to the data source item's name when the
                                // component data has none.
                                if (string.IsNullOrEmpty(componentContext.ComponentName) && componentData.DataSourceItem != null)
                                {
                                    componentContext.ComponentName = componentData.DataSourceItem.Name;
                                }
                            }

                            agentContext.Components.Add(componentContext);
                            return true;
                        }
                        return false;
                    });

                    return updated != null;
                }
                catch (Exception ex)
                {
                    TraceLog.Error<BaseAgentFunction>($"Error adding component to context: {componentId}", ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error<BaseAgentFunction>($"Unhandled error in AddComponentToContextAsync: {componentId}", ex);
                return false;
            }
        }

        /// <summary>
        /// Removes only the first component whose id matches ignoring case, whatever page it
        /// belongs to; other entries with the same id stay. It returns true only when a removal was
        /// saved.
        /// </summary>
        protected async Task<bool> RemoveComponentFromContextAsync(AgentFunctionCallContext context, string componentId, IAgentRepository agentRepository)
        {
            try
            {
                if (context?.Agent?.Id == null || string.IsNullOrWhiteSpace(componentId))
                {
                    TraceLog.Warn<BaseAgentFunction>($"Cannot remove component from context: Agent={context?.Agent?.Id}, ComponentId={componentId}");
                    return false;
                }

                var updated = await UpdateAgentContextAsync(context, agentRepository, (agentContext) =>
                {
                    if (agentContext.Components == null || agentContext.Components.Count == 0)
                    {
                        return false;
                    }

                    var toRemove = agentContext.Components.FirstOrDefault(c => c.ComponentId?.Equals(componentId, StringComparison.InvariantCultureIgnoreCase) ?? false);
                    if (toRemove != null)
                    {
                        agentContext.Components.Remove(toRemove);
                        return true;
                    }
                    return false;
                });

                return updated != null;
            }
            catch (Exception ex)
            {
                TraceLog.Error<BaseAgentFunction>($"Error removing component from context: {componentId}", ex);
                return false;
            }
        }

        /// <summary>
        /// Central read-modify-write for agent context. The agent is reloaded from the repository
        /// so the delegate changes the latest persisted state. The delegate returns true when it
        /// changed something; the result is then saved, and the live context is replaced only after
        /// the save succeeds.
        /// </summary>
        protected async Task<AgentContextData> UpdateAgentContextAsync(AgentFunctionCallContext context, IAgentRepository agentRepository, Func<AgentContextData, bool> updateAction)
        {
            try
            {
                if (context?.Agent?.Id == null)
                {
                    TraceLog.Warn<BaseAgentFunction>($"Cannot update agent context: Agent={context?.Agent?.Id}");
                    return null;
                }

                // A null repository throws here; the outer catch logs it and returns null.
                var existingAgent = await agentRepository.GetAgentAsync(context.Agent.Id, includeMessages: false, includeAssignedSkillIds: false);
                if (existingAgent == null)
                {
                    TraceLog.Warn<BaseAgentFunction>($"Agent not found: {context.Agent.Id}");
                    return null;
                }

                // An agent with no stored context starts from an empty one, so delegates can
                // initialize lists lazily.
                var agentContext = existingAgent.Context ?? new AgentContextData();

                // Apply the provided update action
                var hasChanges = updateAction(agentContext);

                // A delegate that reports no change causes no write and no notification; callers
                // cannot tell this null apart from a failure.
                if (!hasChanges)
                {
                    TraceLog.Info<BaseAgentFunction>($"Context update skipped - no modifications needed for agent {context.Agent.Id}");
                    return null;
                }

                // Persist the updated context
                var success = await agentRepository.UpdateAgentContextAsync(context.Agent.Id, agentContext);

                // On a failed save the live context is left untouched, so memory and storage stay
                // consistent.
                if (!success)
                {
                    TraceLog.Warn<BaseAgentFunction>($"Failed to persist agent context for agent {context.Agent.Id}");
                    return null;
                }

                // Update the live context object
                context.Agent.Context = agentContext;

                // Notify the UI about context changes via stream
                if (context.StreamMessageCallback != null)
                {
                    // The UI notification is sent after the save. If it fails, the failure is
                    // logged and the updated context is still returned.
                    try
                    {
                        await context.StreamMessageCallback(new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.ContextUpdate,
                            Data = new AgentContextUpdateData
                            {
                                AdditionalData = agentContext.AdditionalData,
                                ChildAgents = agentContext.ChildAgents,
                                Items = agentContext.Items,
                                Components = agentContext.Components
                            },
                            Timestamp = DateTime.UtcNow
                        });
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Error<BaseAgentFunction>($"Failed to send context update notification: {ex.Message}", ex);
                    }
                }

                // Returns the same object that now sits in `context.Agent.Context`.
                return agentContext;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the delegate, is logged and turned into
                // null.
                TraceLog.Error<BaseAgentFunction>("Error updating agent context", ex);
                return null;
            }
        }

        /// <summary>
        /// Shared access check. True when the identity the tool executes as holds the
        /// required access right on the item.
        /// </summary>
        protected static bool HasExplicitItemAccess(
            ContentItemDescriptor item,
            AgentFunctionCallContext context,
            Ixrovik.Operations.User executionUser,
            ContentAccessRight requiredAccessRight = ContentAccessRight.Read,
            bool requireLanguageRead = true)
        {
            // A null item has no access; otherwise the descriptor's store, id, language and
            // version are passed to the core overload.
            if (item == null)
            {
                return false;
            }

            return HasExplicitItemAccess(
                item.StoreId,
                item.Id,
                item.LanguageName,
                item.Version,
                context,
                executionUser,
                requiredAccessRight,
                requireLanguageRead);
        }

        /// <summary>
        /// Same check for stored rows; this overload passes the row's `Store` property as the store
        /// argument.
        /// </summary>
        protected static bool HasExplicitItemAccess(
            AgentItemRow item,
            AgentFunctionCallContext context,
            Ixrovik.Operations.User executionUser,
            ContentAccessRight requiredAccessRight = ContentAccessRight.Read,
            bool requireLanguageRead = true)
        {
            // The check defaults to Read access and requires language read, unless the caller asks
            // otherwise.
            return item != null
                && HasExplicitItemAccess(
                    item.Store,
                    item.Id,
                    item.Language,
                    item.Version,
                    context,
                    executionUser,
                    requiredAccessRight,
                    requireLanguageRead);
        }

        /// <summary>
        /// Core access decision: works out which account the tool runs as, then asks `AgentAccess`
        /// whether that account holds the right on this exact item, language and version.
        /// </summary>
        protected static bool HasExplicitItemAccess(
            string storeId,
            Guid itemId,
            string languageName,
            int version,
            AgentFunctionCallContext context,
            Ixrovik.Operations.User executionUser,
            ContentAccessRight requiredAccessRight,
            bool requireLanguageRead = true)
        {
            // The identity is resolved from both the call context and the explicit execution user.
            var identity = AgentToolExecutionIdentity.Resolve(context, executionUser);
            var accountName = identity.AccountName;
            // With no resolvable account name, access is denied rather than checked.
            if (string.IsNullOrWhiteSpace(accountName))
            {
                return false;
            }

            // `requireLanguageRead` is passed through, so the caller decides whether language read
            // access is part of the check.
            return AgentAccess.MayAs(
                requiredAccessRight,
                storeId,
                itemId,
                languageName,
                version,
                accountName,
                requireLanguageRead);
        }

        /// <summary>
        /// Canonical locale-validity check against the store's declared locales.
        /// Returns an actionable error message if the locale is not defined, or null if it is
        /// valid (or if the store's locales cannot be read).
        /// </summary>
        protected static string GetUndefinedLanguageError(string store, Guid itemId, string languageName)
        {
            // Null means the store's locales could not be read, and the language is then accepted,
            // so no error is returned.
            var declared = DeclaredLocaleCodes(store);
            if (declared == null)
            {
                return null;
            }

            // A declared language yields null, meaning no error.
            if (IsDeclared(declared, languageName))
            {
                return null;
            }

            // The guidance message lists the languages this item has versions in, together with
            // the store's declared locales.
            var withVersions = GetLanguagesWithVersions(store, itemId);
            return ItemLanguageGuidance.UndefinedLanguage(languageName, withVersions, declared);
        }

        /// <summary>
        /// Returns the undefined-language message when the language is not declared. Otherwise,
        /// including when locales cannot be read, it always returns a no-version message, so
        /// callers should call it only after finding the version missing.
        /// </summary>
        protected static string GetMissingLanguageVersionError(string store, Guid itemId, string languageName)
        {
            return GetUndefinedLanguageError(store, itemId, languageName)
                ?? ItemLanguageGuidance.NoVersionInLanguage(languageName, GetLanguagesWithVersions(store, itemId));
        }

        /// <summary>
        /// Canonical locale-validity predicate (boolean form). Blank/unset language is
        /// never valid; when the store's locales cannot be read any language is accepted.
        /// </summary>
        protected static bool IsLanguageDefined(string store, string languageName)
        {
            // Unlike `GetUndefinedLanguageError`, a blank language is rejected before any store
            // lookup.
            if (string.IsNullOrWhiteSpace(languageName))
            {
                return false;
            }

            // An unreadable locale list accepts any non-blank language.
            var declared = DeclaredLocaleCodes(store);
            if (declared == null)
            {
                return true;
            }

            return IsDeclared(declared, languageName);
        }

        /// <summary>
        /// A null lookup result becomes an empty list, which the guidance messages can still use.
        /// </summary>
        protected static IReadOnlyList<string> GetLanguagesWithVersions(
            string store, Guid itemId)
        {
            return ContractAgentReads.LocalesOf(store, itemId)
                ?? Array.Empty<string>();
        }

        /// <summary>
        /// Returns the store's declared locale codes, or null when they cannot be read. Callers
        /// treat that null as "accept any language".
        /// </summary>
        private static IReadOnlyList<string> DeclaredLocaleCodes(string store)
        {
            IReadOnlyList<ContentStoreLocale> locales;
            try
            {
                // Any exception from the locale read is swallowed and treated like a missing list.
                locales = ContractItemReads.StoreLocalesOf(store);
            }
            catch (Exception)
            {
                locales = null;
            }

            if (locales == null)
            {
                return null;
            }

            // Null locale entries are skipped; an empty store gives an empty list, which makes
            // every language undeclared.
            return locales.Where(locale => locale != null).Select(locale => locale.Code).ToList();
        }

        /// <summary>
        /// Matching trims the language and ignores case, so "EN " matches the declared code "en".
        /// </summary>
        private static bool IsDeclared(IReadOnlyList<string> declared, string languageName)
        {
            return declared.Any(code => string.Equals(code, languageName?.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
