/*
 * Turns a configured set of agent tools into functions a model can call, and runs each call
 * through access, policy and approval checks before the tool executes. The constructor gives each
 * configured tool a model-safe name and resolves it to a built-in function by name, or else to a
 * generated MCP function. GetFunctions offers the schemas of the registered tools. ExecuteFunction
 * wraps a call in a tool execution scope, the agent's revision ledger and a per-person read route,
 * then hands it to ExecuteScopedFunction, which checks store scope, MCP policy, grant liveness and
 * the approval gate before running the tool, impersonating an account when needed. A name that is
 * not registered can be loaded from the agent profile's on-demand menu and dispatched again. An
 * approval for a call that was refused for want of a read is kept in the shared ledger and taken
 * by an identical later call.
 */
using Jint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;
using Ixrovik.Agents;
using Ixrovik.Agents.Execution;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Mcp;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Ai.Functions;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Users;
using Ixrovik.Security;
using Ixrovik.Settings;
using Ixrovik.Sites;
using Ixrovik.Tasks;
using Ixrovik.Validation;
using Ixrovik.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Extends EditFunctions with a per-agent tool table. The table is not fixed after
    /// construction, because auto-loading adds entries to _tools and _displayNamesByToolName during
    /// a run.
    /// </summary>
    public class AgentFunctions : EditFunctions
    {
        /// <summary>
        /// Keyed by the model-facing tool name, compared case-insensitively. Each value pairs the
        /// function that runs with the configuration it was registered from. Several keys can share
        /// one function when several configurations use the same built-in.
        /// </summary>
        private readonly Dictionary<string, (IAgentFunction Function, AgentToolConfig ToolConfig)> _tools;
        /// <summary>
        /// Human-readable names for tool calls and approval requests, keyed the same way as _tools.
        /// Each value is the tool's label, or its configuration key when the label is blank.
        /// </summary>
        private readonly Dictionary<string, string> _displayNamesByToolName;

        /// <summary>
        /// Gets the currently registered tools.
        /// </summary>
        public IReadOnlyDictionary<string, (IAgentFunction Function, AgentToolConfig ToolConfig)> RegisteredTools => _tools;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Optional. When it is null, no in-memory approval is consulted and approval rests only on
        /// recorded approvals and the gate decision.
        /// </summary>
        private readonly IInMemoryApprovalService _inMemoryApprovalService;
        private readonly McpService _mcpService;
        /// <summary>
        /// Optional. When it is null, auto-loading never runs and every unregistered name is
        /// reported as an unknown tool.
        /// </summary>
        private readonly IAgentToolLoadService _agentToolLoadService;
        /// <summary>
        /// Every built-in function indexed by its FunctionName, case-insensitively. Both the
        /// constructor and auto-loading use it, and a built-in match always takes precedence over
        /// generating an MCP function.
        /// </summary>
        private readonly Dictionary<string, IAgentFunction> _functionsByName;

        /// <summary>
        /// Registers every configured tool that resolves to a function. Tools that resolve to
        /// nothing are left out with a warning, so the constructor does not fail because of them.
        /// mcpService and tools must not be null.
        /// </summary>
        public AgentFunctions(ITraceLog traceLog, IEnumerable<IAgentFunction> allFunctions, Dictionary<string, (string FunctionName, AgentToolConfig ToolConfig)> tools, McpService mcpService, IInMemoryApprovalService inMemoryApprovalService = null, IAgentToolLoadService agentToolLoadService = null)
        {
            _traceLog = traceLog;
            _mcpService = mcpService ?? throw new ArgumentNullException(nameof(mcpService));
            _inMemoryApprovalService = inMemoryApprovalService;
            _agentToolLoadService = agentToolLoadService;

            if (tools == null)
            {
                throw new ArgumentNullException(nameof(tools), "tools cannot be null. Pass an empty dictionary if no tools exist.");
            }

            // ToDictionary throws if two built-in functions have names that differ only in case,
            // because the comparer treats them as one key.
            _functionsByName = allFunctions.ToDictionary(
                f => f.FunctionName,
                StringComparer.InvariantCultureIgnoreCase);

            // Each tool is registered under a unique, model-safe name derived from its configuration key.
            _tools = new Dictionary<string, (IAgentFunction, AgentToolConfig)>(StringComparer.InvariantCultureIgnoreCase);
            _displayNamesByToolName = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            // Deconstructs each entry into the configuration key, the function name it references
            // and its configuration. The configuration may be null, since Label is read through a
            // null-conditional.
            foreach (var (toolKey, (functionName, toolConfig)) in tools)
            {
                // The set of names registered so far is rebuilt on each pass, so the helper sees
                // every earlier tool's name when it builds this one. _tools.Add below throws if
                // the name it returns is already taken.
                var toolName = ModelToolNameHelper.CreateSafeToolName(
                    toolKey,
                    toolConfig,
                    _tools.Keys.ToHashSet(StringComparer.InvariantCultureIgnoreCase));

                // For example, a key "publish" with Label "Publish page" displays as "Publish
                // page". With a blank label it displays as "publish".
                var displayName = !string.IsNullOrWhiteSpace(toolConfig?.Label) ? toolConfig.Label : toolKey;

                // A configuration whose function name matches a built-in is bound to that built-in
                // and never becomes an MCP function.
                if (_functionsByName.TryGetValue(functionName, out var function))
                {
                    _tools.Add(toolName, (function, toolConfig));
                    _displayNamesByToolName[toolName] = displayName;
                    continue;
                }

                // Not a built-in agent function - may be a generated MCP function.
                try
                {
                    // Any exception thrown here, whether from generation or from Add, is caught
                    // below, so the tool is simply missing from the table.
                    var mcpFunction = _mcpService.GenerateMcpFunction(toolConfig);
                    _tools.Add(toolName, (mcpFunction, toolConfig));
                    _displayNamesByToolName[toolName] = displayName;
                }
                catch (Exception)
                {
                    // The warning names the configuration key, not the derived tool name, so it
                    // can be traced back to the configuration.
                    traceLog.Warn<AgentFunctions>($"Tool '{toolKey}' references unknown function '{functionName}'. Tool will be unavailable.");
                }
            }
        }

        /// <inheritdoc />
        public override async Task SetToolCallDescription(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            // Calls arrive under the model-facing name, so the lookup goes through the same table
            // used for execution.
            if (_tools.TryGetValue(extendedToolCall.Function.Name, out var tool))
            {
                // The function builds its description from its configuration, so ToolItem is set
                // before the call. Other context types receive no configuration.
                if (context is AgentFunctionCallContext agentContext)
                {
                    agentContext.ToolItem = tool.ToolConfig;
                }

                await tool.Function.SetToolCallDescriptionAsync(extendedToolCall, isComplete, context);
                // The function's own display name wins, and the registered label fills in only a
                // blank one.
                if (string.IsNullOrWhiteSpace(extendedToolCall.DisplayName) &&
                    _displayNamesByToolName.TryGetValue(extendedToolCall.Function.Name, out var displayName))
                {
                    extendedToolCall.DisplayName = displayName;
                }
            }
            else
            {
                // No registered function (built-in agent function or loaded MCP function) - use the tool name.
                extendedToolCall.DisplayName = extendedToolCall.Function.Name;
            }
        }

        /// <summary>
        /// Executes one tool call inside a tool execution scope and the agent's revision ledger. The tool's store reads
        /// answer to the acting person, and reads that were refused are reported with the result.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteFunction(FunctionCall functionCall, string callId, bool isComplete, FunctionCallContext functionCallContext)
        {
            // The cast throws for any context that is not an AgentFunctionCallContext, so every
            // caller must pass that type.
            var context = (AgentFunctionCallContext)functionCallContext;
            // The identity is resolved once. It supplies the scope's UserId and is handed down to
            // the scoped execution and to the read route.
            var executionIdentity = AgentToolExecutionIdentity.Resolve(context);
            // The scope records the underlying function name when the tool is registered. For
            // example, a tool "publish_page" bound to function "publish" is scoped as "publish".
            // An unregistered call keeps its raw name.
            var toolScope = AgentToolExecutionScope.Enter(new ToolExecutionScope
            {
                AgentId = context.Agent?.Id,
                RunId = context.RunId,
                RequestId = context.RequestId,
                ToolCallId = callId,
                ToolName = _tools.TryGetValue(functionCall.Name, out var tool)
                    ? tool.Function.FunctionName
                    : functionCall.Name,
                UserId = executionIdentity.UserId
            });

            // The finally block disposes the scope even when the read route or the tool throws.
            // Enter may return null, hence the null-conditional below.
            try
            {
                // The ledger is shared by the agent and its parent and stays entered until the
                // result, with any refusals, has been built.
                using (AgentRevisionLedger.Enter(AgentRevisionLedger.Shared.For(context.Agent?.Id, context.Agent?.ParentAgentId)))
                {
                    // Refusals stay empty unless the route callback completes, because they are
                    // only assigned after the tool has returned.
                    IReadOnlyList<string> refusals = Array.Empty<string>();
                    // The stores named in the arguments are captured before execution, so only
                    // refusals about those stores are reported.
                    var named = AgentCallStores.Named(functionCall.Arguments);
                    // Every store read inside the callback answers to the acting person. That
                    // person is null when the identity names no account.
                    var result = await PersonReadRoute.RunAsync(ToolPersonOf(executionIdentity), ContractAgentReads.Stores, async () =>
                    {
                        // One batched lookup for the sharing names the arguments give, instead of a round trip per tool call.
                        var executed = await PersonReadPrefetch.RunAsync("agent tool " + functionCall.Name,
                            ContentPrefetchNames.FromJson(functionCall.Arguments, 256, PersonReadPrefetch.EditorWireNotItemSuffixes), ContractAgentReads.Stores,
                            () => ExecuteScopedFunction(functionCall, callId, isComplete, functionCallContext, executionIdentity));
                        // Refusals are collected inside the route and after execution, so they
                        // cover the reads this call actually made.
                        refusals = PersonReadRoute.RefusalsConcerning(named);
                        return executed;
                    });
                    // Refusals are folded into the result before the ledger and the scope are
                    // left.
                    return WithPersonReadRefusals(result, refusals);
                }
            }
            finally
            {
                toolScope?.Dispose();
            }
        }

        /// <summary>The person whose rights a tool call's reads answer to: the named account of the execution identity, or null when it names none.</summary>
        internal static ActingSubject ToolPersonOf(ExecutionIdentity executionIdentity)
        {
            // A null identity or a blank account name both give null, which leaves the read route
            // without a named person.
            string account = executionIdentity?.AccountName;
            return string.IsNullOrWhiteSpace(account) ? null : AgentAccess.NamedSubject(account)?.Acting();
        }

        /// <summary>Returns a tool's result with the reasons a read of a content store was refused appended to its error.</summary>
        internal static ToolCallResult WithPersonReadRefusals(ToolCallResult result, IReadOnlyList<string> refusals)
        {
            // With nothing to report, the same result instance is returned unchanged.
            if (refusals == null || refusals.Count == 0) return result;
            // For example, refusals "Store A denied." and "Store B denied." become "Store A
            // denied. Store B denied.".
            string added = string.Join(" ", refusals);
            // An edit-carrying result keeps its edit operations; the refusals are appended to its error.
            if (result?.EditOperations != null && result.EditOperations.Count > 0)
            {
                // An existing error "Save failed" becomes "Save failed Store A denied.". A blank
                // error is replaced by the refusals alone.
                result.Error = string.IsNullOrWhiteSpace(result.Error) ? added : result.Error + " " + added;
                return result;
            }
            // Any other result is replaced by one that carries only the refusals as its error and
            // keeps its long-running tasks. Its other content is dropped.
            return new ToolCallResult { Error = added, LongRunningTasks = result?.LongRunningTasks };
        }

        /// <summary>
        /// Runs one call after its checks. Registered tools pass store scope, MCP policy, grant
        /// liveness and the approval gate in that order. Unregistered names may be auto-loaded and
        /// dispatched again through ExecuteFunction.
        /// </summary>
        private async Task<ToolCallResult> ExecuteScopedFunction(FunctionCall functionCall, string callId, bool isComplete, FunctionCallContext functionCallContext, ExecutionIdentity executionIdentity)
        {
            var context = (AgentFunctionCallContext)functionCallContext;
            // The tool runs as an AI user that carries the agent's id. Its name comes from the
            // execution identity, falling back to the session user's name.
            var tempUser = new User
            {
                Name = executionIdentity.UserId ?? context?.Session?.User?.Name,
                Ai = true,
                AgentId = context.Agent?.Id.ToString(),
                FullName = executionIdentity.UserDisplayName
            };

            // Inject tool executor to break circular dependency
            context.ToolExecutor = (fc, id, isComp, ctx) => this.ExecuteFunction(fc, id, isComp, ctx);
            // Expose the run's configured tool names to JavaScript tools.
            context.AvailableToolNames = _tools.Keys.ToList();

            // A registered name goes through the checks and execution. Any other name goes to
            // auto-loading or the unknown-tool error.
            if (_tools.TryGetValue(functionCall.Name, out var tool))
            {
                // Store scope is checked before the tool runs.
                var storeRefusal = context.Agent == null ? null
                    : AgentToolEligibility.For(AgentStoreScopeResolver.For(context.Agent, context.Agent.Context,
                        executionIdentity.UserId ?? context.Agent.UserId)).RefusalFor(tool.Function as IAgentToolRequirements, functionCall.Name);
                // With no agent there is no store scope to check. A function that does not
                // implement IAgentToolRequirements is passed as null through the as-cast.
                if (storeRefusal != null)
                {
                    // A store refusal is logged at info level and returned as the tool's error,
                    // without an exception.
                    _traceLog.Info<AgentFunctions>($"Store scope refused tool '{functionCall.Name}' ({tool.Function.FunctionName}): {storeRefusal}");
                    return new ToolCallResult { Error = storeRefusal };
                }

                // An MCP grant can restrict the tools it covers; like the store check above, this applies before the tool runs.
                var mcpDenial = context.McpPolicy?.GetDenialReason(tool.Function, IsJavaScriptToolConfig(tool.ToolConfig));
                // The same denial check filters the tool out of GetFunctions. It is repeated here
                // because a model may still call a name it was not offered.
                if (mcpDenial != null)
                {
                    _traceLog.Info<AgentFunctions>($"MCP policy refused tool '{functionCall.Name}' ({tool.Function.FunctionName}): {mcpDenial}");
                    return new ToolCallResult { Error = $"Tool '{functionCall.Name}' is not available here: {mcpDenial}" };
                }

                // An MCP connection whose grant is no longer active runs no further tools.
                if (context.McpPolicy != null && !context.McpPolicy.IsDirect && McpExecutionPolicy.GrantActiveProbe != null &&
                    !await McpExecutionPolicy.GrantActiveProbe(context.McpPolicy.GrantId))
                {
                    // The grant is probed only for a non-direct MCP connection, and only when a
                    // probe has been installed.
                    return new ToolCallResult { Error = "The MCP connection that started this agent was revoked; no further tools run." };
                }

                // An explicit impersonation takes precedence over the execution identity when the
                // target account is chosen.
                var effectiveUserForImpersonation = context?.ImpersonatedUserName;
                // For example, an impersonated name is normalized and qualified. Without one, the
                // normalized execution user id is used.
                var targetAccountName = ResolveTargetAccountName(effectiveUserForImpersonation, executionIdentity.UserId);
                // Facts for auto mode are gathered before impersonation.
                var autoFacts = context.IsAutoMode ? await GatherAutoFactsAsync(functionCall, context) : null;
                // The policy compares the target account with the ambient subject's user name to
                // decide whether a switch is needed.
                var isUserImpersonated = AccountImpersonationPolicy.ShouldImpersonate(
                    targetAccountName,
                    ContentSubjects.DescribeAmbient()?.UserName);

                // Any exception from approval handling or from the tool becomes an error result,
                // so a failing tool does not break the run.
                try
                {
                    // Opens a per-call ledger record. After the tool has finished, it reports
                    // whether the call was refused for want of a read.
                    using (var ledgerCall = AgentRevisionLedger.BeginCall())
                    {
                        // The task is started inside the impersonation scope but awaited after
                        // that scope has been disposed.
                        Task<ToolCallResult> task;
                        // CreateUserSwitcher returns null when no switch is needed, and a using
                        // block accepts a null resource.
                        using (var userSwitcher = CreateUserSwitcher(targetAccountName, isUserImpersonated))
                        {
                            // Approval evaluation and the tool itself both read the configuration
                            // from ToolItem.
                            context.ToolItem = tool.ToolConfig;

                            // Complete the call before evaluation: approval markers and authorization see the arguments as dispatched.
                            if (isComplete)
                            {
                                // Only complete calls are rewritten. A partial call keeps its
                                // arguments, because its approval is deferred anyway.
                                functionCall = WithoutEmptyOptionals(functionCall, tool.Function, context);
                            }

                            // The gate applies when the mode's policy says so for this function,
                            // or when the MCP grant asks for approval of it.
                            if (AgentApprovalPolicy.IsApprovalGateActive(context.Mode, tool.Function.RequiresApprovalInAutonomousMode)
                                || (context.McpPolicy?.RequiresApprovalForFunction(tool.Function.FunctionName) ?? false))
                            {
                                // A recorded approval that is already bound to this exact call
                                // skips every later approval step.
                                if (!HasValidApproval(context, callId, functionCall))
                                {
                                    // Check for in-memory approval (YOLO mode preApproved, or waiting for user)
                                    if (_inMemoryApprovalService != null && context.Agent != null && !string.IsNullOrEmpty(callId) && !context.IsAutoMode &&
                                        _inMemoryApprovalService.TryGetInMemoryApproval(context.Agent.Id, callId, out var inMemoryApproval))
                                    {
                                        // An approved in-memory entry records its approver on the
                                        // current tool call, and the second binding check below
                                        // can then accept it. A rejected entry ends the call with
                                        // its reason.
                                        if (inMemoryApproval.IsApproved)
                                        {
                                            // A new record binds the approval to this call id and
                                            // these arguments, which the binding check compares
                                            // against.
                                            if (context.CurrentToolCall == null)
                                            {
                                                context.CurrentToolCall = new AgentToolCall
                                                {
                                                    ToolCallId = callId,
                                                    FunctionArguments = functionCall.Arguments,
                                                    ApprovalBy = inMemoryApproval.ApprovedBy
                                                };
                                            }
                                            else
                                            {
                                                context.CurrentToolCall.ApprovalBy = inMemoryApproval.ApprovedBy;
                                            }
                                        }
                                        else
                                        {
                                            // The error falls back to a generic text when no
                                            // rejection reason was given.
                                            return new ToolCallResult
                                            {
                                                Error = $"Write rejected: {inMemoryApproval.RejectedReason ?? "Tool call was rejected"}"
                                            };
                                        }
                                    }

                                    // This check runs again, because an in-memory approval
                                    // recorded above can make the call valid.
                                    if (!HasValidApproval(context, callId, functionCall))
                                    {
                                        // carriedBy is set only when an approval kept from an
                                        // earlier refused-for-read call turns this evaluation into
                                        // NotRequired.
                                        var approvalInfo = EvaluateApproval(functionCall, context, isComplete, out var carriedBy);
                                        ApprovalGateDecision decision;
                                        // In auto mode the classifier chooses the route. Otherwise
                                        // the plain gate policy decides from the evaluation and
                                        // completeness.
                                        if (context.IsAutoMode)
                                        {
                                            var classification = ClassifyForAuto(functionCall, autoFacts, approvalInfo, context, isComplete);
                                            // Any route other than Safe, Refuse or AwaitArguments
                                            // falls to RequireApproval, so a new route asks a
                                            // person by default.
                                            decision = classification.Route switch
                                            {
                                                AutoCallRoute.Safe => ApprovalGateDecision.Execute,
                                                AutoCallRoute.Refuse => ApprovalGateDecision.Refuse,
                                                AutoCallRoute.AwaitArguments => ApprovalGateDecision.AwaitArguments,
                                                _ => ApprovalGateDecision.RequireApproval
                                            };
                                            if (decision == ApprovalGateDecision.RequireApproval)
                                            {
                                                // A call handed to a person carries an approval
                                                // request built from the classification, not the raw
                                                // evaluation.
                                                approvalInfo = DescribeAutoHandoff(classification);
                                            }
                                        }
                                        else
                                        {
                                            // The gate decides from the evaluation and whether the
                                            // arguments are complete.
                                            decision = AgentApprovalPolicy.DecideGate(approvalInfo, isComplete);
                                        }

                                        // A carried approval is only consumed when the call will
                                        // really run, so a deferred or refused call leaves it in
                                        // the ledger.
                                        if (decision == ApprovalGateDecision.Execute && carriedBy != null)
                                        {
                                            // The carried approval dispatches this call, so it is taken now.
                                            AgentFunctions.TakeCarriedApproval(context, callId, tool.Function.FunctionName, functionCall);
                                        }

                                        // Partial arguments cannot be evaluated yet, so the call
                                        // is deferred rather than refused.
                                        if (decision == ApprovalGateDecision.AwaitArguments)
                                        {
                                            return new ToolCallResult { Error = "Write deferred: awaiting complete parameters to evaluate approval" };
                                        }

                                        // The refusal text is derived from the evaluation.
                                        if (decision == ApprovalGateDecision.Refuse)
                                        {
                                            return new ToolCallResult { Error = AgentApprovalPolicy.DescribeRefusal(approvalInfo) };
                                        }

                                        if (decision == ApprovalGateDecision.RequireApproval)
                                        {
                                            // For example, a summary "Deletes page 12" gives
                                            // "Approval required: Deletes page 12". A blank
                                            // summary gives the generic text.
                                            var errorMessage = !string.IsNullOrWhiteSpace(approvalInfo.Summary)
                                                ? $"Approval required: {approvalInfo.Summary}"
                                                : "Approval required: This operation requires user approval before it can be executed.";

                                            // The request carries the display name as
                                            // FunctionName, the label or raw name as DisplayName,
                                            // and the dispatched arguments that a later approval
                                            // will be bound to.
                                            return new ToolCallResult
                                            {
                                                Error = errorMessage,
                                                ApprovalRequired = new ToolApprovalRequest
                                                {
                                                    FunctionName = _displayNamesByToolName.TryGetValue(functionCall.Name, out var displayName) ? displayName : functionCall.Name,
                                                    DisplayName = !string.IsNullOrWhiteSpace(tool.ToolConfig?.Label) ? tool.ToolConfig.Label : functionCall.Name,
                                                    FunctionArguments = functionCall.Arguments,
                                                    Approval = approvalInfo
                                                }
                                            };
                                        }
                                    }
                                }
                            }

                            // The tool receives the arguments as rewritten for dispatch, the same
                            // ones the approval was checked against.
                            task = tool.Function.ExecuteAsync(functionCall.Arguments, callId, isComplete, context, tempUser);
                        }

                        // Awaited after impersonation has ended. Carrying an approval must not run
                        // as the impersonated account.
                        var toolCallResult = await task;
                        // Outside the user scope on purpose - see CarryApprovalOverARefusedRead.
                        CarryApprovalOverARefusedRead(context, tool.Function.FunctionName, functionCall, ledgerCall, toolCallResult);
                        return toolCallResult;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged with its stack before being reduced to a message.
                    _traceLog.Error<AgentFunctions>($"Error executing tool {functionCall.Name}", ex);
                    // For example, "Error executing tool publish: InvalidOperationException: No
                    // page".
                    return new ToolCallResult { Error = $"Error executing tool {functionCall.Name}: {ex.GetType().Name}: {ex.Message}" };
                }
            }
            else
            {
                // Not registered for this agent. It may be on the agent profile's tool menu and can then be loaded onto the agent.
                // Direct MCP connections and read-only runs never auto-load.
                if (_agentToolLoadService != null && context?.Agent?.ProfileId != null && context?.McpPolicy?.IsDirect != true && !context.IsReadOnlyMode)
                {
                    // Any failure while loading is logged as a warning, and the call then falls
                    // through to the read-only or unknown-tool errors.
                    try
                    {
                        // The agent's profile supplies the on-demand tool menu the requested name
                        // is looked up in.
                        var profile = AgentProfile.Load(context.Agent.ProfileId.Value);
                        // Only a granted MCP connection gets here, because direct connections were
                        // excluded above. A menu tool the grant denies is refused before anything
                        // is loaded.
                        if (profile != null && context.McpPolicy != null)
                        {
                            var mcpDenial = GetMcpDenialForMenuTool(profile, functionCall.Name, context.McpPolicy);
                            if (mcpDenial != null)
                            {
                                return new ToolCallResult { Error = $"Tool '{functionCall.Name}' is not available here: {mcpDenial}" };
                            }
                        }

                        // The loader is given the single requested name, the acting user's name, a
                        // reason text and the names already registered.
                        var autoLoad = profile == null
                            ? null
                            : await _agentToolLoadService.LoadToolsAsync(context.Agent, profile, new[] { functionCall.Name }, tempUser?.Name,
                            "auto-load on direct call", _tools.Keys);
                        // An already-loaded result counts too, since the tool may be on the agent
                        // without being in this instance's table.
                        if (autoLoad != null && (autoLoad.NewlyLoaded.Any() || autoLoad.AlreadyLoaded.Any()))
                        {
                            _traceLog.Info<AgentFunctions>($"Auto-loaded tool '{functionCall.Name}' for agent {context.Agent.Id} after a direct call.");

                            // Newly loaded names come first, so a fresh load is preferred over an
                            // existing one.
                            var loadedName = autoLoad.NewlyLoaded.Concat(autoLoad.AlreadyLoaded).FirstOrDefault();
                            var onDemandTools = profile.GetOnDemandToolsByName();
                            // The loaded name must match an entry on the profile menu. Otherwise
                            // the model is told to call again next turn.
                            if (string.IsNullOrWhiteSpace(loadedName) || !onDemandTools.TryGetValue(loadedName, out var loadedTool))
                            {
                                return CreateLoadedRetryResult(functionCall.Name, "the loaded tool configuration could not be resolved");
                            }

                            IAgentFunction loadedFunction = null;
                            // Resolution mirrors the constructor: a built-in by function name
                            // first, then a generated MCP function.
                            if (!_functionsByName.TryGetValue(loadedTool.ToolFunctionName ?? String.Empty, out loadedFunction))
                            {
                                try { loadedFunction = _mcpService.GenerateMcpFunction(loadedTool.ToolConfig); }
                                catch (Exception ex) { return CreateLoadedRetryResult(functionCall.Name, "MCP resolution failed: " + ex.Message); }
                            }
                            // A resolver that returns null without throwing is handled here.
                            if (loadedFunction == null)
                            {
                                return CreateLoadedRetryResult(functionCall.Name, "the configured function could not be resolved");
                            }

                            // Validate exactly the newly loaded item before binding it to this model turn.
                            context.ToolItem = loadedTool.ToolConfig;
                            // The schema is read with the loaded configuration in ToolItem, so
                            // configured tools report their own parameters.
                            var loadedParameters = await loadedFunction.GetParametersAsync(context);
                            // Maps each declared property name to its type, case-insensitively. A
                            // tool with no parameters gives an empty map.
                            var providedArguments = (loadedParameters?.properties ?? new Dictionary<string, GptFunctionParameter>())
                                .ToDictionary(pair => pair.Key, pair => pair.Value?.type, StringComparer.OrdinalIgnoreCase);
                            // The call's arguments are checked against the required names and
                            // property types before the tool is bound to this turn.
                            var validation = ToolArgumentSchemaValidator.Validate(functionCall.Arguments, loadedParameters?.required, providedArguments);
                            if (!validation.IsValid)
                            {
                                return CreateLoadedRetryResult(functionCall.Name, "argument validation failed: " + validation.Error);
                            }

                            // Register under the exact name the model called.
                            _tools[functionCall.Name] = (loadedFunction, loadedTool.ToolConfig);
                            // The registered name is the exact name the model called, so the
                            // re-dispatch below finds it. The display name is the label, or the
                            // loaded menu name.
                            _displayNamesByToolName[functionCall.Name] =
                                !string.IsNullOrWhiteSpace(loadedTool.ToolConfig?.Label) ? loadedTool.ToolConfig.Label : loadedName;
                            // Refresh the available tool names to include the newly loaded tool before execution.
                            context.AvailableToolNames = _tools.Keys.ToList();

                            // Dispatching again runs the full path: a new scope, ledger and read
                            // route, then store scope, policy and approval. The name is now
                            // registered, so this second pass does not auto-load again.
                            return await ExecuteFunction(functionCall, callId, isComplete, functionCallContext);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The load is logged as a warning and the call ends as unknown or
                        // read-only below.
                        _traceLog.Warn<AgentFunctions>($"Auto-load check for unknown tool '{functionCall.Name}' failed: {ex.Message}");
                    }
                }

                // In read-only mode an agent with a profile gets a specific message instead of
                // "Unknown tool".
                if (_agentToolLoadService != null && context?.Agent?.ProfileId != null && context.IsReadOnlyMode)
                {
                    return new ToolCallResult { Error = $"Tool '{functionCall.Name}' is not available in read-only mode." };
                }
                // Logged as an error, because the model called a name that is neither registered
                // nor loadable.
                _traceLog.Error<AgentFunctions>($"Unknown tool: {functionCall.Name}");
                return new ToolCallResult { Error = $"Unknown tool: {functionCall.Name}" };
            }
        }

        /// <summary>
        /// Returns a call without empty optional arguments. If nothing is removed, the same
        /// instance is returned.
        /// </summary>
        private FunctionCall WithoutEmptyOptionals(FunctionCall functionCall, IAgentFunction function, AgentFunctionCallContext context)
        {
            try
            {
                // The schema is read synchronously, blocking on GetParametersAsync, so this can be
                // used from the synchronous approval paths.
                var parameters = function.GetParametersAsync(context).GetAwaiter().GetResult();
                var arguments = OptionalArgumentDefaults.WithoutEmptyOptionals(functionCall.Arguments, parameters);
                // An unchanged argument string keeps the same call object. A changed one gets a
                // new call that keeps the name and ThoughtSignature.
                return ReferenceEquals(arguments, functionCall.Arguments)
                    ? functionCall
                    : new FunctionCall
                    {
                        Name = functionCall.Name,
                        Arguments = arguments,
                        ThoughtSignature = functionCall.ThoughtSignature
                    };
            }
            catch (Exception ex)
            {
                // Not swallowed silently: the cause must be traceable.
                _traceLog.Info<AgentFunctions>($"The parameters of tool '{functionCall.Name}' could not be read to omit empty optional arguments: {ex.Message}");
                // When the schema cannot be read, the call is dispatched as given.
                return functionCall;
            }
        }

        // The identical-call agreement compares the arguments as the tool would be dispatched with them.
        private string AsDispatched(string toolName, string arguments, AgentFunctionCallContext context)
        {
            // Blank arguments, a blank name or an unregistered tool leave the arguments untouched.
            if (string.IsNullOrWhiteSpace(arguments) || string.IsNullOrEmpty(toolName) ||
                !_tools.TryGetValue(toolName, out var tool) || tool.Function == null)
            {
                return arguments;
            }

            // The same rewrite as at dispatch, so an approval recorded before a rewrite still
            // matches the rewritten call.
            return WithoutEmptyOptionals(new FunctionCall { Name = toolName, Arguments = arguments }, tool.Function, context).Arguments;
        }

        /// <summary>
        /// Keeps an approval for a repeat of the same action when the approved call was refused for want of a read.
        /// </summary>
        private static void CarryApprovalOverARefusedRead(AgentFunctionCallContext context, string toolName, FunctionCall functionCall, AgentLedgerCall ledgerCall, ToolCallResult executed)
        {
            // The approval is carried only outside MCP, when someone approved, the ledger call was
            // refused for want of a read, and the result has an error. All five must hold.
            var approvedBy = context?.CurrentToolCall?.ApprovalBy;
            if (context?.McpPolicy != null || string.IsNullOrWhiteSpace(approvedBy) || ledgerCall == null ||
                !ledgerCall.RefusedForWantOfARead || string.IsNullOrWhiteSpace(executed?.Error))
            {
                return;
            }

            // Kept under the function name and arguments, in the ledger shared by the agent and
            // its parent.
            AgentRevisionLedger.Shared.For(context.Agent?.Id, context.Agent?.ParentAgentId)?.CarryApproval(toolName, functionCall?.Arguments, approvedBy);
        }

        /// <summary>
        /// Takes an approval carried for this action and records it on the current tool call.
        /// </summary>
        private static void TakeCarriedApproval(AgentFunctionCallContext context, string callId, string toolName, FunctionCall functionCall)
        {
            // Taking the approval removes it from the ledger. A blank result means nothing was
            // carried.
            var approvedBy = AgentRevisionLedger.Shared.For(context?.Agent?.Id, context?.Agent?.ParentAgentId)?.TakeCarriedApproval(toolName, functionCall?.Arguments);
            if (string.IsNullOrWhiteSpace(approvedBy))
            {
                return;
            }

            // With no current tool call, a new record binds the approver to this call id and
            // arguments.
            if (context.CurrentToolCall == null)
            {
                context.CurrentToolCall = new AgentToolCall
                {
                    ToolCallId = callId,
                    FunctionArguments = functionCall?.Arguments,
                    ApprovalBy = approvedBy
                };
                return;
            }

            // An existing record keeps its call id and arguments, and only the approver changes.
            context.CurrentToolCall.ApprovalBy = approvedBy;
        }

        /// <summary>
        /// True only when a recorded approval matches this call under the binding mode, or a live
        /// auto approval matches in auto mode.
        /// </summary>
        private bool HasValidApproval(AgentFunctionCallContext context, string callId, FunctionCall functionCall)
        {
            if (context == null)
            {
                return false;
            }

            // In auto mode, a live approval for this exact call id and fingerprint is enough on
            // its own.
            if (context.IsAutoMode && IsLiveAutoApprovalFor(context, callId, functionCall))
            {
                return true;
            }

            var currentToolCall = context.CurrentToolCall;
            // Without an approver, no binding can be valid.
            if (currentToolCall?.ApprovalBy == null)
            {
                return false;
            }

            // Auto mode binds strictly. Outside auto mode, MCP and non-MCP runs each use their own
            // mode.
            var markerMode = context.IsAutoMode
                ? ApprovalBindingMode.Strict
                : context.McpPolicy == null
                    ? ApprovalBindingMode.RecordedApproval
                    : ApprovalBindingMode.Mcp;
            // The approved name falls back to the current call's name when the record has none.
            var approvedName = !string.IsNullOrEmpty(currentToolCall.FunctionName)
                ? currentToolCall.FunctionName
                : functionCall?.Name;

            // Both sides are normalized with AsDispatched, so empty optional arguments on either
            // side do not defeat the match.
            return ToolCallApprovalBinding.IsValid(
                markerMode,
                currentToolCall.ApprovalBy,
                currentToolCall.ToolCallId,
                AsDispatched(approvedName, currentToolCall.FunctionArguments, context),
                callId,
                AsDispatched(functionCall?.Name, functionCall?.Arguments, context));
        }

        /// <summary>
        /// Requires a live approval whose call id equals this one ordinally. The call's current
        /// identity must then match the fingerprint.
        /// </summary>
        private bool IsLiveAutoApprovalFor(AgentFunctionCallContext context, string callId, FunctionCall functionCall)
        {
            var live = context.LiveAutoApproval;
            if (live == null || string.IsNullOrEmpty(callId) || !string.Equals(live.CallId, callId, StringComparison.Ordinal))
            {
                return false;
            }

            var identity = DescribeAutoAction(functionCall, callId, context, live.MessageId, live.BatchId);
            // Targets frozen at approval time are compared allowing for targets created since,
            // marked with the "missing:" prefix.
            return AutoActionFingerprint.MatchesAllowingCreatedTargets(live.Fingerprint, live.FrozenTargetIds, identity, "missing:");
        }

        /// <summary>
        /// Candidate identity of a call: the tool, its configuration, the dispatched arguments, the resolved targets
        /// and the executing identity, together with the call, message and batch ids.
        /// </summary>
        public AutoActionIdentity DescribeAutoAction(FunctionCall functionCall, string callId, AgentFunctionCallContext context, string messageId, string batchId)
        {
            // An unknown name leaves the tuple at its default, so FunctionName and the
            // configuration description come from null values.
            _tools.TryGetValue(functionCall?.Name ?? String.Empty, out var tool);
            var resolved = AgentToolExecutionIdentity.Resolve(context);
            var arguments = AsDispatched(functionCall?.Name, functionCall?.Arguments, context);
            return new AutoActionIdentity
            {
                ToolName = functionCall?.Name,
                FunctionName = tool.Function?.FunctionName,
                ToolConfiguration = AutoTargetResolver.DescribeConfiguration(tool.ToolConfig),
                Arguments = arguments,
                TargetIds = AutoTargetResolver.Resolve(arguments),
                ExecutionIdentity = ResolveTargetAccountName(context?.ImpersonatedUserName, resolved.UserId) ?? resolved.UserId,
                CallId = callId,
                MessageId = messageId,
                BatchId = batchId
            };
        }

        /// <summary>Classify the action through the same seam the dispatcher uses.</summary>
        public async Task<AutoCallClassification> ClassifyForAutoAsync(FunctionCall functionCall, AgentFunctionCallContext context, bool isComplete)
        {
            // Facts are gathered before classification, as the dispatcher does. The evaluation
            // here never takes a carried approval.
            var facts = await GatherAutoFactsAsync(functionCall, context);
            return ClassifyForAuto(functionCall, facts, GetApprovalInfo(functionCall, context, isComplete), context, isComplete);
        }

        /// <summary>
        /// The facts for the classifier seam, resolved here and never supplied by a caller.
        /// </summary>
        private async Task<AutoCallFacts> GatherAutoFactsAsync(FunctionCall functionCall, AgentFunctionCallContext context)
        {
            // Unknown tools have no facts. ClassifyForAuto then returns Safe, because dispatch
            // loads the tool or reports it unknown.
            if (!_tools.TryGetValue(functionCall?.Name ?? String.Empty, out var tool))
            {
                return null;
            }

            JObject arguments = null;
            string parseError = null;
            // Parsing does not throw on bad arguments, so facts are still built from whatever it
            // yields.
            AutoActionFingerprint.TryParseArguments(functionCall.Arguments, out arguments, out parseError);
            var facts = new AutoCallFacts
            {
                FunctionName = tool.Function.FunctionName,
                Arguments = arguments,
                IsOutboundMcp = tool.Function is McpFunction,
                IsConfiguredJavaScriptTool = IsJavaScriptToolConfig(tool.ToolConfig),
                AgentProfileId = context?.Agent?.ProfileId,
                ProtectedFieldIds = AutoCallFactsResolver.ProtectedFieldIds
            };
            // Lookups needing the context are filled in after the fixed facts.
            await AutoCallFactsResolver.ResolveLookupsAsync(facts, context);
            return facts;
        }

        /// <summary>The seam itself: tool functions pass through their RequiresApprovalInAutonomousMode. facts null when the tool is unknown.</summary>
        private AutoCallClassification ClassifyForAuto(FunctionCall functionCall, AutoCallFacts facts,
            ApprovalInfo evaluation, AgentFunctionCallContext context, bool isComplete)
        {
            // Unknown tools are routed as Safe, so dispatch itself handles loading or the
            // unknown-tool error.
            if (!_tools.TryGetValue(functionCall?.Name ?? String.Empty, out var tool))
            {
                return new AutoCallClassification
                {
                    Route = AutoCallRoute.Safe,
                    Evaluation = evaluation,
                    Reason = "The tool is not loaded yet; dispatch loads it or reports it as unknown."
                };
            }
            if (facts == null)
            {
                // Without facts, the function's autonomous-approval flag and the MCP requirement
                // are not passed, and the category is None.
                return AutoApprovalPolicy.Classify(evaluation, isComplete, false, AutoCallCategory.None, false);
            }
            // The evaluation is stored on the facts before the category rules read them.
            facts.Evaluation = evaluation;
            return AutoApprovalPolicy.Classify(evaluation, isComplete,
                tool.Function.RequiresApprovalInAutonomousMode,
                AutoCallCategoryRules.Resolve(facts),
                context?.McpPolicy?.RequiresApprovalForFunction(tool.Function.FunctionName) ?? false);
        }

        /// <summary>
        /// The approval request for a call that auto mode hands to a person, built from the classification's evaluation.
        /// </summary>
        public static ApprovalInfo DescribeAutoHandoff(AutoCallClassification classification, string reason = null)
        {
            // For example, with no reason and a classification reason "Edits a protected field",
            // that reason becomes the summary. A blank risk level becomes "medium".
            var evaluation = classification?.Evaluation;
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = FirstNonEmpty(reason, classification?.Reason, evaluation?.Summary,
                    "This action is waiting for your approval."),
                RiskLevel = String.IsNullOrWhiteSpace(evaluation?.RiskLevel) ? "medium" : evaluation.RiskLevel,
                AllowableScope = evaluation?.AllowableScope,
                Details = evaluation?.Details,
                Source = "auto"
            };
        }

        /// <summary>
        /// Returns the first non-blank value, or null when every value is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) =>
            values.FirstOrDefault(value => !String.IsNullOrWhiteSpace(value));

        /// <summary>
        /// The registered function for a tool as it was called - built-in, configured MCP, or a generated one.
        /// </summary>
        public IAgentFunction GetFunction(string toolName)
        {
            // Blank names give null instead of a dictionary lookup.
            if (string.IsNullOrWhiteSpace(toolName))
            {
                return null;
            }

            return _tools.TryGetValue(toolName, out var tool) ? tool.Function : null;
        }

        /// <summary>A reason, when a tool on the same profile's menu but not loaded may not be offered here - it proxies another server, or the grant denies it.</summary>
        private string GetMcpDenialForMenuTool(AgentProfile profile, string requestedName, McpExecutionPolicy policy)
        {
            // Only the profile's on-demand menu is searched, matching either the raw key or its
            // sanitized form.
            foreach (var entry in profile.GetOnDemandToolsByName())
            {
                if (string.Equals(entry.Key, requestedName, StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(ModelToolNameHelper.Sanitize(entry.Key), requestedName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // A menu entry whose function name is not a built-in is treated as a tool that
                    // proxies another server.
                    if (!_functionsByName.TryGetValue(entry.Value.ToolFunctionName ?? String.Empty, out var menuFunction))
                    {
                        return "Tools that proxy other MCP servers are not exposed over MCP.";
                    }
                    // A built-in menu function is judged by the grant exactly as a registered one
                    // would be.
                    return policy.GetDenialReason(menuFunction, IsJavaScriptToolConfig(entry.Value.ToolConfig));
                }
            }
            // null when no menu entry matches, and the auto-load then proceeds.
            return null;
        }
        
        /// <summary>
        /// Creates a user switcher object for tool execution impersonation.
        /// When shouldImpersonate is true, switches to the target user.
        /// </summary>
        private static IDisposable CreateUserSwitcher(string accountName, bool shouldImpersonate)
        {
            // No switch needed means a null disposable, which the caller's using block accepts.
            if (!shouldImpersonate)
            {
                return null;
            }

            // An impersonation with no account name is an error, not a silent run as the ambient
            // user.
            if (string.IsNullOrWhiteSpace(accountName))
            {
                throw new InvalidOperationException("The account could not be resolved: no account name.");
            }

            return ContentSubjects.ImpersonateAccount(accountName);
        }

        private static ToolCallResult CreateLoadedRetryResult(string toolName, string detail)
        {
            // The detail is appended after the instruction, ending with a period. For example "...
            // call it again then. argument validation failed: x.".
            return new ToolCallResult
            {
                Error = $"Tool '{toolName}' was available but not loaded. It has now been loaded and will be callable in the next model turn - call it again then. {detail}."
            };
        }

        /// <summary>
        /// Evaluates the approval status for a tool call.
        /// </summary>
        public ApprovalInfo GetApprovalInfo(FunctionCall functionCall, AgentFunctionCallContext context, bool isComplete)
        {
            // Carried approvals are evaluated but the carrier is discarded, so this never consumes
            // one.
            return EvaluateApproval(functionCall, context, isComplete, out _);
        }

        /// <summary>
        /// Evaluates the approval status for a tool function.
        /// </summary>
        /// <param name="carriedBy">
        /// Who approved the same action before it was refused for want of a read, when that approval is carried to
        /// this call; otherwise null.
        /// </param>
        private ApprovalInfo EvaluateApproval(FunctionCall functionCall, AgentFunctionCallContext context, bool isComplete, out string carriedBy)
        {
            // carriedBy starts null, so every early return reports no carrier.
            carriedBy = null;
            var approvalInfo = EvaluateOwnApproval(functionCall, context, isComplete);

            // Only a complete call that requires approval, outside MCP, can have an approval carried to it.
            if (approvalInfo?.Status != ApprovalStatus.Required || !isComplete || context?.McpPolicy != null ||
                !_tools.TryGetValue(functionCall.Name, out var tool))
            {
                // Incomplete, MCP, unknown or non-required evaluations are returned as they are.
                return approvalInfo;
            }

            // Looked up by function name and raw arguments, the same key
            // CarryApprovalOverARefusedRead stores under.
            var approver = AgentRevisionLedger.Shared.For(context?.Agent?.Id, context?.Agent?.ParentAgentId)?.ApprovalCarriedFor(tool.Function.FunctionName, functionCall.Arguments);
            if (String.IsNullOrWhiteSpace(approver))
            {
                return approvalInfo;
            }

            carriedBy = approver;
            // A carried approval turns the requirement into NotRequired, with a summary naming the
            // approver.
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired,
                Summary = "Approved by " + approver + " before it was refused for want of a read; the same action, read again."
            };
        }

        /// <summary>
        /// Evaluation of the call's own authorization, without a carried approval.
        /// </summary>
        private ApprovalInfo EvaluateOwnApproval(FunctionCall functionCall, AgentFunctionCallContext context, bool isComplete)
        {
            // Unknown tools fail the evaluation instead of passing it.
            if (!_tools.TryGetValue(functionCall.Name, out var tool))
            {
                return new ApprovalInfo { Status = ApprovalStatus.Failed, Summary = "Unknown tool: " + functionCall.Name };
            }

            // Incomplete calls wait for their arguments, except for edit-fields and add-component, which evaluate them themselves.
            if (!isComplete && tool.Function.FunctionName != "edit-fields" && tool.Function.FunctionName != "add-component")
            {
                // Pending makes the gate defer the call until its arguments are complete.
                return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };
            }

            // An MCP grant may ask for approval before every change.
            if (context?.McpPolicy?.RequiresApprovalForFunction(tool.Function.FunctionName) ?? false)
            {
                // The grant's requirement takes precedence over the function's own evaluation.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "The MCP grant asks for approval before every change: " + tool.Function.FunctionName,
                    RiskLevel = "medium"
                };
            }

            try
            {
                // The function evaluates with its own configuration in ToolItem.
                context.ToolItem = tool.ToolConfig;
                var approval = ApprovalInfoAsPerson(tool.Function, functionCall, context, isComplete);
                // No result is reported as a failed check, never as "no approval needed".
                if (approval == null)
                {
                    _traceLog.Warn<AgentFunctions>($"[GetApprovalInfo] {tool.Function.FunctionName} returned no approval result.");
                    // The failure names the tool as it was called.
                    return new ApprovalInfo { Status = ApprovalStatus.Failed, Summary = "The approval check of " + functionCall.Name + " returned no result." };
                }
                return approval;
            }
            catch (Exception ex)
            {
                _traceLog.Error<AgentFunctions>($"[GetApprovalInfo] Exception: {ex.Message}");
                // An exception becomes a Failed evaluation with its message, so the gate does not
                // treat it as approved.
                return new ApprovalInfo { Status = ApprovalStatus.Failed, Summary = "The approval check of " + functionCall.Name + " failed: " + ex.Message };
            }
        }

        /// <summary>Evaluation is a store read and answers to the agent's access like any other.</summary>
        private static ApprovalInfo ApprovalInfoAsPerson(IAgentFunction function, FunctionCall functionCall, AgentFunctionCallContext context, bool isComplete)
        {
            // The same person as at execution evaluates, so approval reads are limited by the same
            // access.
            var person = ToolPersonOf(AgentToolExecutionIdentity.Resolve(context));
            // Task.Run plus GetResult blocks the caller until the routed, prefetched evaluation
            // finishes.
            return Task.Run(() => PersonReadRoute.RunAsync(person, ContractAgentReads.Stores,
                // One batched lookup for whatever sharing names the arguments give, instead of a round trip per item.
                () => PersonReadPrefetch.RunAsync("agent approval " + functionCall.Name,
                    ContentPrefetchNames.FromJson(functionCall.Arguments, 256, PersonReadPrefetch.EditorWireNotItemSuffixes), ContractAgentReads.Stores,
                    () => Task.FromResult(function.GetApprovalInfo(functionCall.Arguments, context, isComplete)))))
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks if a tool requires approval in autonomous mode.
        /// </summary>
        public bool RequiresApprovalInAutonomousMode(string toolName)
        {
            // False for blank or unregistered names.
            return !string.IsNullOrWhiteSpace(toolName) && _tools.TryGetValue(toolName, out var tool)
                && tool.Function.RequiresApprovalInAutonomousMode;
        }

        /// <summary>
        /// Whether the named tool is a dialog tool.
        /// </summary>
        public bool IsDialogTool(string toolName)
        {
            // True only when the registered function is an AgentDialogFunction.
            return !string.IsNullOrWhiteSpace(toolName) && _tools.TryGetValue(toolName, out var tool)
                && tool.Function is AgentDialogFunction;
        }

        /// <summary>
        /// True when the named tool allows streaming execution.
        /// </summary>
        public bool AllowsStreamingExecution(string toolName)
        {
            // False for blank or unregistered names, otherwise the function's own flag.
            return !string.IsNullOrWhiteSpace(toolName) && _tools.TryGetValue(toolName, out var tool)
                && tool.Function.AllowStreamingExecution;
        }

        /// <summary>True when a tool configuration is a configured JavaScript tool, identified by its template.</summary>
        internal static bool IsJavaScriptToolConfig(AgentToolConfig tool) =>
            tool != null && tool.TemplateId == Guid.Parse("9824e63b-b319-467b-be47-604b111f626f");

        /// <summary>
        /// Gets parameter schemas for all registered tools.
        ///
        /// These parameters are used by the AI to construct tool calls
        /// and must be correct for execution to succeed.
        /// </summary>
        public override async Task<List<GptFunction>> GetFunctions(FunctionCallContext functionCallContext)
        {
            // A non-agent context yields null here, and the grant check is then skipped.
            var context = functionCallContext as AgentFunctionCallContext;
            var functions = new List<GptFunction>();
            foreach (var (toolName, (function, toolItem)) in _tools)
            {
                // A tool the MCP grant excludes is not offered; the grant is checked again at execution.
                if (context?.McpPolicy?.GetDenialReason(function, IsJavaScriptToolConfig(toolItem)) != null)
                {
                    continue;
                }
                // Each function reads its schema with its own configuration in ToolItem.
                context.ToolItem = toolItem;
                var parameters = await function.GetParametersAsync(context);
                // The display name falls back from the registered name to the label, then the
                // configuration key, then the tool name.
                var displayName = _displayNamesByToolName.TryGetValue(toolName, out var name) ? name : toolItem?.Label ?? toolItem?.Key ?? toolName;
                // A configured description wins. A configured JavaScript tool without one gets a
                // generated text naming it, and any other tool gets the resolver's description.
                var description = !string.IsNullOrWhiteSpace(toolItem?.Description)
                    ? toolItem.Description
                    : function.FunctionName.Equals("execute-javascript", StringComparison.InvariantCultureIgnoreCase) && IsJavaScriptToolConfig(toolItem)
                        ? "Runs the configured JavaScript tool '" + displayName + "' according to its schema."
                        : ToolDescriptionResolver.Resolve(toolItem, function);

                // The model sees the tool under its registered name, the same key execution looks
                // up.
                functions.Add(new GptFunction
                {
                    name = toolName,
                    description = description,
                    parameters = parameters
                });
            }

            return functions;
        }

        /// <summary>
        /// Normalizes a loginName string to an account name.
        /// </summary>
        /// <param name="userName">The user name, loginName, or session string to normalize.</param>
        /// <returns>The normalized account name, or null if the input was null/empty.</returns>
        private static string NormalizeAccountName(string userName)
        {
            // Delegates to the impersonation policy so every name here is normalized the same way.
            return AccountImpersonationPolicy.NormalizeUserName(userName);
        }

        private static string ResolveTargetAccountName(string explicitlyImpersonatedUserName, string executionUserId)
        {
            // An explicit impersonation is normalized and then qualified, and it wins over the
            // execution user.
            var explicitAccount = NormalizeAccountName(explicitlyImpersonatedUserName);
            if (!string.IsNullOrWhiteSpace(explicitAccount))
            {
                return AccountNames.Qualify(explicitAccount);
            }

            // Without an explicit impersonation, the execution user id is only normalized, not
            // qualified.
            return NormalizeAccountName(executionUserId);
        }
    }
}
