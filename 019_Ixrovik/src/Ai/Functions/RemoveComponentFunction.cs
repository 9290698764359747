/*
 * Exposes a "remove-component" tool to an AI agent. It publishes the argument schema, labels the
 * tool call by how many components it names, decides whether supervised mode needs approval, and
 * runs the removal. ExecuteAsync parses the arguments strictly and then loosely, and resolves the
 * page in the master database by ID or path, language and version. It checks each ID against the
 * page's components provider and sends the valid ones to EditService as a single
 * RemoveComponentsOperation. On success it drops those IDs from the agent's in-memory context.
 * GetApprovalInfo resolves the same page and asks for approval once an existing component falls
 * outside the agent's delete scope.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.ComponentProviders;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Version = Sitecore.Data.Version;
using ID = Sitecore.Data.ID;

namespace Ixrovik.Ai.Functions
{
	public class RemoveComponentFunction : BaseAgentFunction
	{
		/// <summary>
		/// Gives the components provider for a resolved page; ExecuteAsync and GetApprovalInfo both
		/// use it to check whether an ID is a component on that page.
		/// </summary>
		private readonly ComponentsProviderFactory _componentsProviderFactory;
		/// <summary>
		/// Passed to the base helpers that update or reload the agent's context.
		/// </summary>
		private readonly IAgentRepository _agentRepository;
		private readonly EditService _editService;

		public RemoveComponentFunction(
			ComponentsProviderFactory componentsProviderFactory,
			IAgentRepository agentRepository,
			EditService editService,
			ITraceLog traceLog,
			IOperationAllowanceStore allowanceStore = null)
			: base(traceLog, allowanceStore)
		{
			_componentsProviderFactory = componentsProviderFactory;
			_agentRepository = agentRepository;
			_editService = editService;
		}

		/// <summary>
		/// Tool name the model calls. It is also passed as the context name when the context is
		/// reloaded for approval.
		/// </summary>
		public override string FunctionName => "remove-component";

		public override string Description => "Removes one or more components from the page.";

		public override string DefaultFolderName => "Components";

		/// <summary>
		/// Only itemIds is required in the schema, yet ExecuteAsync and GetApprovalInfo also accept
		/// componentIds, or a lone string in place of an array.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					{ "itemIds", new GptFunctionParameter
						{
							type = "array",
							items = new ArrayItems { type = "string" },
							description = "Array of item IDs (components) to remove. Prefer itemIds; componentIds is accepted as an alias."
						}
					},
					{ "componentIds", new GptFunctionParameter
						{
							type = "array",
							items = new ArrayItems { type = "string" },
							description = "Alias for itemIds. Prefer itemIds."
						}
					},
					{ "pageId", new GptFunctionParameter
						{
							type = "string",
							description = "Page ID (GUID) or path whose components should be removed."
						}
					},
					{ "pageLanguage", new GptFunctionParameter
						{
							type = "string",
							description = "Page language."
						}
					},
					{ "pageVersion", new GptFunctionParameter
						{
							type = "integer",
							description = "Page version number."
						}
					}
				},
				required = new List<string> { "itemIds", "pageId", "pageLanguage", "pageVersion" }
			});
		}

		public override async Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
		{
			// If parsing yields null, the display name is left as it was.
			var removeComponentArgs = ParseFunctionArgs<RemoveComponentFunctionArgs>(extendedToolCall.Function.Arguments);
			if (removeComponentArgs == null) return;

			// A non-empty itemIds wins; otherwise componentIds is counted. For example, two
			// itemIds give "Remove 2 components", one gives "Remove component", and no IDs at all
			// give "Remove 0 components".
			int componentCount = (removeComponentArgs.ItemIds?.Length ?? 0) > 0
				? removeComponentArgs.ItemIds!.Length
				: (removeComponentArgs.ComponentIds?.Length ?? 0);
			extendedToolCall.DisplayName = componentCount == 1 ? "Remove component" : $"Remove {componentCount} components";
		}

		public override async Task<ToolCallResult?> ExecuteAsync(
			string args,
			string callId,
			bool isComplete,
			AgentFunctionCallContext context,
			User user = null)
		{
			// Streaming updates with partial arguments return null, so nothing is removed until
			// the arguments are complete.
			if (!isComplete) return null;

			if (string.IsNullOrWhiteSpace(args)) return null;

			var functionArgs = ParseFunctionArgs<RemoveComponentFunctionArgs>(args);
			// The loose parse runs when strict parsing returned null or found no IDs in either
			// list. One case is an ID sent as a single string instead of an array.
			if (functionArgs == null || ((functionArgs.ItemIds == null || functionArgs.ItemIds.Length == 0) && (functionArgs.ComponentIds == null || functionArgs.ComponentIds.Length == 0)))
			{
				// Lenient fallback: try to parse loosely
				try
				{
					// Malformed JSON, or JSON that is not an object, throws here; the catch below
					// turns it into a parse error result.
					var jObj = Newtonsoft.Json.Linq.JObject.Parse(args);
					// Keeps any values the strict parse already filled and only fills the gaps.
					functionArgs = functionArgs ?? new RemoveComponentFunctionArgs();
					var itemIdsToken = jObj["itemIds"]; if (itemIdsToken != null)
					{
						// A single string becomes a one-element array; tokens of any other type
						// leave ItemIds unchanged.
						if (itemIdsToken.Type == Newtonsoft.Json.Linq.JTokenType.String) functionArgs.ItemIds = new[] { itemIdsToken.ToString() };
						else if (itemIdsToken.Type == Newtonsoft.Json.Linq.JTokenType.Array) functionArgs.ItemIds = itemIdsToken.ToObject<string[]>();
					}
					// componentIds is read only when itemIds gave nothing, so itemIds always takes
					// precedence.
					if ((functionArgs.ItemIds == null || functionArgs.ItemIds.Length == 0))
					{
						var componentIdsToken = jObj["componentIds"]; if (componentIdsToken != null)
						{
							if (componentIdsToken.Type == Newtonsoft.Json.Linq.JTokenType.String) functionArgs.ComponentIds = new[] { componentIdsToken.ToString() };
							else if (componentIdsToken.Type == Newtonsoft.Json.Linq.JTokenType.Array) functionArgs.ComponentIds = componentIdsToken.ToObject<string[]>();
						}
					}
					functionArgs.PageId = functionArgs.PageId ?? jObj["pageId"]?.ToString();
					functionArgs.PageLanguage = functionArgs.PageLanguage ?? jObj["pageLanguage"]?.ToString();
					// A PageVersion of 0 means unset. If TryParse fails, pv stays 0, so "3" gives
					// version 3 while "abc" gives 0, which later means the latest version.
					if (functionArgs.PageVersion == 0 && jObj["pageVersion"] != null)
					{
						int pv; int.TryParse(jObj["pageVersion"].ToString(), out pv); functionArgs.PageVersion = pv;
					}
				}
				catch (Exception)
				{
					return new ToolCallResult { Error = "Failed to parse function arguments" };
				}
			}

			if (functionArgs == null) return new ToolCallResult { Error = "Failed to parse function arguments" };

			// Same precedence as the loose parse: a non-empty itemIds list is used and
			// componentIds is ignored.
			var ids = (functionArgs.ItemIds != null && functionArgs.ItemIds.Length > 0) ? functionArgs.ItemIds : functionArgs.ComponentIds;
			if (ids == null || ids.Length == 0) return new ToolCallResult { Error = "No item/component IDs provided" };
			// pageVersion is not checked here even though the schema requires it, because 0 falls
			// back to the latest version below.
			if (string.IsNullOrEmpty(functionArgs.PageId)) return new ToolCallResult { Error = "PageId is required" };
			if (string.IsNullOrEmpty(functionArgs.PageLanguage)) return new ToolCallResult { Error = "PageLanguage is required" };

			// Pages are always resolved from the master database.
			var database = Factory.GetDatabase("master");
			var language = Language.Parse(functionArgs.PageLanguage);
			// For example, pageVersion 2 selects version 2, while 0 or a negative value selects
			// Version.Latest.
			var version = functionArgs.PageVersion > 0 ? Version.Parse(functionArgs.PageVersion) : Version.Latest;
			var targetPageItem = GetItemByIdOrPath(database, functionArgs.PageId!, language, version);
			if (targetPageItem == null) return new ToolCallResult { Error = "Page not found with the provided pageId/path, pageLanguage, and pageVersion" };

			// The provider is chosen per page item; a null factory or a null result ends the call
			// with an error.
			var componentsProvider = _componentsProviderFactory?.GetProviderForPageItem(targetPageItem);
			if (componentsProvider == null) return new ToolCallResult { Error = "Cannot create components provider for the specified page" };

			// removedCount stays 0 unless the edit operation succeeds, so a failed operation
			// reports zero removals.
			int removedCount = 0;
			var errors = new List<string>();
			var validComponentIds = new List<string>();

			// Validate + collect all valid component IDs first
			foreach (var componentId in ids)
			{
				// IDs that are not in Sitecore ID format are reported and skipped without asking
				// the provider.
				if (!ID.TryParse(componentId, out var _))
				{
					errors.Add($"Invalid component ID format: {componentId}");
					continue;
				}
				// IDs missing from the page are reported but do not stop the others. A repeated
				// valid ID is added to the list once for each time it appears.
				var component = componentsProvider.GetComponent(componentId);
				if (component == null) errors.Add($"Component not found: {componentId}");
				else validComponentIds.Add(componentId);
			}

			// With no valid IDs, no operation runs, and the result reports 0 removed along with
			// the collected errors.
			if (validComponentIds.Count > 0)
			{
				try
				{
					// All valid IDs go into one operation whose Id is the tool call ID, so they
					// succeed or fail together.
					var operation = new RemoveComponentsOperation
					{
						Id = callId,
						Type = "remove-component",
						User = user,
						MainItem = new ItemDescriptor(targetPageItem),
						ComponentIds = validComponentIds,
						ToolCallId = context?.CurrentToolCall?.ToolCallId
					};

					// A non-empty returned string is treated as the operation's error message.
					var error = await _editService.Execute(operation, context!.Session, executeInstantly: false, reinitializeExperienceEditor: true, isSimulator: false);
					if (!string.IsNullOrEmpty(error))
					{
						errors.Add(error);
					}
					else
					{
						// Counts every valid entry as listed.
						removedCount = validComponentIds.Count;

						// Update in-memory agent context to avoid stale reads
						foreach (var id in validComponentIds.Distinct(StringComparer.InvariantCultureIgnoreCase))
						{
							await RemoveComponentFromContextAsync(context, id, _agentRepository);
						}
					}
				}
				catch (Exception ex)
				{
					// Exceptions are logged and turned into an error entry instead of propagating
					// to the caller.
					TraceLog.Error<RemoveComponentFunction>("Error executing remove-components operation", ex);
					errors.Add($"Error executing remove-components: {ex.Message}");
				}
			}

			// The message always states the count and appends any errors. For example, two
			// removals plus one bad ID give "Removed 2 component(s). Errors: Invalid component ID
			// format: x".
			var message = $"Removed {removedCount} component(s).";
			if (errors.Any()) message += $" Errors: {string.Join("; ", errors)}";
			// Error is set only when nothing was removed, so a partial success still returns a
			// plain message.
			return new ToolCallResult
			{
				Message = message,
				Error = ((errors.Any() && removedCount == 0) ? "Failed to remove any components" : null)
			};
		}

		/// <summary>
		/// Outside supervised mode approval is never required. While arguments stream it stays
		/// Pending. Otherwise approval is required as soon as one component that still exists is
		/// outside the agent's delete scope.
		/// </summary>
		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			try
			{
				if (context == null || !context.IsSupervisedMode) return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
				if (!isComplete)
				{
					// Avoid parsing partial JSON; wait until args are complete
					return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate approval." };
				}
				// Falls back to an empty args object so the checks below can still run their loose
				// parse.
				var funcArgs = ParseFunctionArgs<RemoveComponentFunctionArgs>(args) ?? new RemoveComponentFunctionArgs();
				// Here ids is never null after this line; empty lists fall back to componentIds or
				// an empty array.
				string[] ids = ((funcArgs.ItemIds == null || funcArgs.ItemIds.Length == 0) ? (funcArgs.ComponentIds ?? Array.Empty<string>()) : funcArgs.ItemIds);
				// Lenient parse for complete args outside of streaming updates
				if ((ids == null || ids.Length == 0 || string.IsNullOrWhiteSpace(funcArgs.PageId) || string.IsNullOrWhiteSpace(funcArgs.PageLanguage)) && !string.IsNullOrWhiteSpace(args))
				{
					try
					{
						// This loose parse is also tried when IDs were found but pageId or
						// pageLanguage is blank.
						var jObj = Newtonsoft.Json.Linq.JObject.Parse(args);
						if (ids == null || ids.Length == 0)
						{
							// The itemIds token wins whenever it is present, even as an empty
							// array; componentIds is read only when itemIds is absent.
							var itemIdsToken = jObj["itemIds"] ?? jObj["componentIds"];
							if (itemIdsToken != null)
							{
								if (itemIdsToken.Type == Newtonsoft.Json.Linq.JTokenType.String)
								{
									ids = new[] { itemIdsToken.ToString() };
								}
								else if (itemIdsToken.Type == Newtonsoft.Json.Linq.JTokenType.Array)
								{
									ids = itemIdsToken.ToObject<string[]>();
								}
							}
						}
						funcArgs.PageId = funcArgs.PageId ?? jObj["pageId"]?.ToString();
						funcArgs.PageLanguage = funcArgs.PageLanguage ?? jObj["pageLanguage"]?.ToString();
						if (funcArgs.PageVersion == 0 && jObj["pageVersion"] != null)
						{
							// An integer token is read directly; any other token type is parsed
							// from its text, and a failed parse leaves 0.
							if (jObj["pageVersion"].Type == Newtonsoft.Json.Linq.JTokenType.Integer)
							{
								funcArgs.PageVersion = jObj["pageVersion"].ToObject<int>();
							}
							else if (int.TryParse(jObj["pageVersion"].ToString(), out var pv))
							{
								funcArgs.PageVersion = pv;
							}
						}
					}
					catch { /* ignore and fall through */ }
				}
				// When no IDs can be found, approval is required at high risk instead of assuming
				// the removal is harmless.
				if (ids == null || ids.Length == 0)
				{
					return new ApprovalInfo
					{
						Status = ApprovalStatus.Required,
						Summary = "This will remove component(s) from a page (could not determine which components).",
						RiskLevel = "high"
					};
				}
				// Reload agent context from repository to ensure we have the latest component data
				var refreshedContext = RefreshAgentContextForApproval(context, _agentRepository, FunctionName);
				if (refreshedContext != null)
				{
					TraceLog.Debug<RemoveComponentFunction>($"Reloaded agent context for approval check. Components in context: {refreshedContext.Components?.Count ?? 0}");
				}

				// Check each component individually - approval is required if AT LEAST ONE component requires approval
				bool requiresApproval = false;
				var contextComponentCount = context?.Agent?.Context?.Components?.Count ?? 0;
				TraceLog.Debug<RemoveComponentFunction>($"Checking approval for {ids.Length} component(s). Context has {contextComponentCount} component(s).");

				// Get the component provider to check if components actually exist on the page
				IComponentsProvider? componentProvider = null;
				Item? targetPageItem = null;
				Database? database = null;
				// True when the page itself lies in the agent's delete scope. In that case every
				// component that exists on it can be removed without approval.
				bool containerInWriteScope = false;
				// Any failure while resolving the page leaves the provider null. Every ID then
				// goes through the per-component scope check.
				try
				{
					if (!string.IsNullOrEmpty(funcArgs.PageId))
					{
						database = Factory.GetDatabase("master");
						// A language or version that fails to parse stays null and is passed on as
						// null to the page lookup.
						Language? language = null;
						Version? version = null;
						try
						{
							if (!string.IsNullOrEmpty(funcArgs.PageLanguage))
								language = Language.Parse(funcArgs.PageLanguage);
						}
						catch { }
						try
						{
							version = funcArgs.PageVersion > 0 ? Version.Parse(funcArgs.PageVersion) : Version.Latest;
						}
						catch { }

						targetPageItem = GetItemByIdOrPath(database, funcArgs.PageId!, language, version);
						if (targetPageItem != null)
						{
							componentProvider = _componentsProviderFactory?.GetProviderForPageItem(targetPageItem);
							// Checks the page's GUID against the delete scope using the master
							// database.
							containerInWriteScope = IsInAgentWriteScope(context, targetPageItem.ID.Guid.ToString(), database, "delete");
						}
					}
				}
				catch { componentProvider = null; }

				foreach (var id in ids)
				{
					// First check if the component actually exists in the current page (might have been deleted in this conversation)
					bool componentExists = false;
					if (componentProvider != null)
					{
						try
						{
							// A component that is already gone from the page cannot be removed
							// again, so it adds no approval need.
							var componentOnPage = componentProvider.GetComponent(id);
							if (componentOnPage == null)
							{
								// Component doesn't exist on page (was deleted) - skip this component
								TraceLog.Debug<RemoveComponentFunction>($"Component {id} no longer exists on page - skipping approval check");
								continue; // Skip this component, check next one
							}
							componentExists = true;
						}
						catch { /* ignore errors checking component existence */ }
					}

					if (componentExists && containerInWriteScope)
					{
						TraceLog.Debug<RemoveComponentFunction>($"Component {id} does not require approval because the page is inside the current delete scope");
						continue;
					}

					// Component exists on page, so check if it was created by the agent
					var inScope = IsInAgentWriteScope(context, id, null, "delete");
					TraceLog.Debug<RemoveComponentFunction>($"Component {id}: IsInAgentWriteScope={inScope}");

					if (!inScope)
					{
						requiresApproval = true;
						TraceLog.Debug<RemoveComponentFunction>($"Component {id} requires approval - not found in context or not created by agent");
						// The first out-of-scope component decides the result, so the rest are not
						// checked.
						break; // Found at least one component that requires approval, so approval is needed
					}
				}

				// Reached when every ID was skipped as missing or found in scope.
				if (!requiresApproval)
				{
					return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
				}

				// The summary counts every requested ID, including skipped ones. For example,
				// three IDs with one already gone still read "3 components".
				var count = ids.Length;
				var plural = count == 1 ? "component" : "components";
				var approvalInfo = new ApprovalInfo
				{
					Status = ApprovalStatus.Required,
					Summary = $"This will permanently delete {count} {plural} from the page.",
					RiskLevel = "high"
				};

				return approvalInfo;
			}
			catch (Exception)
			{
				// If args are incomplete, evaluate pending; if complete but invalid, require approval
				if (isComplete && (context?.IsSupervisedMode ?? false)) return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will remove component(s) from a page (could not validate arguments).", RiskLevel = "high" };
				// Any exception during an incomplete or unsupervised evaluation yields Pending
				// instead of a decision.
				return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting arguments to evaluate approval" };
			}
		}

		/// <summary>
		/// Deserialization target for the tool arguments; PageVersion defaults to 0, which both
		/// methods treat as unset.
		/// </summary>
		public class RemoveComponentFunctionArgs
		{
			[JsonProperty("itemIds")]
			public string[]? ItemIds { get; set; }

			[JsonProperty("componentIds")]
			public string[]? ComponentIds { get; set; }

			[JsonProperty("pageId")]
			public string? PageId { get; set; }

			[JsonProperty("pageLanguage")]
			public string? PageLanguage { get; set; }

			[JsonProperty("pageVersion")]
			public int PageVersion { get; set; }
		}
	}
}
