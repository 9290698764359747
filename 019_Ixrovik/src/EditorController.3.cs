/*
 * Serves an editing client with HTTP POST actions that report which component types each
 * placeholder accepts, run a pipeline for item insert options, describe shared-component targets,
 * build a rendering-parameter schema with lookup options, list lookup sources and icons, and
 * create items and versions. Every action marked HttpPost first checks IsAuthorized. The creation
 * actions also call EnsureValidLicense, and when a sessionId is supplied they validate the edit
 * session and do the work inside an EditSessionContextSwitcher. The longest path is
 * GetRenderingParameters: it loads the component's parameters template, filters fields through
 * GetRenderingParameterExclusionReason, sorts them by section and field order, and fills each
 * field's options from GetRenderingParameterOptions, which may walk SXA variant, site settings and
 * grid items.
 */
using Ixrovik.ComponentProviders;
using Ixrovik.InsertOptions;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Utils;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Masters;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Web.UI.HtmlControls.Data;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Sitecore.Data.Fields;
using Sitecore;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik
{
	public partial class EditorController : BaseController
	{
		[HttpPost]
		public async Task<ActionResult> PlaceholderInsertOptions([FromBody] GetPlaceholderInsertOptionsRequest request)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			// A null key list returns default, a null ActionResult, instead of an empty JSON array
			// or an error status.
			if (request.PlaceholderKeys == null) return default;

			var placeholdersDtos = new List<PlaceholderInsertOptionsDto>();
			var item = _editService.GetItem(request.PageItem);
			if (item == null) return new HttpStatusCodeResult(HttpStatusCode.NotFound);

			var ignoredPlaceholders = _ixrovikSettings.GetIgnoredPlaceholders(item);

			foreach (var placeholderKey in request.PlaceholderKeys)
			{
				// The match ignores case, so an ignored entry "main" also hides the key "Main". An
				// ignored placeholder is still returned with its Editable flag, but with an empty
				// InsertOptions list.
				var isIgnored = ignoredPlaceholders.Any(ignored => string.Equals(ignored, placeholderKey, StringComparison.OrdinalIgnoreCase));

				// The returned tuple carries the editable flag and the allowed component types for
				// this key on this page item.
				var settings = _editService.GetPlaceholderSettings(item, placeholderKey);

				var phInsertOptionsDto = new PlaceholderInsertOptionsDto
				{
					Key = placeholderKey,
					Editable = settings.editable,
					InsertOptions = isIgnored
						? new List<Models.InsertOptionDto>()
						: settings.types.Select(x => new Models.InsertOptionDto
						{
							Name = x.Name,
							TypeId = x.Id,
							Icon = x.Icon,
							Group = x.GroupName,
							Thumbnail = x.Thumbnail
						}).ToList()
				};

				placeholdersDtos.Add(phInsertOptionsDto);
			}


			return JsonResult(placeholdersDtos);
		}

		[HttpPost]
		public ActionResult InsertOptions([FromBody] ItemDescriptor itemDescriptor)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			var item = _editService.GetItem(itemDescriptor);
			// A missing item yields an empty JSON list rather than 404, so callers cannot tell it
			// apart from an item that has no options.
			if (item == null) return JsonResult(new List<InsertOptions.InsertOptionDto>());

			var args = new GetInsertOptionsArgs() { Parent = item };
			// The options come from whatever processors of the "ixrovikGetInsertOptions" pipeline
			// add to args.Options for this parent.
			CorePipeline.Run("ixrovikGetInsertOptions", args);

			return JsonResult(args.Options);
		}
		
		[HttpPost]
		public ActionResult GetSharedComponentTarget([FromBody] GetSharedComponentTargetRequest request)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			var pageItem = _editService.GetItem(request.PageItem);
			// The two 404 responses are distinguished only by their status description.
			if (pageItem == null) return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Page item not found");

			var provider = _componentsProviderFactory.GetProviderForPageItem(pageItem);
			if (provider == null) return new HttpStatusCodeResult(HttpStatusCode.NotFound, "No component provider found for page");

			var target = provider.GetSharedComponentTarget(request.ComponentId);
			// A provider that returns no target gives a normal 200 response with Supported false,
			// not an error.
			if (target == null) return JsonResult(new GetSharedComponentTargetResponse { Supported = false });

			return JsonResult(new GetSharedComponentTargetResponse
			{
				Supported = true,
				RootFolderId = target.RootFolderId,
				RootFolderPath = target.RootFolderPath,
				AllowUserSelection = target.AllowUserSelection
			});
		}

		[HttpPost]
		public ActionResult GetRenderingParameters([FromBody] GetRenderingParametersRequest request)
		{
			if (!IsAuthorized())
				return new HttpUnauthorizedResult();

			var pageItem = _editService.GetItem(request.PageItem);
			if (pageItem == null)
				return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Page item not found");

			var provider = _componentsProviderFactory.GetProviderForPageItem(pageItem);
			if (provider == null)
				return new HttpStatusCodeResult(HttpStatusCode.NotFound, "No component provider found for page");

			var component = provider.GetComponent(request.ComponentId);
			// Without a component or rendering item, the response is a schema with a null template
			// id and no fields.
			if (component?.RenderingItem == null)
			{
				return JsonResult(new RenderingParametersSchemaResponse
				{
					ParametersTemplateId = null,
					Fields = new List<RenderingParameterFieldDto>()
				});
			}

			// The rendering item's "Parameters Template" field holds the template id as a string.
			// A blank value gives the same empty schema as above.
			var parametersTemplateIdValue = component.RenderingItem["Parameters Template"];
			if (string.IsNullOrWhiteSpace(parametersTemplateIdValue))
			{
				return JsonResult(new RenderingParametersSchemaResponse
				{
					ParametersTemplateId = null,
					Fields = new List<RenderingParameterFieldDto>()
				});
			}

			var parametersTemplate = pageItem.Database.GetTemplate(parametersTemplateIdValue);
			if (parametersTemplate == null)
			{
				// Unlike the earlier empty responses, this one carries the configured id, so a
				// configured but unresolvable template can be told apart from none.
				return JsonResult(new RenderingParametersSchemaResponse
				{
					ParametersTemplateId = parametersTemplateIdValue,
					Fields = new List<RenderingParameterFieldDto>()
				});
			}

			// The stored parameters are query-string encoded, e.g. "Styles=a&GridParameters=b".
			// The indexer returns null for absent names, and that value is passed on as
			// currentValue.
			var currentRenderingParameters =
				HttpUtility.ParseQueryString(component.RenderingDefinition?.Parameters ?? string.Empty);

			// Fields sort first by the sort order of their section, with section-less fields last
			// via int.MaxValue, and then by their own sort order.
			var fields = parametersTemplate.Fields
				.Where(IsEditableRenderingParameterField)
				.OrderBy(GetRenderingParameterSectionSortOrder)
				.ThenBy(field => field.InnerItem.Appearance.Sortorder)
				.Select(field => new RenderingParameterFieldDto
				{
					Name = field.Name,
					Title = GetRenderingParameterTitle(field),
					SectionTitle = GetRenderingParameterSectionTitle(field),
					Type = field.Type,
					InputType = GetRenderingParameterInputType(field),
					Options = GetRenderingParameterOptions(
						pageItem,
						component.RenderingItem,
						field,
						currentRenderingParameters[field.Name])
				})
				.ToList();

			return JsonResult(new RenderingParametersSchemaResponse
			{
				ParametersTemplateId = parametersTemplate.ID.Guid.ToString(),
				Fields = fields
			});
		}

		private static bool IsEditableRenderingParameterField(TemplateFieldItem field)
		{
			// A field is editable exactly when no exclusion reason is produced.
			return string.IsNullOrWhiteSpace(GetRenderingParameterExclusionReason(field));
		}

		/// <summary>
		/// The checks run in order and the first match decides. For example, a Checkbox field named
		/// "__Hidden" is reported as "system-template-field", not accepted as a checkbox.
		/// </summary>
		private static string GetRenderingParameterExclusionReason(TemplateFieldItem field)
		{
			if (field == null)
				return "missing-field";

			if (field.Name.StartsWith("__", StringComparison.Ordinal))
				return "system-template-field";

			if (BlockedRenderingParameterNames.Contains(field.Name))
				return "blocked-system-parameter";

			if (string.Equals(field.Name, "Placeholder", StringComparison.OrdinalIgnoreCase))
				return "layout-placeholder-parameter";

			if (string.Equals(field.Type, "Query Datasource", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(field.Name, "Data Source", StringComparison.OrdinalIgnoreCase))
				return "datasource-parameter";

			if (string.Equals(field.Type, "Custom", StringComparison.OrdinalIgnoreCase) &&
				(field.Source ?? string.Empty).StartsWith(
					"type=Sitecore.Shell.Applications.Layouts.DeviceEditor.",
					StringComparison.OrdinalIgnoreCase))
				return "sitecore-device-editor-field";

			// The last test accepts only the five input types that the client renders.
			var inputType = GetRenderingParameterInputType(field);
			return inputType == "text" ||
				   inputType == "checkbox" ||
				   inputType == "select" ||
				   inputType == "multiselect" ||
				   inputType == "droptree"
				? null
				: "unsupported-input-type:" + inputType;
		}

		private static string GetRenderingParameterTitle(TemplateFieldItem field)
		{
			// The title falls back from Title to DisplayName to the raw field Name.
			if (!string.IsNullOrWhiteSpace(field.Title))
				return field.Title;

			if (!string.IsNullOrWhiteSpace(field.DisplayName))
				return field.DisplayName;

			return field.Name;
		}

		private static string GetRenderingParameterSectionTitle(TemplateFieldItem field)
		{
			// A field's section is the parent of its template field item. "General" is used when
			// there is no parent or both its display name and name are blank.
			var sectionItem = field?.InnerItem?.Parent;
			if (sectionItem == null)
				return "General";

			if (!string.IsNullOrWhiteSpace(sectionItem.DisplayName))
				return sectionItem.DisplayName;

			return string.IsNullOrWhiteSpace(sectionItem.Name) ? "General" : sectionItem.Name;
		}

		private static int GetRenderingParameterSectionSortOrder(TemplateFieldItem field)
		{
			// Any missing link in the chain yields int.MaxValue, which places the field after
			// every real section.
			return field?.InnerItem?.Parent?.Appearance?.Sortorder ?? int.MaxValue;
		}

		private static string GetRenderingParameterInputType(TemplateFieldItem field)
		{
			if (field == null)
				return "text";

			var fieldType = (field.Type ?? string.Empty).Trim();
			var hasSource = !string.IsNullOrWhiteSpace(field.Source);

			// Order matters. Checkbox wins first, the name "FieldNames" beats any type, and grid
			// fields are caught before the two type sets are consulted.
			if (string.Equals(fieldType, "Checkbox", StringComparison.OrdinalIgnoreCase))
				return "checkbox";

			if (string.Equals(field.Name, "FieldNames", StringComparison.OrdinalIgnoreCase))
				return "select";

			if (string.Equals(fieldType, "Grid Parameters", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(field.Name, "GridParameters", StringComparison.OrdinalIgnoreCase))
				return "droptree";

			if (MultiSelectRenderingParameterFieldTypes.Contains(fieldType))
				return "multiselect";

			if (SelectRenderingParameterFieldTypes.Contains(fieldType))
				return "select";

			// A type in neither set becomes a droptree when it has a non-blank Source, and plain
			// text otherwise.
			if (hasSource)
				return "droptree";

			return "text";
		}

		private static string FormatRenderingParameterOptionId(Item item)
		{
			// Uses the Sitecore ID string form, which is braced, and gives null for a null item.
			return item?.ID.ToString();
		}

		/// <summary>
		/// Picks the option source the same way the input type is chosen: SXA variants for
		/// FieldNames, sibling grid items for grid fields, and otherwise the field Source. Any
		/// exception is logged as a warning and yields an empty list, so one bad field does not
		/// fail the whole schema.
		/// </summary>
		private List<LookupItemDto> GetRenderingParameterOptions(
			Item pageItem,
			Item renderingItem,
			TemplateFieldItem field,
			string currentValue)
		{
			if (pageItem == null || renderingItem == null || field == null)
				return new List<LookupItemDto>();

			try
			{
				if (string.Equals(field.Name, "FieldNames", StringComparison.OrdinalIgnoreCase))
				{
					// The query climbs from the page to its Site ancestor, then goes down
					// Presentation/Rendering Variants/<rendering name> and keeps children whose
					// template is the variant definition template.
					var variantsPath = string.Format(
						"ancestor::*[@@templatename='Site']/Presentation/Rendering Variants/{0}/*[@@templateid='{1}']",
						renderingItem.Name,
						SxaVariantDefinitionTemplateId);

					var variants = pageItem.Axes.SelectItems(variantsPath) ?? Array.Empty<Item>();
					return variants
						.Select(item => new LookupItemDto
						{
							Id = FormatRenderingParameterOptionId(item),
							Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName
						})
						.ToList();
				}

				if (string.Equals(field.Type, "Grid Parameters", StringComparison.OrdinalIgnoreCase) ||
					string.Equals(field.Name, "GridParameters", StringComparison.OrdinalIgnoreCase))
				{
					// Grid options are the siblings of the currently selected grid item, or of the
					// site's default one, as resolved below.
					var options = ResolveGridParameterOptionItems(pageItem, currentValue);

					return options
						.Select(item => new LookupItemDto
						{
							Id = FormatRenderingParameterOptionId(item),
							Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName
						})
						.ToList();
				}

				var source = field.Source ?? string.Empty;
				if (string.IsNullOrWhiteSpace(source))
					return new List<LookupItemDto>();

				// The Source may hold key=value parameters. "DataSource" is preferred, then
				// "StartSearchLocation", and otherwise the whole Source is used as a path or
				// query. For example, "DataSource=/sitecore/content/Lists&Other=x" gives
				// "/sitecore/content/Lists".
				var searchLocation = StringUtil.ExtractParameter("DataSource", source).Trim();
				if (string.IsNullOrWhiteSpace(searchLocation))
					searchLocation = StringUtil.ExtractParameter("StartSearchLocation", source).Trim();
				if (string.IsNullOrWhiteSpace(searchLocation))
					searchLocation = source;

				var items = LookupSources.GetItems(pageItem, searchLocation) ?? Array.Empty<Item>();
				// Option names use the display name and fall back to the item name when it is
				// blank.
				return items
					.Select(item => new LookupItemDto
					{
						Id = FormatRenderingParameterOptionId(item),
						Name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName
					})
					.ToList();
			}
			catch (Exception ex)
			{
				_traceLog.Warn<EditorController>(
					$"Failed to resolve rendering parameter options for field '{field.Name}' on rendering '{renderingItem.Name}'. {ex.Message}");
				return new List<LookupItemDto>();
			}
		}

		/// <summary>
		/// If the current value parses to an item, its parent's children are the options. Otherwise
		/// the default grid parameters item from the site settings is used the same way, and with
		/// neither the result is empty.
		/// </summary>
		private static IList<Item> ResolveGridParameterOptionItems(Item pageItem, string currentValue)
		{
			var selectedGridParametersItem = TryGetItemById(pageItem, currentValue);
			if (selectedGridParametersItem?.Parent != null)
				return selectedGridParametersItem.Parent.Children.Cast<Item>().ToList();

			var defaultGridParametersItem =
				TryGetItemById(pageItem, GetDefaultGridParametersValue(pageItem));

			if (defaultGridParametersItem?.Parent != null)
				return defaultGridParametersItem.Parent.Children.Cast<Item>().ToList();

			return Array.Empty<Item>();
		}

		private static Item TryGetItemById(Item pageItem, string itemId)
		{
			// An empty, null or malformed id returns null instead of throwing, which lets the
			// callers chain fallbacks.
			if (pageItem == null || !Sitecore.Data.ID.TryParse(itemId, out var id))
				return null;

			return pageItem.Database.GetItem(id);
		}

		private static string GetDefaultGridParametersValue(Item pageItem)
		{
			var gridSettings = GetSxaGridDefinition(pageItem);
			// Returns null when no grid definition is found or it has no "DefaultGridParameters"
			// field.
			return gridSettings?.Fields["DefaultGridParameters"]?.Value;
		}

		private static Item GetSxaGridDefinition(Item pageItem)
		{
			// Finds the Settings child of the page's Site ancestor.
			var siteItem =
				pageItem?.Axes.SelectSingleItem("ancestor::*[@@templatename='Site']/*[@@templatename='Settings']");

			if (siteItem == null)
				return null;

			var configuration = siteItem.Fields["Grid Mapping"]?.Value;
			// The "Grid Mapping" value is URL-decoded twice before it is parsed as a query string
			// keyed by device id, e.g. "{device-id}={grid-definition-id}".
			var decoded1 = HttpUtility.UrlDecode(configuration);
			var decoded2 = HttpUtility.UrlDecode(decoded1 ?? string.Empty);
			var parameters = HttpUtility.ParseQueryString(decoded2 ?? string.Empty);
			var deviceId = Ixrovik.Utils.SiteUtils.GetDefaultDevice(pageItem)?.ID.ToString();

			// Without a default device the mapping cannot be keyed, so no grid definition is
			// returned.
			if (string.IsNullOrWhiteSpace(deviceId))
				return null;

			var gridParametersValue = parameters[deviceId];
			// A mapping entry that is missing or unparseable for the device gives null.
			return Sitecore.Data.ID.TryParse(gridParametersValue, out var gridParametersId)
				? pageItem.Database.GetItem(gridParametersId)
				: null;
		}

		public List<Item> GetMasters(ItemDescriptor itemDescriptor)
		{
			var item = _editService.GetItem(itemDescriptor);
			// A missing item gives an empty list rather than null.
			if (item == null) return new List<Item>();

			return Masters.GetMasters(item);
		}

		[HttpPost]
		public ActionResult GetLookupSources([FromBody] GetDropLinkOptionsRequest request)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			// The item is resolved through Helper.GetItem here, not through _editService as in the
			// other actions.
			var item = Helper.GetItem(request.Item);
			if (item == null) return new HttpStatusCodeResult(HttpStatusCode.NotFound);

			var (sources, dbName) = _editService.GetLookupSources(item, request.FieldId);
			return JsonResult(new LookupSourcesResponse
			{
				Items = sources.Select(x => new LookupItemDto { Id = x.ID.Guid.ToString(), Name = x.Name }).ToList(),
				Database = dbName
			});
		}

		[HttpPost]
		public ActionResult GetIcons(Guid sessionId)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			try
			{
				// Get all available icons from SitecoreIconCatalog using standard size 32x32
				var icons = SitecoreIconCatalog.GetAvailableIcons("standard", "32x32");
				return JsonResult(icons);
			}
			catch (Exception ex)
			{
				_traceLog.Error<EditorController>("Error getting icons: " + ex.Message, ex);
				// Failures return 500, and the exception message is included in the response body.
				return ErrorResult(HttpStatusCode.InternalServerError, "Failed to retrieve icons: " + ex.Message);
			}
		}

		[HttpPost]
		public async Task<ActionResult> CreateItem([FromBody] CreateItemRequest createItemRequest, Guid? sessionId = null)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			try
			{
				// A license failure surfaces as UnauthorizedAccessException and is mapped to 403
				// before any validation or creation runs.
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException ex)
			{
				_traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}

			try
			{
				// Validate that either TemplateId or BranchId is provided
				if ((createItemRequest.TemplateId == Guid.Empty || createItemRequest.TemplateId == null) && 
				    (createItemRequest.BranchId == null || createItemRequest.BranchId == Guid.Empty))
				{
					// Reached when neither a template nor a branch is usable, e.g. TemplateId null
					// and BranchId Guid.Empty.
					return ErrorResult(HttpStatusCode.BadRequest, "Either TemplateId or BranchId must be provided");
				}

				// Check if this is for an edit session
				if (sessionId.HasValue)
				{
					// Note: Variant ID is not required for item creation
					var session = _sessions.GetOrAddSession(sessionId.Value);
					// The session is checked with a null variant, because creating an item does
					// not depend on one.
					if (!IsValidSession(session, null))
						return SessionRevokedResult();

					using (new EditSessionContextSwitcher(session))
					{
						// Parent.Id must parse as a Guid. A parse failure throws and ends up in
						// the catch below as a 400.
						var item = await _editService.CreateItemAsync(
							Guid.Parse(createItemRequest.Parent.Id), 
							createItemRequest.TemplateId, 
							createItemRequest.Name, 
							session, 
							session.User, 
							createItemRequest.Parent, 
							null, 
							null,
							createItemRequest.BranchId
						);
						return JsonResult(new ItemDescriptor(item));
					}
				}
				else
				{
					// Legacy method based on branch
					if (createItemRequest.BranchId != null && createItemRequest.BranchId != Guid.Empty)
					{
						// The branch path without a session works on the master database directly
						// and bypasses the edit service.
						var master = Database.GetDatabase("master");
						var parent = master?.GetItem(ID.Parse(createItemRequest.Parent.Id));
						var branchItem = master?.GetItem(ID.Parse(createItemRequest.BranchId.Value));
						
						if (parent == null)
							throw new Exception("Parent item not found");
						if (branchItem == null)
							throw new Exception("Branch template not found");

						// Instantiate the Branch and create item via branch structure
						var branch = new BranchItem(branchItem);
						// Passing the branch ID to AddFromTemplate creates the item from the
						// branch structure instead of a single template.
						Item legacyItem = ItemManager.AddFromTemplate(createItemRequest.Name, branch.ID, parent);
						
						if (legacyItem == null)
							throw new Exception("Could not create item");
							
						return JsonResult(new ItemDescriptor(legacyItem));
					}
					else
					{
						// The path without a session and without a branch delegates to the
						// synchronous edit service method using TemplateId.
						var legacyItem = _editService.CreateItem(createItemRequest.Parent, createItemRequest.TemplateId, createItemRequest.Name);
						if (legacyItem == null) throw new Exception("Could not create item");
						return JsonResult(new ItemDescriptor(legacyItem));
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure in validation or creation, including the explicit "not found"
				// exceptions above, is returned as 400 with the full exception text.
				return ErrorResult(HttpStatusCode.BadRequest, ex.ToString());
			}
		}

		[HttpPost]
		public async Task<ActionResult> CreateVersion([FromBody] CreateVersionRequest createVersionRequest, Guid? sessionId = null)
		{
			if (!IsAuthorized()) return new HttpUnauthorizedResult();

			try
			{
				EnsureValidLicense();
			}
			catch (UnauthorizedAccessException ex)
			{
				_traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
				return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
			}

			// Checked after authorization and licensing, so unauthenticated or unlicensed callers
			// never see this validation message.
			if (createVersionRequest?.Item == null)
				return ErrorResult(HttpStatusCode.BadRequest, "Item is required.");

			// The request is logged before any work, so a failed creation still leaves the
			// requested item, language and version in the trace.
			_traceLog.Info<EditorController>(
				"[CreateVersion] requested by user=" + (Sitecore.Context.User?.Name ?? "unknown") +
				" sessionId=" + (sessionId?.ToString() ?? "none") + " " +
				$"itemId={createVersionRequest.Item.Id} lang={createVersionRequest.Item.Language} requestedVersion={createVersionRequest.Item.Version}");

			if (sessionId != null)
			{
				var session = _sessions.GetOrAddSession(sessionId.Value);
				// As in CreateItem, the session is validated without a variant, and a revoked
				// session stops the request before any version is created.
				if (!IsValidSession(session, null))
					return SessionRevokedResult();

				using (new EditSessionContextSwitcher(session))
				{
					// Exceptions thrown while creating the version are not caught in this method.
					// The same item descriptor is passed both as the target and as a further
					// argument.
					Item item = await _editService.CreateVersionAsync(createVersionRequest.Item, session, null, createVersionRequest.Item, null, null);
					_traceLog.Info<EditorController>($"[CreateVersion] created version={item?.Version?.Number} for itemId={createVersionRequest.Item.Id} lang={createVersionRequest.Item.Language} sessionId={sessionId.Value}");
					return JsonResult(new ItemDescriptor(item));
				}
			}
			else
			{
				// Without a session, the edit service's synchronous CreateVersion is used. The
				// null-conditional log below tolerates a null result.
				var legacyItem = _editService.CreateVersion(createVersionRequest.Item);
				_traceLog.Info<EditorController>($"[CreateVersion] created version={legacyItem?.Version?.Number} for itemId={createVersionRequest.Item.Id} lang={createVersionRequest.Item.Language} sessionId=none");
				return JsonResult(new ItemDescriptor(legacyItem));
			}
		}
	}
}
