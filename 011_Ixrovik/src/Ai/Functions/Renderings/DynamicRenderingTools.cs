/*
 * Two agent tools, get-rendering and list-renderings, read dynamic renderings, and
 * DynamicRenderingToolArguments validates the JSON arguments for them and for the create and
 * update tools. Each ExecuteAsync returns null until the streamed call is complete. It then parses
 * with the matching TryParse method, finds the extension for the named store and runs the read
 * inside ToolExecutionUserScope. Finally it maps the result to a DTO serialized as the tool's
 * JSON. Parsing is layered: TryObject rejects malformed or duplicate-key JSON, OnlyProperties
 * rejects unknown names, and TryPage or TryRendering extract the identifying fields before typed
 * deserialisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.DynamicRenderings;
using Ixrovik.Operations;
using Ixrovik.Renderings;

namespace Ixrovik.Ai.Functions.Renderings
{
	/// <summary>
	/// Reads one dynamic rendering by its exact store and item id.
	/// </summary>
	public class GetRenderingFunction : BaseAgentFunction
	{
		private readonly IContentExtensions _extensions;

		public GetRenderingFunction(
			IContentExtensions extensions,
			ITraceLog traceLog,
			IOperationAllowanceStore allowanceStore = null)
			: base(traceLog, allowanceStore)
		{
			_extensions = extensions;
		}

		public override string FunctionName => "get-rendering";
		public override string Description =>
			"Reads a dynamic rendering (named by its exact store and renderingId): its server and client code, component fields, whether an administrator approved it, and the contentHash update-rendering needs. To see whether it compiles, use update-rendering with dryRun.";
		public override string DefaultFolderName => "Components";

		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) =>
			Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					["store"] = new() { type = "string", description = "Exact content store identity of the rendering." },
					["renderingId"] = new() { type = "string", description = "ID of the rendering item, or of a component template that renders through one." }
				},
				required = new List<string> { "store", "renderingId" }
			});

		/// <summary>
		/// Every failure comes back as a ToolCallResult with Error set rather than as an exception.
		/// A null result means arguments are still streaming or empty.
		/// </summary>
		public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			if (!isComplete || string.IsNullOrWhiteSpace(args))
				return Task.FromResult<ToolCallResult>(null);
			if (!DynamicRenderingToolArguments.TryParseGet(args, out var rendering, out var error))
				return Task.FromResult(new ToolCallResult { Error = error });

			var extension = DynamicRenderingToolSupport.ExtensionOf(_extensions, rendering.Store);
			if (extension == null)
				return Task.FromResult(new ToolCallResult { Error = "Dynamic renderings are not available for this content store." });

			// When RenderingRef yields null, Read is skipped and the call reports "Rendering not
			// found." like a missing item.
			var reference = DynamicRenderingToolSupport.RenderingRef(rendering);
			DynamicRenderingDetail detail;
			// The read runs inside the scope entered from the call context, which is disposed as
			// soon as Read returns.
			using (ToolExecutionUserScope.Enter(context))
				detail = reference == null ? null : extension.Read(reference);
			if (detail == null)
				return Task.FromResult(new ToolCallResult { Error = "Rendering not found." });

			// Store and RenderingId come from the resolved detail, not the arguments. A component
			// template id in the request therefore answers with the rendering item's own id.
			var result = new GetRenderingResult
			{
				Store = detail.Rendering.StoreId,
				RenderingId = detail.Rendering.ItemId,
				Name = detail.Name,
				Path = detail.Path,
				Kind = detail.Kind,
				Tenant = detail.TenantKey,
				TemplateId = detail.ComponentType?.ItemId,
				Fields = detail.Fields,
				Code = detail.Code,
				ClientCode = detail.ClientCode,
				ContentHash = detail.ContentHash,
				Approval = RenderingApprovalInfo.From(detail.Approval)
			};
			return Task.FromResult(new ToolCallResult
			{
				Message = "Rendering '" + detail.Name + "'.",
				Json = JsonConvert.SerializeObject(result),
				PreserveJsonPropertyNames = true
			});
		}

		/// <summary>
		/// Read-only: approval is NotRequired whatever the arguments or completeness.
		/// </summary>
		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete) =>
			new() { Status = ApprovalStatus.NotRequired };
	}

	/// <summary>
	/// Lists the dynamic renderings of the site a page belongs to.
	/// </summary>
	public class ListRenderingsFunction : BaseAgentFunction
	{
		private readonly IContentExtensions _extensions;

		public ListRenderingsFunction(
			IContentExtensions extensions,
			ITraceLog traceLog,
			IOperationAllowanceStore allowanceStore = null)
			: base(traceLog, allowanceStore)
		{
			_extensions = extensions;
		}

		public override string FunctionName => "list-renderings";
		public override string Description =>
			"Lists the dynamic renderings of the site (or sandbox) a page belongs to (the page named by its exact coordinate), with their component template IDs and whether an administrator approved them.";
		public override string DefaultFolderName => "Components";

		/// <summary>
		/// Page properties come from CreateRenderingFunction.PageProperties, so listing and
		/// creating describe the page alike. The required list matches PageFields.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) =>
			Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = CreateRenderingFunction.PageProperties("Any page in the site or sandbox"),
				required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" }
			});

		public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			if (!isComplete || string.IsNullOrWhiteSpace(args))
				return Task.FromResult<ToolCallResult>(null);
			if (!DynamicRenderingToolArguments.TryParseList(args, out var page, out var error))
				return Task.FromResult(new ToolCallResult { Error = error });

			var extension = DynamicRenderingToolSupport.ExtensionOf(_extensions, page.Store);
			if (extension == null)
				return Task.FromResult(new ToolCallResult { Error = "Dynamic renderings are not available for this content store." });

			// A null page reference skips List and yields the "does not belong to a site" error,
			// as does a null listing.
			var reference = DynamicRenderingToolSupport.PageRef(page);
			DynamicRenderingListing listing;
			using (ToolExecutionUserScope.Enter(context))
				listing = reference == null ? null : extension.List(reference);
			if (listing == null)
				return Task.FromResult(new ToolCallResult { Error = "This page does not belong to a site that supports dynamic renderings." });

			// Each entry maps into a flat DTO. TemplateId stays null for renderings without a
			// component type.
			var renderings = listing.Renderings.Select(entry => new RenderingListEntry
			{
				RenderingId = entry.Rendering.ItemId,
				Name = entry.Name,
				Kind = entry.Kind,
				TemplateId = entry.ComponentType?.ItemId,
				HasClientCode = entry.HasClientCode,
				Approved = entry.Approved,
				ChangedSinceApproval = entry.ChangedSinceApproval
			}).ToList();

			var tenantName = listing.Tenant.Key;
			var result = new ListRenderingsResult
			{
				Store = page.Store,
				Tenant = tenantName,
				Renderings = renderings
			};
			// An empty site still succeeds, with an empty Renderings array and a "No dynamic
			// renderings" message. The count message uses the tenant key as the site name.
			return Task.FromResult(new ToolCallResult
			{
				Message = renderings.Count == 0
					? "No dynamic renderings in " + tenantName + " yet."
					: $"{renderings.Count} dynamic rendering(s) in {tenantName}.",
				Json = JsonConvert.SerializeObject(result),
				PreserveJsonPropertyNames = true
			});
		}

		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete) =>
			new() { Status = ApprovalStatus.NotRequired };
	}

	/// <summary>
	/// Shared argument handling for dynamic rendering writes.
	/// </summary>
	public static class DynamicRenderingToolArguments
	{
		/// <summary>
		/// Tool names the functions and their callers share. GetToolName and ListToolName match the
		/// FunctionName values above.
		/// </summary>
		public const string CreateToolName = "create-rendering";
		public const string UpdateToolName = "update-rendering";
		public const string GetToolName = "get-rendering";
		public const string ListToolName = "list-renderings";

		/// <summary>
		/// Whitelists of accepted top-level properties. Create accepts PageFields plus
		/// CreateFields, update and get name the rendering directly, and list takes only the page.
		/// </summary>
		private static readonly string[] PageFields = ["coordinateVersion", "store", "itemId", "language", "version"];
		private static readonly string[] CreateFields = ["name", "description", "kind", "fields", "placeholders", "code", "clientCode", "insertInto"];
		private static readonly string[] UpdateFields = ["store", "renderingId", "code", "clientCode", "addFields", "removeFields", "expectedContentHash", "dryRun"];
		private static readonly string[] GetFields = ["store", "renderingId"];

		/// <summary>
		/// Normalises the promoted kind. Omitted keeps the component default; any kind other than
		/// component or theme, layout included, gives null.
		/// </summary>
		public static string NormalizeKind(string kind)
		{
			// Traces: null or blank gives "component", " Theme " gives "theme", and "layout" or
			// "widget" give null.
			var value = string.IsNullOrWhiteSpace(kind) ? "component" : kind.Trim().ToLowerInvariant();
			return value == "component" || value == "theme" ? value : null;
		}

		public static bool TryParseCreate(string json, out CreateArgs parsed, out string error)
		{
			parsed = null;
			// Short-circuits in order: valid JSON object, no unknown properties, then a valid page
			// coordinate. The first failure's error is returned.
			if (!TryObject(json, out var root, out error) || !OnlyProperties(root, PageFields.Concat(CreateFields), out error) || !TryPage(root, out var page, out error))
				return false;

			try
			{
				parsed = root.ToObject<CreateArgs>();
			}
			catch (Exception exception)
			{
				error = "Invalid arguments: " + exception.Message;
				return false;
			}
			// Page is filled from TryPage after deserialisation, since CreateArgs maps no page
			// property itself.
			parsed.Page = page;

			// Errors are collected so one reply lists every problem, for example "name is
			// required. code is required."
			var errors = new List<string>();
			if (string.IsNullOrWhiteSpace(parsed.Name)) errors.Add("name is required.");
			if (string.IsNullOrWhiteSpace(parsed.Code)) errors.Add("code is required.");
			// Layout is singled out so it gets its own message. "Layout" gives "Layouts are not
			// supported.", while "widget" gives "kind must be component or theme."
			var kind = parsed.Kind != null && parsed.Kind.Trim().Equals("layout", StringComparison.OrdinalIgnoreCase)
				? null
				: NormalizeKind(parsed.Kind);
			if (kind == null)
				errors.Add(parsed.Kind != null && parsed.Kind.Trim().Equals("layout", StringComparison.OrdinalIgnoreCase)
					? "Layouts are not supported."
					: "kind must be component or theme.");
			else if (kind == "theme"
				&& ((parsed.Fields?.Count ?? 0) > 0 || (parsed.Placeholders?.Count ?? 0) > 0 || (parsed.InsertInto?.Count ?? 0) > 0 || !string.IsNullOrWhiteSpace(parsed.ClientCode)))
				errors.Add("A theme has no fields, placeholders, insertInto or client code.");
			if (errors.Count > 0)
			{
				error = string.Join(" ", errors);
				parsed = null;
				return false;
			}
			// The normalised kind replaces the raw one, so an omitted kind reaches callers as
			// "component".
			parsed.Kind = kind;
			return true;
		}

		public static bool TryParseUpdate(string json, out UpdateArgs parsed, out RenderingArgs rendering, out string error)
		{
			parsed = null;
			rendering = null;
			if (!TryObject(json, out var root, out error) || !OnlyProperties(root, UpdateFields, out error) || !TryRendering(root, out rendering, out error))
				return false;
			try
			{
				parsed = root.ToObject<UpdateArgs>();
			}
			catch (Exception exception)
			{
				error = "Invalid arguments: " + exception.Message;
				// Outputs are reset on every failure so callers never see a half-filled rendering.
				rendering = null;
				return false;
			}
			// DryRun defaults to false when omitted, so a plain update without expectedContentHash
			// is rejected. Adding "dryRun": true lifts that requirement.
			if (!parsed.DryRun && string.IsNullOrWhiteSpace(parsed.ExpectedContentHash))
			{
				error = "expectedContentHash is required unless dryRun (get-rendering or the last create/update answers it).";
				parsed = null;
				rendering = null;
				return false;
			}
			return true;
		}

		public static bool TryParseGet(string json, out RenderingArgs rendering, out string error)
		{
			rendering = null;
			return TryObject(json, out var root, out error) && OnlyProperties(root, GetFields, out error) && TryRendering(root, out rendering, out error);
		}

		public static bool TryParseList(string json, out LoadItemArgumentsContract.Arguments page, out string error)
		{
			page = null;
			return TryObject(json, out var root, out error) && OnlyProperties(root, PageFields, out error) && TryPage(root, out page, out error);
		}

		/// <summary>
		/// Persisted arguments go through the same parsers as live calls, and the parsed values are
		/// discarded.
		/// </summary>
		public static bool TryValidatePersistedCreate(string json, out string error) => TryParseCreate(json, out _, out error);

		public static bool TryValidatePersistedUpdate(string json, out string error) => TryParseUpdate(json, out _, out _, out error);

		private static bool TryObject(string json, out JObject root, out string error)
		{
			root = null;
			error = null;
			try
			{
				// Duplicate keys raise an error instead of last-one-wins. Null input parses as an
				// empty string and fails with the parser's message.
				root = JObject.Parse(json ?? string.Empty, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
				return true;
			}
			catch (Exception exception)
			{
				error = "Invalid arguments: " + exception.Message;
				return false;
			}
		}

		private static bool OnlyProperties(JObject root, IEnumerable<string> allowed, out string error)
		{
			var permitted = new HashSet<string>(allowed, StringComparer.Ordinal);
			// Ordinal comparison makes names case-sensitive, so "Store" is reported as unknown.
			var unknown = root.Properties().Select(property => property.Name).Where(name => !permitted.Contains(name)).ToList();
			if (unknown.Count == 0)
			{
				error = null;
				return true;
			}
			// The retired pageItemId gets a message naming its replacement fields instead of the
			// generic unknown-argument list.
			error = unknown.Contains("pageItemId")
				? "pageItemId is inactive: name the page by coordinateVersion 1, exact store, itemId, language and version."
				: "Unknown argument(s): " + string.Join(", ", unknown) + ".";
			return false;
		}

		private static bool TryPage(JObject root, out LoadItemArgumentsContract.Arguments page, out string error)
		{
			// Only page fields are copied and absent ones are omitted rather than set to null.
			// LoadItemArgumentsContract then validates exactly the page coordinate.
			var copy = new JObject();
			foreach (var field in PageFields)
			{
				if (root[field] != null)
					copy[field] = root[field].DeepClone();
			}
			return LoadItemArgumentsContract.TryParse(copy.ToString(Formatting.None), out page, out error);
		}

		private static bool TryRendering(JObject root, out RenderingArgs rendering, out string error)
		{
			rendering = null;
			// Store must be a JSON string used verbatim. A number, surrounding spaces as in "
			// web", or an embedded NUL is rejected.
			var store = root["store"]?.Type == JTokenType.String ? (string)root["store"] : null;
			if (string.IsNullOrWhiteSpace(store) || store != store.Trim() || store.IndexOf('\0') >= 0)
			{
				error = "An exact content store identity is required";
				return false;
			}
			var renderingText = root["renderingId"]?.Type == JTokenType.String ? (string)root["renderingId"] : null;
			// The id must be a non-empty GUID given as a string, in any format Guid.TryParse
			// accepts.
			if (string.IsNullOrWhiteSpace(renderingText) || !Guid.TryParse(renderingText, out var renderingId) || renderingId == Guid.Empty)
			{
				error = "renderingId must be an item id.";
				return false;
			}
			// Validated identity lives here. The string Store and RenderingId on UpdateArgs are
			// only what deserialisation copied.
			rendering = new RenderingArgs { Store = store, RenderingId = renderingId };
			error = null;
			return true;
		}

		/// <summary>
		/// One declared field carrier.
		/// </summary>
		public sealed class FieldSpec
		{
			[JsonProperty("name")] public string Name { get; set; }
			[JsonProperty("type")] public string Type { get; set; }
			[JsonProperty("source")] public string Source { get; set; }
			[JsonProperty("shared")] public bool Shared { get; set; }

			/// <summary>
			/// Shared is false when the argument omits it.
			/// </summary>
			public DynamicRenderingField ToField() =>
				new() { Name = Name, Type = Type, Source = Source, Shared = Shared };
		}

		/// <summary>
		/// One declared placeholder the rendering offers, with the components it accepts.
		/// </summary>
		public sealed class PlaceholderSpec
		{
			[JsonProperty("key")] public string Key { get; set; }
			[JsonProperty("allow")] public List<string> Allow { get; set; }

			public DynamicRenderingPlaceholder ToPlaceholder() =>
				new() { Key = Key, Allow = Allow };
		}

		public sealed class CreateArgs
		{
			public LoadItemArgumentsContract.Arguments Page { get; set; }
			[JsonProperty("name")] public string Name { get; set; }
			[JsonProperty("description")] public string Description { get; set; }
			[JsonProperty("kind")] public string Kind { get; set; }
			[JsonProperty("fields")] public List<FieldSpec> Fields { get; set; }
			[JsonProperty("placeholders")] public List<PlaceholderSpec> Placeholders { get; set; }
			[JsonProperty("code")] public string Code { get; set; }
			[JsonProperty("clientCode")] public string ClientCode { get; set; }
			[JsonProperty("insertInto")] public List<string> InsertInto { get; set; }
		}

		public sealed class UpdateArgs
		{
			[JsonProperty("store")] public string Store { get; set; }
			[JsonProperty("renderingId")] public string RenderingId { get; set; }
			[JsonProperty("code")] public string Code { get; set; }
			[JsonProperty("clientCode")] public string ClientCode { get; set; }
			[JsonProperty("addFields")] public List<FieldSpec> AddFields { get; set; }
			[JsonProperty("removeFields")] public List<string> RemoveFields { get; set; }
			[JsonProperty("expectedContentHash")] public string ExpectedContentHash { get; set; }
			/// <summary>
			/// A missing dryRun deserialises as false, which TryParseUpdate treats as a real write
			/// needing expectedContentHash.
			/// </summary>
			[JsonProperty("dryRun")] public bool DryRun { get; set; }
		}

		public sealed class RenderingArgs
		{
			public string Store { get; set; }
			public Guid RenderingId { get; set; }
		}
	}
}
