using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.Ai.Functions;

public abstract class BaseAgentFunction : IAgentFunction
{
    /// <summary>
    /// Default tool template used when a function does not specify one.
    /// </summary>
    public static readonly ID DefaultToolTemplateId = ID.Parse("{a2e8a0d9-7b1f-4d1a-a2d8-8f3ea6d6f0b1}");

    /// <summary>
    /// Standard tool folder template used when a function does not specify one.
    /// </summary>
    public static readonly ID ToolFolderTemplateId = ID.Parse("{7e3f9d9d-8e84-4e57-b12e-6e9c99d4fd11}");

    /// <summary>
    /// Standard folder names used by first-party agent tools.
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

        // MCP serverTools
        public const string McpServerTools = "Mcp";
    }

    /// <summary>
    /// A tool with an empty parameter schema that never needs approval and whose execution always
    /// fails with the given description as its error text.
    /// </summary>
    public class NoopFunction : IAgentFunction
    {
        private readonly string _name;
        private readonly string _description;

        public NoopFunction(string name, string description)
        {
            _name = name;
            _description = description;
        }

        public string FunctionName => _name;
        public string Description => _description;

        public bool AllowStreamingExecution => true;

        public ID ToolTemplateId => DefaultToolTemplateId;
        public string DefaultFolderName => ToolFolderNames.General;

        public IReadOnlyList<string> GetRequiredFieldNames()
        {
            return Array.Empty<string>();
        }

        public Dictionary<string, string> GetDefaultConfiguration(Item settingsRoot)
        {
            return new Dictionary<string, string>();
        }

        public Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>()
            });
        }

        /// <summary>
        /// Ignores isComplete and always returns a result, so even a streamed call yields the
        /// description as an error before its arguments finish.
        /// </summary>
        public Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User? user = null)
        {
            return Task.FromResult<ToolCallResult?>(new ToolCallResult
            {
                Error = _description
            });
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

    protected readonly ITraceLog TraceLog;
    protected readonly Ixrovik.Agents.Allowances.IOperationAllowanceStore? _allowanceStore;

    public abstract string FunctionName { get; }
    public abstract string Description { get; }
    public abstract Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User? user = null);

    /// <summary>
    /// Whether this function can execute during streaming when all its parameters are complete.
    /// Functions that require additional data or complex state should return false.
    /// </summary>
    public virtual bool AllowStreamingExecution => true;

    /// <summary>
    /// The item template ID to instantiate for this tool. Override to return a custom template.
    /// Defaults to <see cref="DefaultToolTemplateId"/>.
    /// </summary>
    public virtual ID ToolTemplateId => DefaultToolTemplateId;

    /// <summary>
    /// The default folder name for this tool when serialized to Sitecore.
    /// </summary>
    public virtual string DefaultFolderName => ToolFolderNames.General;

    /// <summary>
    /// Gets the names of required fields specific to this function.
    /// Override to add function-specific field requirements.
    /// </summary>
    public virtual IReadOnlyList<string> GetRequiredFieldNames() => Array.Empty<string>();

    /// <summary>
    /// Gets default configuration values from Sitecore settings for this function.
    /// Override to provide function-specific configuration.
    /// </summary>
    /// <param name="settingsRoot">The Ixrovik Settings root item.</param>
    /// <returns>Dictionary of field names to default values.</returns>
    public virtual Dictionary<string, string> GetDefaultConfiguration(Item settingsRoot)
    {
        return new Dictionary<string, string>();
    }

    protected BaseAgentFunction(ITraceLog traceLog) : this(traceLog, null) { }
    
    /// <summary>
    /// With a null store, write scope rests only on the agent's saved context, and no ownership
    /// rows are written.
    /// </summary>
    protected BaseAgentFunction(ITraceLog traceLog, Ixrovik.Agents.Allowances.IOperationAllowanceStore? allowanceStore)
    {
        TraceLog = traceLog;
        _allowanceStore = allowanceStore;
    }

    /// <summary>
    /// Gets the GPT-compatible parameters for this function based on agent context.
    /// </summary>
    /// <param name="context">The agent function call context.</param>
    /// <returns>The GPT function parameters.</returns>
    public virtual Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>()
        });
    }

    /// <summary>
    /// Sets the display name and indication for a tool call based on its state.
    /// Subclasses can override this to provide specific formatting.
    /// </summary>
    /// <param name="extendedToolCall">The tool call to update.</param>
    /// <param name="isComplete">Whether the tool call is complete.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
    {
        extendedToolCall.DisplayName = FunctionName;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Determines the approval status for a tool call based on the operation being performed.
    /// Override in derived classes to provide specific approval logic.
    /// </summary>
    /// <param name="args">The function arguments.</param>
    /// <param name="context">The agent function call context.</param>
    /// <param name="isComplete">Whether the tool call is complete.</param>
    /// <returns>The approval information for the tool call.</returns>
    public virtual ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
    }

    /// <summary>
    /// Parses the function arguments from a JSON string.
    /// </summary>
    /// <typeparam name="T">The type to deserialize to.</typeparam>
    /// <param name="args">The JSON string argument.</param>
    /// <returns>The deserialized object or null if parsing fails.</returns>
    protected T? ParseFunctionArgs<T>(string args) where T : class
    {
        // Null, empty or whitespace input returns null without logging, unlike a parse failure.
        if (string.IsNullOrWhiteSpace(args))
            return null;

        try
        {
            return JsonConvert.DeserializeObject<T>(args);
        }
        catch (Exception e)
        {
            // Second attempt for arguments sent as a quoted JSON string that itself holds JSON.
            // The outer parse gives a JValue, and its text is deserialized again. Any other token,
            // such as an object or array, goes through ToObject instead.
            try
            {
                var token = JToken.Parse(args);
                var value = token as JValue;
                if (value != null)
                {
                    var unwrapped = value.Value?.ToString();
                    return string.IsNullOrWhiteSpace(unwrapped)
                        ? null
                        : JsonConvert.DeserializeObject<T>(unwrapped);
                }

                return token.ToObject<T>();
            }
            catch (Exception ex)
            {
                // Both exception messages are logged. Callers only see null and must treat it as
                // unusable arguments.
                TraceLog.Debug<BaseAgentFunction>($"COULD NOT PARSE FUNCTION ARGS: {args} {e.Message} | {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Creates an error result for streaming or complete execution.
    /// </summary>
    /// <param name="errorMessage">The error message.</param>
    /// <param name="isComplete">Whether to return the error result.</param>
    /// <returns>A tool call result with error or null for streaming.</returns>
    protected static ToolCallResult? ErrorResult(string errorMessage, bool isComplete)
    {
        // While streaming, the arguments may still be partial, so errors are suppressed and null
        // is returned. Only the complete call reports the error.
        return isComplete ? new ToolCallResult { Error = errorMessage } : null;
    }

    /// <summary>
    /// Refreshes the agent context from the repository for approval checking.
    /// The context passed to GetApprovalInfo may be stale (loaded when prompt was constructed),
    /// so we need to reload it to see items created during the current execution.
    /// </summary>
    protected Ixrovik.Models.AgentContextData? RefreshAgentContextForApproval(AgentFunctionCallContext context, Ixrovik.Agents.IAgentRepository? agentRepository, string functionName)
    {
        // Returns null, leaving the existing context untouched, when there is no agent id, no
        // repository or no stored context, or when the load throws. Callers cannot tell these
        // cases apart.
        if (context?.Agent?.Id == null || agentRepository == null)
            return null;

        try
        {
            // GetApprovalInfo is synchronous, so the load is blocked on. Task.Run moves it to a
            // pool thread, so the await inside does not need the caller's synchronization context.
            var freshAgent = System.Threading.Tasks.Task.Run(async () => 
                await agentRepository.GetAgentAsync(context.Agent.Id)
            ).GetAwaiter().GetResult();
            
            if (freshAgent?.Context == null)
                return null;
            
            // Side effect: the shared call context now holds the reloaded data, so later checks in
            // the same call see it too.
            context.Agent.Context = freshAgent.Context;
            return freshAgent.Context;
        }
        catch (Exception ex)
        {
            TraceLog.Warn<BaseAgentFunction>($"[{functionName}] Failed to reload agent context for approval check: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Canonical form for comparing IDs: trims, drops one pair of outer braces and lowercases, so
    /// "{A1B2-C3}" becomes "a1b2-c3". Hyphens are kept, so a hyphenless GUID never equals a
    /// hyphenated one. "{}" is kept as is, and blank input gives null.
    /// </summary>
    protected static string? NormalizeId(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        // strip optional Sitecore braces
        if (t.StartsWith("{") && t.EndsWith("}") && t.Length > 2) t = t.Substring(1, t.Length - 2);
        return t.ToLowerInvariant();
    }

    /// <summary>
    /// True when a tracked item or component with this ID is flagged as created by the agent. IDs
    /// are compared after NormalizeId, so braces and case do not matter, but a path never matches.
    /// </summary>
    protected bool IsCreatedByAgent(AgentContextData? context, string id)
    {
        if (context == null || string.IsNullOrWhiteSpace(id)) return false;
        var normalizedId = NormalizeId(id);
        if (normalizedId == null) return false;

        if (context.Items != null)
        {
            var item = context.Items.FirstOrDefault(i => NormalizeId(i.Id) == normalizedId);
            if (item != null && item.CreatedByAgent) return true;
        }

        if (context.Components != null)
        {
            var matches = context.Components.Where(c => NormalizeId(c.ComponentId) == normalizedId).ToList();
            if (matches.Any(c => c.CreatedByAgent)) return true;
        }

        return false;
    }
    
    /// <summary>
    /// Checks if the target item is within the agent's registered data scope (created ops).
    /// </summary>
    protected bool IsInAgentWriteScope(AgentFunctionCallContext context, string id, Sitecore.Data.Database? database = null, string operationType = "*")
    {
        if (context?.Agent == null || string.IsNullOrWhiteSpace(id)) return false;
        
        // A blank operation type means "*"; any other is trimmed and lowercased, so " Update "
        // becomes "update" before it reaches the store.
        var requestedOperationType = string.IsNullOrWhiteSpace(operationType) ? "*" : operationType.Trim().ToLowerInvariant();
        
        // Check new allowance store first
        if (_allowanceStore != null && database != null && Guid.TryParse(id, out Guid itemGuid))
        {
            // The store is consulted only when a database is given and the id parses as a Guid. A
            // path id skips straight to the context checks below.
            var agent = context.Agent;
            // Same blocking pattern as RefreshAgentContextForApproval. With a ProjectId, only
            // project-wide allowances are checked and the agent's own ones are not; without one,
            // only the agent's are.
            var hasAllowance = System.Threading.Tasks.Task.Run(async () =>
            {
                // Use project-level check first if available
                if (agent.ProjectId.HasValue)
                {
                    if (await _allowanceStore.HasAllowanceInProjectAsync(agent.ProjectId.Value, itemGuid, requestedOperationType))
                        return true;
                }
                else if (await _allowanceStore.HasAllowanceForAgentAsync(agent.Id, itemGuid, requestedOperationType))
                {
                    return true;
                }
                
                // Check if item is within any ancestor that has been touched (for create/touch operations)
                var item = GetItemByIdOrPath(database, id);
                if (item != null)
                {
                    // Walks every ancestor up to the root, with one store query per level, so a
                    // deep item costs as many queries as it has ancestors. An allowance on any
                    // ancestor covers all its descendants.
                    var current = item.Parent;
                    while (current != null)
                    {
                        var ancestorGuid = current.ID.Guid;
                        if (agent.ProjectId.HasValue)
                        {
                            if (await _allowanceStore.HasAllowanceInProjectAsync(agent.ProjectId.Value, ancestorGuid, requestedOperationType))
                                return true;
                        }
                        else if (await _allowanceStore.HasAllowanceForAgentAsync(agent.Id, ancestorGuid, requestedOperationType))
                        {
                            return true;
                        }
                        current = current.Parent;
                    }
                }
                
                return false;
            }).GetAwaiter().GetResult();
            
            if (hasAllowance)
            {
                return true;
            }
        }
        
        // Reached when there is no store, no database, a non-Guid id or no allowance. The saved
        // context is the fallback and can still grant scope.
        var agentContext = context.Agent.Context;
        
        if (IsCreatedByAgent(agentContext, id)) return true;
        
        // Also check if item's parent chain contains an agent-created item
        if (database != null && agentContext?.Items != null)
        {
            // The walk needs Items to be non-null, but IsCreatedByAgent also matches components,
            // so a component ID in the parent chain counts too. The walk starts at the parent; the
            // item itself was checked above by its id string as given.
            var item = GetItemByIdOrPath(database, id);
            if (item != null)
            {
                var current = item.Parent;
                while (current != null)
                {
                    // Guid.ToString() gives the lowercase hyphenated form without braces, the same
                    // form NormalizeId produces from a braced Sitecore ID.
                    var parentId = current.ID.Guid.ToString();
                    if (IsCreatedByAgent(agentContext, parentId))
                    {
                        return true;
                    }
                    current = current.Parent;
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// Adds an item to the agent's registered items in the context.
    /// </summary>
    protected async Task<bool> AddItemToContextAsync(
        AgentFunctionCallContext context,
        Sitecore.Data.Items.Item item,
        Ixrovik.Agents.IAgentRepository agentRepository,
        bool createdByAgent = false,
        string source = "create-item")
    {
        if (context?.Agent == null || item == null)
        {
            TraceLog.Warn<BaseAgentFunction>($"Cannot add item to context: Agent={context?.Agent?.Id}, Item={item?.ID}");
            return false;
        }

        try
        {
            // Record operation allowance in SQL store if available
            if (createdByAgent && _allowanceStore != null)
            {
                // Only items created by the agent get an ownership row. A store failure is logged
                // and the saved context is still updated, so the store and the context can
                // diverge.
                try
                {
                    await _allowanceStore.RegisterItemOwnershipAsync(
                        context.Agent.Id,
                        item.ID.Guid,
                        context.Agent.TaskId,
                        context.Agent.ProjectId,
                        source ?? "create-item");
                }
                catch (Exception ex)
                {
                    TraceLog.Warn<BaseAgentFunction>($"Failed to register operation allowance in SQL store: {ex.Message}");
                    // Continue with serialized list update even if DB operation fails
                }
            }

            var updatedContext = await UpdateAgentContextAsync(
                context,
                agentRepository,
                (agentContext) =>
                {
                    agentContext.Items ??= new List<AgentItemDescriptor>();
                    // Entries are keyed by ID, language and version, so each language version of
                    // one item gets its own descriptor.
                    var existingItem = agentContext.Items.FirstOrDefault(p =>
                        p.Id == item.ID.Guid.ToString() &&
                        p.Language == item.Language.Name &&
                        p.Version == item.Version.Number);

                    if (existingItem == null)
                    {
                        var descriptor = createdByAgent
                            ? new AgentItemDescriptor(item) {CreatedByAgent = true}
                            : new AgentItemDescriptor(item);
                        agentContext.Items.Add(descriptor);
                        return true;
                    }

                    // An existing entry is left unchanged, even when createdByAgent is true this
                    // time. Returning false makes the method return false although nothing failed.
                    return false;
                });

            // False covers both a failure and an item that was already tracked.
            return updatedContext != null;
        }
        catch (Exception ex)
        {
            TraceLog.Error<BaseAgentFunction>($"Error adding item to context: {item.ID}", ex);
            return false;
        }
    }

    /// <summary>
    /// Removes an item from the agent's registered items in the context.
    /// </summary>
    protected async Task<bool> RemoveItemFromContextAsync(
        AgentFunctionCallContext context,
        string itemId,
        Ixrovik.Agents.IAgentRepository agentRepository)
    {
        if (context?.Agent == null || string.IsNullOrWhiteSpace(itemId))
        {
            TraceLog.Warn<BaseAgentFunction>($"Cannot remove item from context: Agent={context?.Agent?.Id}, ItemId={itemId}");
            return false;
        }

        try
        {
            var updatedContext = await UpdateAgentContextAsync(
                context,
                agentRepository,
                (agentContext) =>
                {
                    if (agentContext.Items == null || agentContext.Items.Count == 0)
                        return false;

                    // Exact, case-sensitive match without NormalizeId, so itemId must be in the
                    // same form as the stored Id. Every language and version entry for the item is
                    // removed.
                    var itemsToRemove = agentContext.Items.Where(p => p.Id == itemId).ToList();
                    if (itemsToRemove.Any())
                    {
                        foreach (var item in itemsToRemove)
                        {
                            agentContext.Items.Remove(item);
                        }
                        return true;
                    }

                    return false;
                });

            return updatedContext != null;
        }
        catch (Exception ex)
        {
            TraceLog.Error<BaseAgentFunction>($"Error removing item from context: {itemId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Adds a component to the agent's registered components in the context.
    /// </summary>
    protected async Task<bool> AddComponentToContextAsync(
        AgentFunctionCallContext context,
        string componentId,
        Sitecore.Data.Items.Item pageItem,
        Ixrovik.Agents.IAgentRepository agentRepository,
        bool createdByAgent = false,
        Ixrovik.ComponentProviders.IComponentsProvider componentsProvider = null)
    {
        if (context?.Agent?.Id == null || string.IsNullOrWhiteSpace(componentId))
        {
            TraceLog.Warn<BaseAgentFunction>($"Cannot add component to context: Agent={context?.Agent?.Id}, ComponentId={componentId}");
            return false;
        }

        try
        {
            // Retrieve component data for descriptive info
            Ixrovik.ComponentProviders.ComponentData? componentData = null;
            // Component details are looked up before the update, and only when both a provider and
            // a page item are given. A failed lookup only leaves the descriptive fields empty.
            if (componentsProvider != null && pageItem != null)
            {
                try
                {
                    componentData = componentsProvider.GetComponent(componentId);
                }
                catch (Exception ex)
                {
                    TraceLog.Debug<BaseAgentFunction>($"Could not retrieve component data for {componentId}: {ex.Message}");
                }
            }

            var updatedContext = await UpdateAgentContextAsync(
                context,
                agentRepository,
                (agentContext) =>
                {
                    agentContext.Components ??= new List<ComponentContext>();
                    // Components are keyed by ID alone, compared ignoring case. A second add for
                    // the same ID changes nothing and returns false.
                    var existingComponent = agentContext.Components.FirstOrDefault(c =>
                        c.ComponentId?.Equals(componentId, StringComparison.InvariantCultureIgnoreCase) == true);

                    if (existingComponent == null)
                    {
                        var componentContext = new ComponentContext
                        {
                            ComponentId = componentId,
                            CreatedByAgent = createdByAgent,
                        };

                        if (pageItem != null)
                        {
                            componentContext.PageItem = new Ixrovik.Operations.ItemDescriptor(pageItem);
                        }

                        // Set component information if available
                        if (componentData != null)
                        {
                            componentContext.ComponentName = componentData.Name;
                            componentContext.ComponentType = componentData.Type;
                            if (componentData.RenderingItem != null)
                            {
                                componentContext.RenderingItemId = componentData.RenderingItem.ID.Guid.ToString();
                                // Type falls back to the rendering item's name, and the name
                                // further down falls back to the datasource item's name.
                                if (string.IsNullOrEmpty(componentContext.ComponentType))
                                {
                                    componentContext.ComponentType = componentData.RenderingItem.Name;
                                }
                            }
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

            return updatedContext != null;
        }
        catch (Exception ex)
        {
            TraceLog.Error<BaseAgentFunction>($"Error adding component to context: {componentId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Removes a component from the agent's registered components in the context.
    /// </summary>
    protected async Task<bool> RemoveComponentFromContextAsync(
        AgentFunctionCallContext context,
        string componentId,
        Ixrovik.Agents.IAgentRepository agentRepository)
    {
        if (context?.Agent?.Id == null || string.IsNullOrWhiteSpace(componentId))
        {
            TraceLog.Warn<BaseAgentFunction>($"Cannot remove component from context: Agent={context?.Agent?.Id}, ComponentId={componentId}");
            return false;
        }

        try
        {
            var updatedContext = await UpdateAgentContextAsync(
                context,
                agentRepository,
                (agentContext) =>
                {
                    if (agentContext.Components == null || agentContext.Components.Count == 0)
                        return false;

                    // Only the first case-insensitive match is removed.
                    var componentToRemove = agentContext.Components.FirstOrDefault(c =>
                        c.ComponentId?.Equals(componentId, StringComparison.InvariantCultureIgnoreCase) == true);

                    if (componentToRemove != null)
                    {
                        agentContext.Components.Remove(componentToRemove);
                        return true;
                    }

                    return false;
                });

            return updatedContext != null;
        }
        catch (Exception ex)
        {
            TraceLog.Error<BaseAgentFunction>($"Error removing component from context: {componentId}", ex);
            return false;
        }
    }

    /// <summary>
    /// Updates the agent context in the repository and synchronizes the in-memory context object.
    /// </summary>
    /// <param name="context">The function call context containing the agent.</param>
    /// <param name="agentRepository">The agent repository.</param>
    /// <param name="updateAction">Action that modifies the context. Returns true if context was modified, false if no update needed.</param>
    /// <returns>The updated context if successful, or null if no update was needed or an error occurred.</returns>
    protected async Task<AgentContextData?> UpdateAgentContextAsync(
        AgentFunctionCallContext context,
        Ixrovik.Agents.IAgentRepository agentRepository,
        Func<AgentContextData, bool> updateAction)
    {
        if (context?.Agent?.Id == null)
        {
            TraceLog.Warn<BaseAgentFunction>($"Cannot update agent context: Agent={context?.Agent?.Id}");
            return null;
        }

        try
        {
            // Reads the stored agent rather than the in-memory one, so the change is applied on
            // top of the saved state.
            var agent = await agentRepository.GetAgentAsync(context.Agent.Id);
            if (agent == null)
            {
                TraceLog.Warn<BaseAgentFunction>($"Agent not found: {context.Agent.Id}");
                return null;
            }

            // A missing stored context starts empty and is saved only if the action reports a
            // change.
            var agentContext = agent.Context ?? new AgentContextData();
            var wasModified = updateAction(agentContext);

            // Null is returned here and on every failure below. Callers turn null into false, so
            // "nothing to change" looks the same as a failure.
            if (!wasModified)
            {
                TraceLog.Info<BaseAgentFunction>($"Context update skipped - no modifications needed for agent {context.Agent.Id}");
                return null; // No update needed
            }

            // The in-memory context is replaced only after this save succeeds, so a failed save
            // leaves the call context as it was.
            var success = await agentRepository.UpdateAgentContextAsync(context.Agent.Id, agentContext);
            if (!success)
            {
                TraceLog.Warn<BaseAgentFunction>($"Failed to persist agent context for agent {context.Agent.Id}");
                return null;
            }

            // CRITICAL: Update the in-memory context object so GetApprovalInfo sees the updated context
            context.Agent.Context = agentContext;

            // Send context update notification if we have a stream callback
            if (context.StreamMessageCallback != null)
            {
                try
                {
                    // Sent only after a successful save. A failing callback is logged, and the
                    // method still returns the saved context.
                    await context.StreamMessageCallback(new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.ContextUpdate,
                        Data = new Ixrovik.Models.AgentContextUpdateData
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
                    // Don't fail the whole operation if notification fails
                }
            }

            return agentContext;
        }
        catch (Exception ex)
        {
            TraceLog.Error<BaseAgentFunction>($"Error updating agent context", ex);
            return null;
        }
    }

    /// <summary>
    /// Gets an item by ID or path.
    /// </summary>
    protected static Item? GetItemByIdOrPath(Database database, string itemIdentifier, Language? language = null, Sitecore.Data.Version? version = null)
    {
        if (database == null || string.IsNullOrWhiteSpace(itemIdentifier))
            return null;

        // Try to parse as ID first
        if (language != null)
        {
            if (ID.TryParse(itemIdentifier, out ID id))
            {
                // With a language, a missing version means the latest version.
                return database.GetItem(id, language, version ?? Sitecore.Data.Version.Latest);
            }
            return database.GetItem(itemIdentifier, language, version ?? Sitecore.Data.Version.Latest);
        }

        // Try to parse as ID first
        if (ID.TryParse(itemIdentifier, out ID parsedId))
        {
            // Without a language, Sitecore resolves the item in the context language.
            return database.GetItem(parsedId);
        }
        return database.GetItem(itemIdentifier);
    }

    /// <summary>
    /// Gets a field by name or ID.
    /// </summary>
    protected static Sitecore.Data.Fields.Field? GetFieldByNameOrId(Item item, string fieldIdentifier)
    {
        if (item == null || string.IsNullOrWhiteSpace(fieldIdentifier))
            return null;

        // Try to parse as ID first
        if (ID.TryParse(fieldIdentifier, out ID fieldId))
        {
            // An identifier that parses as an ID is looked up only as an ID, never as a field
            // name.
            return item.Fields[fieldId];
        }

        return item.Fields[fieldIdentifier];
    }
}
