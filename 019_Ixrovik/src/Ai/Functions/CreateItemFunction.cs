/*
 * Exposes item creation in the Sitecore master database as the agent tool "create-item".
 * GetParametersAsync describes the JSON arguments the model must send. ExecuteAsync parses and
 * checks those arguments, resolves the parent and template, and hands creation to the injected
 * EditService. It then registers the new item in the agent context and returns a message plus a
 * JSON summary. GetApprovalInfo reads the same CreateItemArgs shape to decide whether a supervised
 * session must approve the call, and skips approval when the parent lies inside the agent's write
 * scope.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Utils;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
	public class CreateItemFunction : BaseAgentFunction
	{
		/// <summary>
		/// Passed to AddItemToContextAsync after a successful create, so the new item can be
		/// recorded for the agent.
		/// </summary>
		private readonly IAgentRepository _agentRepository;
		private readonly EditService _editService;

		public CreateItemFunction(
			IAgentRepository agentRepository,
			EditService editService,
			ITraceLog traceLog,
			Ixrovik.Agents.Allowances.IOperationAllowanceStore allowanceStore = null)
			: base(traceLog, allowanceStore)
		{
			_agentRepository = agentRepository;
			_editService = editService;
		}

		public override string FunctionName => "create-item";
		public override string Description => "Creates a new item in Sitecore under the specified parent with the given template and name";
		public override string DefaultFolderName => "Content";

		/// <summary>
		/// Only parentItemId, templateId and name are required. The name description comes from the
		/// validation helper, so the model sees the same naming rules that apply to items.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["parentItemId"] = new GptFunctionParameter
					{
						type = "string",
						description = "The ID (GUID) or path (e.g. /sitecore/content/Home) of the parent item under which to create the new item"
					},
					["templateId"] = new GptFunctionParameter
					{
						type = "string",
						description = "The ID (GUID) of the template to use for the new item. Use get-insertoptions to get valid template IDs."
					},
					["name"] = new GptFunctionParameter
					{
						type = "string",
						description = SitecoreItemNameValidationHelper.BuildParameterDescription("The name for the new item.")
					},
					["itemId"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional ID (GUID) to use for the new item. If not specified, a new ID will be generated automatically."
					}
				},
				required = new List<string> { "parentItemId", "templateId", "name" }
			});
		}

		public override async Task<Models.ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
		{
			// Streaming calls arrive in fragments, so nothing runs and null is returned until the
			// arguments are complete.
			if (!isComplete)
			{
				return null;
			}

			// Blank arguments also give null rather than an error result.
			if (string.IsNullOrWhiteSpace(args))
			{
				return null;
			}

			CreateItemArgs createItemArgs;
			try
			{
				// Malformed JSON becomes an error result that carries the serializer's message,
				// instead of an exception.
				createItemArgs = JsonConvert.DeserializeObject<CreateItemArgs>(args);
			}
			catch (Exception ex)
			{
				return new Models.ToolCallResult { Error = ex.Message };
			}

			var parentItemId = createItemArgs.ParentItemId;
			var templateId = createItemArgs.TemplateId;
			var name = createItemArgs.Name;
			var itemId = createItemArgs.ItemId;

			// All three required values are rejected when they are whitespace-only, not just when
			// they are absent.
			if (string.IsNullOrWhiteSpace(parentItemId) || string.IsNullOrWhiteSpace(templateId) || string.IsNullOrWhiteSpace(name))
				return new Models.ToolCallResult { Error = "Parent item ID/path, template ID, and name are all required" };

			ID templateIdObj;
			// Only the template must be an ID up front; the parent may be a path and is resolved
			// later by GetItemByIdOrPath.
			if (!ID.TryParse(templateId, out templateIdObj))
				return new Models.ToolCallResult { Error = "Invalid template ID format" };

			Guid? customItemId = null;
			// A blank itemId counts as not given. A non-GUID value is refused before the database
			// is touched, so a bad ID never reaches EditService.
			if (!string.IsNullOrWhiteSpace(itemId))
			{
				Guid parsedItemId;
				if (Guid.TryParse(itemId, out parsedItemId))
				{
					customItemId = parsedItemId;
				}
				else
				{
					return new Models.ToolCallResult { Error = $"Invalid itemId format: '{itemId}'. Must be a valid GUID." };
				}
			}

			try
			{
				var database = Factory.GetDatabase("master");
				var parentItem = GetItemByIdOrPath(database, parentItemId);
				if (parentItem == null)
				{
					return new Models.ToolCallResult { Error = $"Parent item not found: {parentItemId}" };
				}

				var parentId = parentItem.ID;
				// The template is looked up before creation so that an unknown ID gives a clear
				// error instead of a failure inside EditService.
				var template = database.GetTemplate(templateIdObj);
				if (template == null)
					return new Models.ToolCallResult { Error = "Template not found" };

				// Use EditService to create the item
				var newItem = await _editService.CreateItemAsync(
					parentId.Guid,
					templateIdObj.Guid,
					name,
					context?.Session,
					user ?? context?.Session?.User,
					new ItemDescriptor(parentItem),
					callId,
					context?.CurrentToolCall?.ToolCallId,
					operationId: null,
					customItemId: customItemId);

				// addToContext is true so later tool calls in the session can refer to the item
				// just created.
				await AddItemToContextAsync(context, newItem, _agentRepository, addToContext: true, toolName: "create-item");

				return new Models.ToolCallResult
				{
					Message = $"Item '{name}' created successfully with ID: {newItem.ID.Guid}",
					Json = JsonConvert.SerializeObject(new CreateItemResult
					{
						Id = newItem.ID.Guid,
						Name = newItem.Name,
						Path = newItem.Paths.Path,
						TemplateId = newItem.TemplateID.Guid,
						TemplateName = newItem.TemplateName
					})
				};
			}
			catch (Exception ex)
			{
				// Any failure during lookup, creation or context registration is logged and
				// reported as an error result, not rethrown.
				TraceLog.Error<CreateItemFunction>("Error creating item", ex);
				return new Models.ToolCallResult { Error = $"Failed to create item: {ex.Message}" };
			}
		}

		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			// Outside supervised mode, and also when there is no context, no approval is needed.
			if (context?.IsSupervisedMode != true)
			{
				return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
			}

			// While arguments are still streaming, approval stays Pending because the parent
			// cannot be judged yet.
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
				var createItemArgs = ParseFunctionArgs<CreateItemArgs>(args);
				// Unusable arguments still require approval, with a generic summary.
				if (createItemArgs == null ||
				    string.IsNullOrWhiteSpace(createItemArgs.ParentItemId) ||
				    string.IsNullOrWhiteSpace(createItemArgs.TemplateId) ||
				    string.IsNullOrWhiteSpace(createItemArgs.Name))
				{
					return new ApprovalInfo
					{
						Status = ApprovalStatus.Required,
						Summary = "This will create a new item in the content tree (required parameters missing).",
						RiskLevel = "medium"
					};
				}

				var name = createItemArgs.Name ?? "new item";
				string path = null;
				// A failed parent lookup only costs the full path in the summary; approval is
				// still required.
				try
				{
					var db = Sitecore.Data.Database.GetDatabase("master");
					var parent = GetItemByIdOrPath(db, createItemArgs.ParentItemId);
					if (parent != null)
					{
						// The summary path joins the parent path and the new name, e.g.
						// "/sitecore/content/Home" and "About" give
						// "/sitecore/content/Home/About".
						path = (parent.Paths?.Path ?? parent.Name) + "/" + name;
						// A parent inside the agent's "create" write scope lets the call run
						// without asking.
						if (IsInAgentWriteScope(context, parent.ID.Guid.ToString(), db, "create"))
						{
							return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
						}
					}
				}
				catch
				{
					// If we can't resolve the parent, default to concise summary
				}

				return new ApprovalInfo
				{
					Status = ApprovalStatus.Required,
					Summary = $"This will create a new item at '{path ?? name}' in the content tree.",
					RiskLevel = "medium"
				};
			}
			catch
			{
				// If args can't be parsed, default to concise summary
				return new ApprovalInfo
				{
					Status = ApprovalStatus.Required,
					Summary = $"This will create a new item in the content tree.",
					RiskLevel = "medium"
				};
			}
		}

		/// <summary>
		/// The JSON property names match the parameter names declared in GetParametersAsync, so the
		/// schema and the parser must change together.
		/// </summary>
		public class CreateItemArgs
		{
			[JsonProperty("parentItemId")]
			public string ParentItemId { get; set; }

			[JsonProperty("templateId")]
			public string TemplateId { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }
			
			[JsonProperty("itemId")]
			public string ItemId { get; set; }
		}
	}
}
