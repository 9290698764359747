/*
 * Dispatches an agent's tool calls by name to registered IAgentFunction implementations, falling
 * back to MCP-generated functions for tools with no matching registered function. The constructor
 * builds one name-keyed table that every other method reads. ExecuteFunction resolves the identity
 * the tool runs as, switches the Sitecore user when it differs, and in supervised mode checks
 * approval before delegating. GetApprovalInfo is also called on its own to evaluate a call without
 * running it. GetFunctions publishes the same keys as the model-facing function list, and
 * AgentFunctionsFactory assembles instances from the service container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Sitecore.Data.Items;
using Ixrovik.Models;
using Sitecore.Security.Accounts;
using Ixrovik.Ai.Models;
using Ixrovik.Ai.Mcp;
using StringExtensions = Ixrovik.Constants.StringExtensions;
using Sitecore.Common;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Agents;

namespace Ixrovik.Ai.Functions
{
	public class AgentFunctions : EditFunctions
	{
		// Tool lookup: toolName -> (function, toolItem)
		private readonly Dictionary<string, (IAgentFunction function, Item toolItem)> _tools;
		/// <summary>
		/// Keyed by the safe tool name, like _tools; holds the tool item's DisplayName, or the
		/// original tool key when that is blank.
		/// </summary>
		private readonly Dictionary<string, string> _displayNamesByToolName;
		private readonly ITraceLog _traceLog;

		// Optional injected service for in-memory approval check (supervised mode)
		private readonly IInMemoryApprovalService? _inMemoryApprovalService;
		/// <summary>
		/// Read only by the constructor, to build MCP functions for unmatched tools.
		/// </summary>
		private readonly McpService _mcpService;

		/// <summary>
		/// Throws on null tools or mcpService. A duplicate FunctionName among allFunctions
		/// (compared case-insensitively) makes ToDictionary throw.
		/// </summary>
		public AgentFunctions(
			ITraceLog traceLog,
			IEnumerable<IAgentFunction> allFunctions,
			Dictionary<string, (string functionName, Item toolItem)> tools,
			McpService mcpService,
			IInMemoryApprovalService? inMemoryApprovalService = null)
		{
			_traceLog = traceLog;
			_mcpService = mcpService ?? throw new ArgumentNullException(nameof(mcpService));
			_inMemoryApprovalService = inMemoryApprovalService;
			if (tools == null)
				throw new ArgumentNullException(nameof(tools), "tools cannot be null. Pass an empty dictionary if no tools exist.");

			// Build lookup of all registered IAgentFunction instances by function name
			var functionsById = allFunctions.ToDictionary(f => f.FunctionName, StringComparer.InvariantCultureIgnoreCase);

			// Map tool items to their function implementations
			_tools = new Dictionary<string, (IAgentFunction, Item)>(StringComparer.InvariantCultureIgnoreCase);
			_displayNamesByToolName = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			foreach (KeyValuePair<string, (string functionName, Item toolItem)> kvp in tools)
			{
				string toolName = kvp.Key;
				(string functionName, Item toolItem) = kvp.Value;

				// Receives a fresh copy of the keys registered so far. If the returned name
				// already exists, Add below throws: outside the try in the registered-function
				// branch, and caught as a warning in the MCP branch.
				string safeToolName = ModelToolNameHelper.CreateSafeToolName(
					toolName,
					toolItem,
					new HashSet<string>(_tools.Keys, StringComparer.InvariantCultureIgnoreCase));
				string displayName = !string.IsNullOrWhiteSpace(toolItem?.DisplayName)
					? toolItem.DisplayName
					: toolName;

				if (functionsById.TryGetValue(functionName, out IAgentFunction function))
				{
					_tools.Add(safeToolName, (function, toolItem));
					_displayNamesByToolName[safeToolName] = displayName;
				}
				else
				{
					// Fall back: treat as MCP tool if no registered function with this name
					try
					{
						// Any tool whose functionName matches no registered function is built as
						// an MCP function from its item. If generation throws, the tool is left
						// out and only the warning below records it.
						McpFunction mcpTool = _mcpService.GenerateMcpFunction(toolItem);
						_tools.Add(safeToolName, (mcpTool, toolItem));
						_displayNamesByToolName[safeToolName] = displayName;
					}
					catch (Exception)
					{
						traceLog.Warn<AgentFunctions>($"Tool '{toolName}' references unknown function '{functionName}'. Tool will be unavailable.");
					}
				}
			}
		}

		// SetToolCallDescription delegates to the per-function implementation
		public override async Task SetToolCallDescription(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
		{
			// Unknown names get their raw name as display name. Known tools get ToolItem set
			// first, so the function's description logic can read this tool's item.
			if (_tools.TryGetValue(extendedToolCall.Function.Name, out (IAgentFunction function, Item toolItem) tool))
			{
				if (context is AgentFunctionCallContext agentContext)
				{
					agentContext.ToolItem = tool.toolItem;
				}
				await tool.function.SetToolCallDescriptionAsync(extendedToolCall, isComplete, context);

				// The configured display name only fills in when the function left DisplayName
				// blank.
				if (string.IsNullOrWhiteSpace(extendedToolCall.DisplayName) &&
					_displayNamesByToolName.TryGetValue(extendedToolCall.Function.Name, out string displayName))
				{
					extendedToolCall.DisplayName = displayName;
				}
			}
			else
			{
				// Fallback: use function name as description if tool not found
				extendedToolCall.DisplayName = extendedToolCall.Function.Name;
			}
		}

		// ExecuteFunction delegates to custom IAgentFunction implementations
		public override async Task<ToolCallResult> ExecuteFunction(FunctionCall functionCall, string callId, bool isComplete, FunctionCallContext functionCallContext)
		{
			// A direct cast outside the try, so a context of another type throws to the caller
			// instead of becoming a ToolCallResult.
			var context = (AgentFunctionCallContext)functionCallContext;
			var executionIdentity = ExecutionIdentityResolver.ResolveToolExecutionIdentity(
				context?.ImpersonatedUserName,
				context?.Agent?.UserId,
				context?.Agent?.UserDisplayName,
				context?.Session?.User?.Name,
				context?.Session?.User?.FullName);
			// Name falls back to the session user's name when the resolved identity has no UserId.
			var executionUser = new Operations.User
			{
				Name = executionIdentity.UserId ?? context?.Session?.User?.Name,
				Ai = true,
				AgentId = context.Agent?.Id.ToString(),
				FullName = executionIdentity.UserDisplayName
			};

			// Nested calls made by a tool re-enter this method, so they get the same lookup, user
			// switching and approval checks.
			context!.ToolExecutor = (nestedCall, nestedCallId, nestedIsComplete, nestedContext) =>
				this.ExecuteFunction(nestedCall, nestedCallId, nestedIsComplete, nestedContext);

			// Set before the lookup, so even an unknown-tool call leaves the list populated.
			context.AvailableToolNames = _tools.Keys.ToList();

			if (!_tools.TryGetValue(functionCall.Name, out var tool))
			{
				_traceLog.Error<AgentFunctions>($"Unknown tool: {functionCall.Name}");
				return new ToolCallResult { Error = $"Unknown tool: {functionCall.Name}" };
			}

			// Both sides are normalized before comparing: "editor" becomes "sitecore\editor",
			// while "extranet\editor" is kept as is.
			var currentSitecoreUser = AgentFunctions.NormalizeSitecoreUserName(
				context?.Session?.SitecoreUserName
				?? context?.Session?.User?.Name);
			var toolSitecoreUser = AgentFunctions.NormalizeSitecoreUserName(executionIdentity.SitecoreUserName);
			// A switch happens only when the tool identity has a non-blank user that differs,
			// ignoring case, from the session's user.
			var shouldSwitch = !string.IsNullOrWhiteSpace(toolSitecoreUser) &&
				!string.Equals(toolSitecoreUser, currentSitecoreUser, StringComparison.OrdinalIgnoreCase);
			UserSwitcher? switcher = null;
			try
			{
				context.ToolItem = tool.toolItem;

				// An existing impersonation is kept; the tool identity is only recorded when none
				// was set.
				if (string.IsNullOrWhiteSpace(context?.ImpersonatedUserName) && shouldSwitch)
				{
					context.ImpersonatedUserName = executionIdentity.UserId;
				}

				if (shouldSwitch)
				{
					// Created inside the try, so the finally restores the user on every exit,
					// including approval early returns.
					switcher = new UserSwitcher(toolSitecoreUser!, true);
				}

				// Approval is checked only in supervised mode and only when no approver is
				// recorded yet.
				if (context.IsSupervisedMode && context.CurrentToolCall?.ApprovalBy == null)
				{
					// Check the in-memory approval store first.
					if (_inMemoryApprovalService != null && context.Agent != null
						&& !string.IsNullOrEmpty(callId))
					{
						// In-memory entries are keyed by agent id and call id. An approved entry
						// records its approver, creating CurrentToolCall if needed, so the check
						// below is skipped and the tool runs.
						if (_inMemoryApprovalService.TryGetInMemoryApproval(context.Agent.Id, callId, out var entry))
						{
							if (entry!.IsApproved)
							{
								if (context.CurrentToolCall == null)
								{
									context.CurrentToolCall = new AgentToolCall { ToolCallId = callId, ApprovalBy = entry.ApprovedBy };
								}
								else
								{
									context.CurrentToolCall.ApprovalBy = entry.ApprovedBy;
								}
							}
							else
							{
								// A rejected entry ends the call without executing, using the
								// stored reason or a default one.
								return new ToolCallResult
								{
									Error = $"Write rejected: {entry.RejectedReason ?? "Tool call was rejected"}"
								};
							}
						}
						// else: no in-memory entry; fall through to normal approval flow below.
					}

					if (context.CurrentToolCall?.ApprovalBy == null)
					{
						// Null, from an unknown tool or a failing evaluator, counts as Required.
						var approvalInfo = GetApprovalInfo(functionCall, context, isComplete)
							?? new ApprovalInfo { Status = ApprovalStatus.Required };
						var approvalStatus = approvalInfo.Status;

						// Supervised mode: if approval evaluation is pending (args incomplete), defer tool execution
						if (approvalStatus == ApprovalStatus.Pending)
						{
							// While arguments are still streaming, a pending evaluation defers the
							// call. Once arguments are complete, pending is treated as Required.
							if (!isComplete)
							{
								return new ToolCallResult
								{
									Error = $"Write deferred: awaiting complete parameters to evaluate approval"
								};
							}
							// At completion, treat unresolved pending as Required (conservative)
							approvalStatus = ApprovalStatus.Required;
						}

						// Supervised mode: check if approval is required and block if so
						if (approvalStatus == ApprovalStatus.Required)
						{
							var approvalSummary = !string.IsNullOrWhiteSpace(approvalInfo.Summary)
								? $"Approval required: {approvalInfo.Summary}"
								: "Approval required: This operation requires user approval before it can be executed.";

							// The error text is paired with a request the caller can present.
							// FunctionName carries the configured display name, and DisplayName
							// carries the item's own display name or the raw call name.
							return new ToolCallResult
							{
								Error = approvalSummary,
								ApprovalRequired = new ToolApprovalRequest
								{
									FunctionName = _displayNamesByToolName.TryGetValue(functionCall.Name, out var displayName)
										? displayName
										: functionCall.Name,
									DisplayName = !string.IsNullOrWhiteSpace(tool.toolItem?.DisplayName)
										? tool.toolItem.DisplayName
										: functionCall.Name,
									FunctionArguments = functionCall.Arguments,
									Approval = approvalInfo
								}
							};
						}
					}
				}

				return await tool.function.ExecuteAsync(functionCall.Arguments, callId, isComplete, context, executionUser);
			}
			catch (Exception ex)
			{
				// Any exception from approval or execution becomes an error result carrying its
				// message.
				_traceLog.Error<AgentFunctions>($"Error executing tool {functionCall.Name}: {ex.GetType().Name}: {ex.Message}");
				return new ToolCallResult { Error = $"Error executing tool: {ex.Message}" };
			}
			finally
			{
				// A dispose failure is only logged, so it cannot replace the result already
				// returned.
				if (switcher != null)
				{
					try
					{
						switcher.Dispose();
					}
					catch (Exception ex)
					{
						_traceLog.Warn<AgentFunctions>($"Failed to dispose user switcher for tool {functionCall.Name}: {ex.Message}");
					}
				}
			}

		}

		/// <summary>
		/// Get approval info for a function call without executing it.
		/// Used by JavaScript approval service to evaluate writes before execution.
		/// </summary>
		/// <param name="functionCall">Function call with name and arguments</param>
		/// <param name="context">Function call context</param>
		/// <param name="isComplete">Whether arguments are complete</param>
		/// <returns>Approval info, or null if tool not found</returns>
		public ApprovalInfo? GetApprovalInfo(FunctionCall functionCall, AgentFunctionCallContext context, bool isComplete)
		{
			// Null lets callers tell an unknown tool apart from a NotRequired result.
			if (!_tools.TryGetValue(functionCall.Name, out var tool))
			{
				return null;
			}

			// Allow edit-field and add-component through even when arguments are still streaming.
			// Evaluators must handle partial/empty arguments gracefully.
			if (!isComplete
				&& tool.function.FunctionName != "edit-field"
				&& tool.function.FunctionName != "add-component")
			{
				// Incomplete arguments give Pending, except for functions named edit-field or
				// add-component. The check uses the function's own name, compared
				// case-sensitively, not the tool key.
				return new ApprovalInfo
				{
					Status = ApprovalStatus.Pending,
					Summary = "Awaiting arguments to evaluate approval"
				};
			}

			try
			{
				// ToolItem is set so the evaluator sees this tool's item.
				context.ToolItem = tool.toolItem;
				var info = tool.function.GetApprovalInfo(functionCall.Arguments, context, isComplete);
				// A function that returns no info is treated as needing no approval.
				if (info == null)
				{
					info = new ApprovalInfo { Status = ApprovalStatus.NotRequired };
				}

				return info;
			}
			catch (Exception ex)
			{
				// Errors give null, which ExecuteFunction in turn treats as Required.
				_traceLog.Error<AgentFunctions>($"[GetApprovalInfo] Exception: {ex.Message}");
				return null;
			}
		}

		/// <summary>
		/// True only for a registered tool whose function is an AgentDialogFunction; blank or
		/// unknown names give false.
		/// </summary>
		public bool IsDialogTool(string? toolName)
		{
			if (string.IsNullOrWhiteSpace(toolName))
				return false;

			return _tools.TryGetValue(toolName, out var tool) &&
				tool.function is AgentDialogFunction;
		}

		/// <summary>
		/// Reads the function's own AllowStreamingExecution flag; blank or unknown names give
		/// false.
		/// </summary>
		public bool AllowsStreamingExecution(string? toolName)
		{
			if (string.IsNullOrWhiteSpace(toolName))
				return false;

			return _tools.TryGetValue(toolName, out var tool) && tool.function.AllowStreamingExecution;
		}

		/// <summary>
		/// Get all available functions for this agent's tool set with descriptions resolved from tool item or function implementation
		/// </summary>
		public override async Task<List<GptFunction>> GetFunctions(FunctionCallContext functionCallContext)
		{
			// The context must be an AgentFunctionCallContext. ToolItem is overwritten for each
			// tool, so after the loop it holds the last tool's item.
			var context = functionCallContext as AgentFunctionCallContext;
			var functions = new List<GptFunction>();

			foreach (var kvp in _tools)
			{
				string toolName = kvp.Key;
				var (function, toolItem) = kvp.Value;

				context!.ToolItem = toolItem;
				var parameters = await function.GetParametersAsync(context);

				// The description comes from the item's Description field first. Next, for
				// execute-javascript on a JavaScript tool item, a sentence is generated with this
				// display name. Otherwise the function's own Description is used.
				var displayName = _displayNamesByToolName.TryGetValue(toolName, out var configuredDisplayName)
					? configuredDisplayName
					: toolItem?.DisplayName ?? toolItem?.Name ?? toolName;

				// Prefer tool item's Description field if populated, otherwise fall back to function implementation's description
				string description = !string.IsNullOrWhiteSpace(toolItem?["Description"])
					? toolItem["Description"]
					: function.FunctionName.Equals("execute-javascript", StringComparison.InvariantCultureIgnoreCase)
						&& JavaScriptToolItemHelper.IsJavaScriptToolItem(toolItem)
					? $"Runs the configured JavaScript tool '{displayName}' according to its schema."
					: function.Description;

				// The safe key is published as the name, so calls from the model match the lookup
				// in ExecuteFunction.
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
		/// Blank input gives null, which never triggers a switch. A name without a backslash gets
		/// the sitecore domain prefix.
		/// </summary>
		private static string? NormalizeSitecoreUserName(string? userName)
		{
			if (string.IsNullOrWhiteSpace(userName))
				return null;

			var trimmed = userName.Trim();
			if (trimmed.Contains("\\"))
				return trimmed;

			return $"sitecore\\{trimmed}";
		}
	}

	/// <summary>
	/// Builds AgentFunctions for a given tool set, pulling its dependencies from the service
	/// container at each Create call.
	/// </summary>
	public class AgentFunctionsFactory : IAgentFunctionsFactory
	{
		private readonly ITraceLog _traceLog;
		private readonly IServiceProvider _serviceProvider;

		public AgentFunctionsFactory(ITraceLog traceLog, IServiceProvider serviceProvider)
		{
			_traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
			_serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
		}

		public AgentFunctions Create(Dictionary<string, (string functionName, Item toolItem)> tools, IInMemoryApprovalService? inMemoryApprovalService = null)
		{
			// Resolve default-module IAgentFunction implementations from the factory's service provider.
			IEnumerable<IAgentFunction> allAgentFunctions = _serviceProvider.GetServices<IAgentFunction>();

			// Resolve McpService from the service provider
			McpService mcpService = _serviceProvider.GetRequiredService<McpService>();

			// Resolve optional IInMemoryApprovalService from service provider when none is passed in
			var resolvedApprovalService = inMemoryApprovalService ?? _serviceProvider.GetService<IInMemoryApprovalService>();

			// An explicitly passed approval service wins over the container's one. GetService
			// yields null when none is registered, while GetRequiredService throws if McpService
			// is missing.
			return new AgentFunctions(_traceLog, allAgentFunctions, tools, mcpService, resolvedApprovalService);
		}
	}
}
