/*
 * Reads and edits a page's component layout: it lists the renderings placed on the page, offers
 * insert options per placeholder, and adds new renderings together with a datasource item. It also
 * updates parameters and personalization rules on existing renderings. To add a component, the
 * target layout item is chosen first, then the rendering item, datasource template, folder and
 * datasource item are resolved. The rendering is then inserted into the chosen layout field,
 * saved, and read back as component data. Reads and writes share the page held in _page. The add
 * path writes per-phase timings to the trace log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using Ixrovik.Security;
using Ixrovik.Sites;
using Ixrovik.Utils;
using Ixrovik.Ai.Functions;

namespace Ixrovik.ComponentProviders;

public partial class RenderingsComponentProvider : ComponentProviderBase,
	IEditableComponentLayoutProvider,
	IComponentsProvider,
	IPageComponentCollectionProvider,
	IComponentCopyProvider,
	IComponentDatasourceAddUndoProvider,
	IComponentDatasourceCreateProvider,
	IComponentDatasourceIntentMetadataProvider,
	IComponentDatasourceLeafDeleteProvider
{
	/// <summary>
	/// Replaces the supported tokens in a datasource path or query with values from the item, such
	/// as "query:$site/Data" becoming the site root path followed by "/Data". A null or empty path
	/// is returned unchanged.
	/// </summary>
	protected virtual string ResolvePathTokens(string path, ContentItemDescriptor item)
	{
		if (string.IsNullOrEmpty(path))
		{
			return path;
		}

		// Expansion runs under the site the item lives in; a built (copy)
		// operation resolves against the site captured for the operation.
		SiteDescriptor site = OperationBuilt ? _operationSite?.Invoke(item) : SiteUtils.ResolveSite(item);
		using (AmbientSites.Enter(site))
		{
			// String.Replace with a null replacement removes the token, so $parentpath disappears
			// when the item has no parent. $site becomes empty when no site resolves.
			return path
				.Replace("$site", site?.RootPath ?? string.Empty)
				.Replace("$language", item.LanguageName)
				.Replace("$id", ContentIdFormat.Braced(item.Id))
				.Replace("$path", item.Path)
				.Replace("$name", item.Name)
				.Replace("$parentid", ContentIdFormat.Braced(item.ParentId))
				.Replace("$parentpath", this.Parent(item)?.Path)
				.Replace("$($CurrentItem)", item.Path);
		}
	}

	/// <summary>
	/// Returns the site's root item when the site has a root path. Otherwise it returns the
	/// ancestor of the page that sits directly below the content root, or null when neither is
	/// found.
	/// </summary>
	protected virtual ContentItemDescriptor? GetSiteRootDescriptor()
	{
		// Ixrovik: resolve through the site the page itself lives in (copy
		// operations use the captured operation site), not the ambient context.
		SiteDescriptor operationSite = OperationBuilt
			? _operationSite?.Invoke(_page)
			: SiteUtils.ResolveSite(_page);
		using (AmbientSites.Enter(operationSite))
		{
			string siteRootPath = operationSite?.RootPath;
			if (!string.IsNullOrEmpty(siteRootPath))
			{
				return this.ResolveDescriptor(siteRootPath, null, null);
			}
		}

		// The trailing slash is trimmed so the path compares equal to item paths such as
		// "/content".
		string contentRootPath = this.PlaceOf(StorePlace.Content)?.TrimEnd('/');
		if (contentRootPath == null)
		{
			return null;
		}

		// Walks up from the page until a parent's path matches the content root. For page
		// /content/home/about, home's parent is /content, so home is returned. The walk stops at
		// an item whose ParentId is empty.
		ContentItemDescriptor? current = _page;
		while (current != null && current.ParentId != Guid.Empty)
		{
			ContentItemDescriptor? parent = Parent(current);
			if (parent?.Path?.Equals(contentRootPath, StringComparison.OrdinalIgnoreCase) == true)
			{
				return current;
			}

			current = parent;
		}

		return null;
	}

	/// <summary>
	/// A null stopwatch means profiling is off for this call, so nothing is logged. Non-profiled
	/// reads such as the public GetComponent pass null for every phase.
	/// </summary>
	private void TraceAddComponentProfile(string phase, Stopwatch stopwatch, string details = null)
	{
		if (stopwatch == null)
		{
			return;
		}

		string message = $"[add-component profile] provider={GetType().Name} phase={phase} elapsedMs={stopwatch.ElapsedMilliseconds} pageItem={ContentIdFormat.Braced(_page.Id)}";
		if (!string.IsNullOrWhiteSpace(details))
		{
			message += " " + details;
		}

		_traceLog.Info<RenderingsComponentProvider>(message);
	}

	private static string DescribeItem(ContentItemDescriptor item)
	{
		return item != null ? ContentIdFormat.Braced(item.Id) + " \"" + item.Name + "\"" : "(null)";
	}

	/// <summary>
	/// Produces a readable label for a layout field id for log messages. The two known layout
	/// fields get their field names, and any other id is shown braced.
	/// </summary>
	private static string DescribeLayoutField(Guid layoutFieldId)
	{
		if (layoutFieldId == Guid.Empty)
		{
			return "(null)";
		}

		if (layoutFieldId == WellKnownSystemFields.FinalLayout)
		{
			return "__Final Renderings";
		}

		if (layoutFieldId == WellKnownSystemFields.SharedLayout)
		{
			return "__Renderings";
		}

		return ContentIdFormat.Braced(layoutFieldId);
	}

	/// <summary>
	/// Looks up settings for the exact placeholder key first. It then retries with the key reduced
	/// to its last segment without a dynamic suffix. With no settings item, the placeholder counts
	/// as editable.
	/// </summary>
	public override PlaceholderSettings GetPlaceholderSettings(string placeholderKey)
	{
		ContentItemDescriptor settingsItem = ResolvePlaceholderSettingsDescriptor(placeholderKey);
		if (settingsItem == null)
		{
			string normalizedPlaceholderKey = NormalizePlaceholderKeyForSettings(placeholderKey);
			settingsItem = ResolvePlaceholderSettingsDescriptor(normalizedPlaceholderKey);
		}

		if (settingsItem == null)
		{
			return new PlaceholderSettings { IsEditable = true };
		}

		return new PlaceholderSettings
		{
			IsEditable = ReadField(settingsItem, "Editable") == "1",
			PlaceholderSettingsItem = ContentItemReferences.ToContentItemReference(settingsItem)
		};
	}

	public override ComponentsProviderSettings GetComponentsProviderSettings()
	{
		return new RenderingComponentsProviderSettings
		{
			RenderingsPath = this.PlaceOf(StorePlace.Renderings),
			SupportsPersonalization = true,
			SupportsLanguageSharedLayout = true
		};
	}

	/// <summary>
	/// Collects the renderings allowed in the placeholder as component types. The empty list is
	/// returned for a null request.
	/// </summary>
	public override IList<ComponentType> GetInsertOptions(GetInsertOptionsRequest request)
	{
		List<ComponentType> types = new List<ComponentType>();

		if (request == null)
		{
			return types;
		}

		string placeholderKey = request.PlaceholderKey;
		List<ContentItemDescriptor> descriptors;
		// In personalization mode only the base layout is consulted. Otherwise the final layout is
		// tried first, and the base layout only when it yields nothing.
		if (request.Mode == LayoutMode.Personalization)
		{
			LayoutDocument baseLayout = ReadLayout(false);
			descriptors = baseLayout == null || baseLayout.Devices.Count == 0
				? new List<ContentItemDescriptor>()
				: GetAllowedRenderingDescriptors(placeholderKey, LayoutPayload(baseLayout));
		}
		else
		{
			LayoutDocument finalLayout = ReadLayout(true);
			descriptors = GetAllowedRenderingDescriptors(placeholderKey, LayoutPayload(finalLayout));
			if (descriptors == null || descriptors.Count == 0)
			{
				LayoutDocument baseLayout = ReadLayout(false);
				if (baseLayout != null && baseLayout.Devices.Count > 0)
				{
					descriptors = GetAllowedRenderingDescriptors(placeholderKey, LayoutPayload(baseLayout));
				}
			}
		}

		// When no layout allows anything, the allowed renderings come from the placeholder
		// settings items instead. This is skipped for a blank key.
		if ((descriptors == null || descriptors.Count == 0) && !string.IsNullOrWhiteSpace(placeholderKey))
		{
			descriptors = GetAllowedRenderingDescriptorsFromPlaceholderSettings(placeholderKey);
		}

		if (descriptors != null)
		{
			foreach (var renderingItem in descriptors)
			{
				ComponentType item = new ComponentType
				{
					Id = renderingItem.Id,
					Name = renderingItem.DisplayName,
					Icon = ItemStubProjectionSupport.ResolveIcon(renderingItem, renderingItem.LanguageName, false),
					Thumbnail = GetComponentTypeThumbnailUrl(renderingItem)
				};

				types.Add(item);
			}
		}

		return types;
	}

	/// <summary>
	/// Turns a full or dynamic placeholder key into the plain name its settings item is stored
	/// under. For example, "main/content-{guid}-0" or "content-controller-{guid}-2" both become
	/// "content".
	/// </summary>
	public static string NormalizePlaceholderKeyForSettings(string placeholderKey)
	{
		if (string.IsNullOrWhiteSpace(placeholderKey))
		{
			return placeholderKey;
		}

		string normalized = placeholderKey;
		int lastSlash = normalized.LastIndexOf('/');
		// A key that ends with "/" keeps its full text, since there is no segment after the slash.
		if (lastSlash >= 0 && lastSlash < normalized.Length - 1)
		{
			normalized = normalized.Substring(lastSlash + 1);
		}

		// Strips a trailing "-", optional "controller-", a braced or bare guid, "-" and a number.
		// A key without that exact suffix is left as is.
		normalized = Regex.Replace(
			normalized,
			@"-(?:controller-)?\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?-\d+$",
			string.Empty,
			RegexOptions.CultureInvariant);

		return normalized;
	}

	public override ComponentData GetComponent(string componentId)
	{
		return GetComponent(componentId, profileAddComponent: false);
	}

	/// <summary>
	/// Maps every rendering of the page to component data. A missing rendering list gives an empty
	/// result, and renderings that map to null are dropped.
	/// </summary>
	public virtual List<ComponentData> GetPageComponents()
	{
		RenderingLayout[] renderings = ReadRenderings() ?? Array.Empty<RenderingLayout>();
		return renderings
			.Select(this.MapComponentData)
			.Where(component => component != null)
			.ToList();
	}

	/// <summary>
	/// Finds a rendering by its uid and maps it. The id is normalized first and then compared to
	/// the braced uid with ordinal equality. When profileAddComponent is false the stopwatches are
	/// null and no trace lines are written.
	/// </summary>
	private ComponentData GetComponent(string componentId, bool profileAddComponent)
	{
		Stopwatch totalStopwatch = profileAddComponent ? Stopwatch.StartNew() : null;
		componentId = FormatIdString(componentId);
		Stopwatch visualizationStopwatch = profileAddComponent ? Stopwatch.StartNew() : null;
		RenderingLayout[] renderings = ReadRenderings();
		TraceAddComponentProfile("get-component.visualization-get-renderings", visualizationStopwatch, $"componentId={componentId} renderingCount={renderings?.Length ?? 0}");

		Stopwatch findRenderingStopwatch = profileAddComponent ? Stopwatch.StartNew() : null;
		RenderingLayout rendering = renderings.FirstOrDefault(r => ContentIdFormat.Braced(r.Uid) == componentId);
		TraceAddComponentProfile("get-component.find-rendering", findRenderingStopwatch, $"componentId={componentId} found={rendering != null}");
		
		if (rendering != null)
		{
			Stopwatch mapStopwatch = profileAddComponent ? Stopwatch.StartNew() : null;
			ComponentData component = MapComponentData(rendering);
			TraceAddComponentProfile("get-component.map-component-data", mapStopwatch, $"componentId={componentId} componentName=\"{component?.Name}\" datasourceItem={DescribeReference(component?.DataSourceItem)}");
			TraceAddComponentProfile("get-component-total", totalStopwatch, $"componentId={componentId} found=true");
			return component;
		}

		TraceAddComponentProfile("get-component-total", totalStopwatch, $"componentId={componentId} found=false");
		return null;
	}

	/// <summary>
	/// Writes the layout document to the item's layout field under a system content scope. An item
	/// with no versions is rejected, since the layout is stored on a version.
	/// </summary>
	protected void SaveLayoutDocument(ContentItemDescriptor layoutItem, Guid layoutFieldId, LayoutDocument document, bool profileAddComponent = false)
	{
		if (layoutItem == null)
		{
			throw new ArgumentNullException(nameof(layoutItem));
		}

		ContentItemDescriptor targetItem = layoutItem;
		// For the shared layout, an item without versions in its current language falls back to
		// its first language version. This lets a shared edit land on any existing version.
		if (layoutFieldId == WellKnownSystemFields.SharedLayout && VersionCount(targetItem) == 0)
		{
			targetItem = ContractComponentReads.LanguageVersionsOf(layoutItem).FirstOrDefault() ?? layoutItem;
		}

		if (VersionCount(targetItem) == 0)
		{
			throw new InvalidOperationException("Cannot update layout for '" + targetItem.Path + "' because it has no versions. Create a version first.");
		}

		using (SystemContentScope.Enter())
		{
			WriteLayout(targetItem, layoutFieldId, document);
		}
	}

	/// <summary>
	/// Inserts the rendering at an offset counted from the first rendering already in the same
	/// placeholder, matched case-insensitively. For renderings [A(p1), B(main), C(main)] and index
	/// 1, B is at 1, so the new rendering goes to position 2, between B and C.
	/// </summary>
	private static void InsertAtPlaceholder(DeviceLayout device, RenderingLayout rendering, string placeholder, int index)
	{
		var placeholdersInUse = device.Renderings
			.Where(value => string.Equals(value.Placeholder, placeholder, StringComparison.OrdinalIgnoreCase))
			.ToList();

		rendering.Placeholder = placeholder;

		if (placeholdersInUse.Count == 0)
		{
			device.Renderings.Add(rendering);
			return;
		}

		// An index below 0 or above the placeholder's count means "after the last one": with two
		// renderings in main it becomes offset 2. A placeholder with no renderings yet gets the
		// rendering appended at the end of the device list.
		int insertionIndex = device.Renderings.IndexOf(placeholdersInUse[0]) + ((index >= 0 && index <= placeholdersInUse.Count) ? index : placeholdersInUse.Count);
		device.Renderings.Insert(insertionIndex, rendering);
	}

	/// <summary>
	/// Serializes the layout for the allowed-renderings lookup; a null document becomes an empty
	/// string.
	/// </summary>
	private string LayoutPayload(LayoutDocument document)
	{
		return document != null ? _layoutPayloads.WriteLayout(document) : string.Empty;
	}

	/// <summary>
	/// Merges parameter changes into one rendering of the given layout field and saves the field.
	/// It returns false when the item, field, device or rendering is missing, so callers can try
	/// another field.
	/// </summary>
	protected bool TryUpdateRenderingParametersOnLayoutItem(ContentItemDescriptor layoutItem, Guid layoutFieldId, string componentId, IDictionary<string, string> parameters)
	{
		if (layoutItem == null || layoutFieldId == Guid.Empty)
		{
			return false;
		}

		LayoutDocument document = ReadLayout(layoutItem, layoutFieldId);
		if (document == null || document.Devices.Count == 0)
		{
			return false;
		}

		LayoutDocument documentToSave = document;
		// The default device is used; with none, Guid.Empty is passed to the device lookup.
		DeviceLayout device = LayoutDocumentDevices.GetDevice(documentToSave, this.DefaultDevice() ?? Guid.Empty);
		if (device?.Renderings == null)
		{
			return false;
		}

		RenderingLayout rendering = device.Renderings
			.Cast<RenderingLayout>()
			.FirstOrDefault(r => string.Equals(FormatIdString(ContentIdFormat.Braced(r.Uid)), componentId, StringComparison.OrdinalIgnoreCase));
		if (rendering == null)
		{
			return false;
		}

		var updatedParameters = rendering.Parameters.ToList();
		// Merge rules: blank keys are skipped, a null value removes the key, and an existing key
		// is replaced case-insensitively. Any other key is appended. For {a=1,b=2} and input
		// {A=3,b=null,c=4}, the result is {A=3,c=4}.
		foreach (KeyValuePair<string, string> pair in parameters ?? new Dictionary<string, string>())
		{
			if (string.IsNullOrWhiteSpace(pair.Key))
			{
				continue;
			}

			int existingIndex = updatedParameters.FindIndex(current => string.Equals(current.Key, pair.Key, StringComparison.OrdinalIgnoreCase));
			if (pair.Value == null)
			{
				if (existingIndex >= 0)
				{
					updatedParameters.RemoveAt(existingIndex);
				}
			}
			else if (existingIndex >= 0)
			{
				updatedParameters[existingIndex] = pair;
			}
			else
			{
				updatedParameters.Add(pair);
			}
		}

		// Rebuilt as a case-insensitive dictionary, so keys that differ only in case cannot
		// coexist.
		rendering.Parameters = updatedParameters.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		SaveLayoutDocument(layoutItem, layoutFieldId, documentToSave);

		return true;
	}

	/// <summary>
	/// Tries the layout item and field the component was read from first. It then tries the page's
	/// final and shared layout fields in that order, and re-reads the component after the first
	/// success. If none holds the component, KeyNotFoundException is thrown.
	/// </summary>
	public override Task<ComponentData> UpdateRenderingParameters(string componentId, Dictionary<string, string> parameters)
	{
		componentId = FormatIdString(componentId);
		ComponentData component = GetComponent(componentId);
		if (component?.LayoutItem != null && component.LayoutFieldId.HasValue)
		{
			if (TryUpdateRenderingParametersOnLayoutItem(this.ResolveReference(component.LayoutItem), component.LayoutFieldId.Value, componentId, parameters))
			{
				return Task.FromResult(GetComponent(componentId));
			}
		}

		foreach (Guid layoutFieldId in new[] { WellKnownSystemFields.FinalLayout, WellKnownSystemFields.SharedLayout })
		{
			if (TryUpdateRenderingParametersOnLayoutItem(_page, layoutFieldId, componentId, parameters))
			{
				return Task.FromResult(GetComponent(componentId));
			}
		}

		throw new KeyNotFoundException("Component '" + componentId + "' not found.");
	}

	protected bool TryUpdateRenderingRulesOnLayoutItem(ContentItemDescriptor layoutItem, Guid layoutFieldId, string componentId, string rulesJson, string rawRulesXml)
	{
		if (layoutItem == null || layoutFieldId == Guid.Empty)
		{
			return false;
		}

		LayoutDocument document = ReadLayout(layoutItem, layoutFieldId);
		if (document == null || document.Devices.Count == 0)
		{
			return false;
		}

		LayoutDocument documentToSave = document;
		DeviceLayout device = LayoutDocumentDevices.GetDevice(documentToSave, this.DefaultDevice() ?? Guid.Empty);
		if (device?.Renderings == null)
		{
			return false;
		}

		RenderingLayout rendering = device.Renderings
			.Cast<RenderingLayout>()
			.FirstOrDefault(r => string.Equals(FormatIdString(ContentIdFormat.Braced(r.Uid)), componentId, StringComparison.OrdinalIgnoreCase));
		if (rendering == null)
		{
			return false;
		}

		// Raw rules XML, when given, takes precedence over the JSON form.
		rendering.Rules = rawRulesXml != null
			? _layoutPayloads.ReadRules(rawRulesXml)
			: _layoutPayloads.ReadRulesJson(rulesJson);
		SaveLayoutDocument(layoutItem, layoutFieldId, documentToSave);

		return true;
	}

	/// <summary>
	/// Uses the same lookup order as UpdateRenderingParameters: the component's own layout item and
	/// field, then the page's final and shared fields.
	/// </summary>
	public override Task<ComponentData> UpdateRenderingRules(string componentId, string rulesJson, string? rawRulesXml = null)
	{
		componentId = FormatIdString(componentId);
		ComponentData component = GetComponent(componentId);
		if (component?.LayoutItem != null && component.LayoutFieldId.HasValue)
		{
			if (TryUpdateRenderingRulesOnLayoutItem(this.ResolveReference(component.LayoutItem), component.LayoutFieldId.Value, componentId, rulesJson, rawRulesXml))
			{
				return Task.FromResult(GetComponent(componentId));
			}
		}

		foreach (Guid layoutFieldId in new[] { WellKnownSystemFields.FinalLayout, WellKnownSystemFields.SharedLayout })
		{
			if (TryUpdateRenderingRulesOnLayoutItem(_page, layoutFieldId, componentId, rulesJson, rawRulesXml))
			{
				return Task.FromResult(GetComponent(componentId));
			}
		}

		throw new KeyNotFoundException("Component '" + componentId + "' not found.");
	}

	/// <summary>
	/// The rendering's datasource location field may list several "|"-separated locations. Each is
	/// resolved in turn, and the first that yields an item wins.
	/// </summary>
	protected virtual ContentItemDescriptor GetDatasourceFolderIfExists(ContentItemDescriptor pageItem, ContentItemDescriptor renderingItem)
	{
		if (pageItem == null || renderingItem == null)
		{
			return null;
		}

		string datasourceLocation = ReadField(renderingItem, "Datasource Location");
		List<string> datasourceLocations = new List<string>();
		if (!string.IsNullOrEmpty(datasourceLocation))
		{
			datasourceLocations = datasourceLocation.Split('|').ToList();
		}

		if (datasourceLocations.Any())
		{
			foreach (string location in datasourceLocations)
			{
				try
				{
					ContentItemDescriptor? folder;
					// A "query:" location is token-expanded and run relative to the page. A "./"
					// path is resolved below the page, and any other path through the default
					// lookup.
					if (location.StartsWith("query:", StringComparison.OrdinalIgnoreCase))
					{
						string query = location.Substring("query:".Length);
						query = ResolvePathTokens(query, pageItem);
						folder = FirstQueried(pageItem, query);
					}
					else
					{
						string path = ResolvePathTokens(location, pageItem);
						if (path.StartsWith("./"))
						{
							// Relative location below the page item.
							folder = this.RelativeItem(pageItem, path.Substring(2));
						}
						else
						{
							folder = ResolveDefault(path);
						}
					}
					if (folder != null)
					{
						return folder;
					}
				}
				catch (Exception ex)
				{
					// A location that throws is logged and skipped, so one bad entry does not stop
					// the remaining ones or the folder fallback.
					_traceLog.Error<RenderingsComponentProvider>("Error resolving datasource location " + location + ": " + ex.Message, ex);
				}
			}
		}

		// Fallback: the first child of the page whose name matches one of the components folder
		// names, case-insensitively. The folder names are tried in order.
		foreach (string folderName in GetComponentsFolderNames())
		{
			ContentItemDescriptor childFolder = Children(pageItem).FirstOrDefault(child => string.Equals(child.Name, folderName, StringComparison.OrdinalIgnoreCase));
			if (childFolder != null)
			{
				return childFolder;
			}
		}

		return null;
	}

	public override async Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId, string id, string name = null, bool addToSharedLayout = false)
	{
		Stopwatch totalStopwatch = Stopwatch.StartNew();
		try
		{
			Stopwatch targetLayoutStopwatch = Stopwatch.StartNew();
			// The layout item comes from the neighbouring renderings at the insert position, else
			// the page itself. The id argument is only written to the trace; the inner overload
			// makes its own id.
			ContentItemDescriptor layoutItem = GetTargetLayoutItemForInsertion(placeholderKey, placeholderIndex) ?? _page;
			TraceAddComponentProfile("create-component.resolve-target-layout-item", targetLayoutStopwatch, $"placeholderIndex={placeholderIndex} requestedComponentId={id ?? "(none)"} componentTypeId={componentTypeId} targetLayoutItem={DescribeItem(layoutItem)} addToSharedLayout={addToSharedLayout} placeholderKey=\"{placeholderKey}\"");

			Stopwatch innerStopwatch = Stopwatch.StartNew();
			ComponentData? createdComponent = await CreateComponent(placeholderKey, placeholderIndex, componentTypeId, addToSharedLayout, layoutItem, name);
			TraceAddComponentProfile("create-component.inner", innerStopwatch, $"createdComponentId={createdComponent?.Id ?? "(null)"} componentName=\"{createdComponent?.Name}\"");

			return createdComponent;
		}
		finally
		{
			TraceAddComponentProfile("create-component-total", totalStopwatch, $"componentTypeId={componentTypeId} placeholderKey=\"{placeholderKey}\" placeholderIndex={placeholderIndex}");
		}
	}

	/// <summary>
	/// Returns the layout item that both neighbouring renderings at the insert position come from,
	/// or null to mean the page. For index 2 in a placeholder [X, Y, Z], it compares the layout
	/// items of Y and Z. Index 0 and positions at or past the end return null.
	/// </summary>
	protected ContentItemDescriptor? GetTargetLayoutItemForInsertion(string placeholderKey, int placeholderIndex)
	{
		// Every device layout contributed by the item's layout fields; the
		// context device (a chain device under inheritance) is preferred.
		DeviceLayout device = this.ReadDeviceLayout(this.ReadLayout(true));
		// Grouped single pass — the placeholder's renderings stay in document
		// order because a device layout lists its renderings sequentially.
		var placeholderRenderings = device?.Renderings
			.Where(value => string.Equals(value.Placeholder, placeholderKey, StringComparison.OrdinalIgnoreCase))
			.ToList();
		if (placeholderRenderings == null || placeholderIndex < 1 || placeholderIndex >= placeholderRenderings.Count)
		{
			return null;
		}

		// The layout item a rendering came from is exactly what the editor
		// surface sees — insertion planning must target this item too.
		Guid? preUid = placeholderRenderings[placeholderIndex - 1].LayoutItemId;
		Guid? postUid = placeholderRenderings[placeholderIndex].LayoutItemId;

		// Neighbours from different layout items, or a rendering without one, leave the choice to
		// the caller.
		if (preUid.HasValue == false || preUid != postUid)
		{
			return null;
		}

		return ResolveDefault(preUid.Value);
	}

	/// <summary>
	/// Creates a component in a fixed order: rendering item, datasource template, datasource folder
	/// and item, default parameters, insertion, then re-reading. A later step depends on each
	/// earlier one.
	/// </summary>
	protected Task<ComponentData> CreateComponent(string placeholderKey, int placeholderIndex, Guid componentTypeId, bool addToSharedLayout, ContentItemDescriptor layoutItem, string providedName)
	{
		Stopwatch totalStopwatch = Stopwatch.StartNew();
		// The new id becomes both the rendering's uid and the datasource item's id, so the two can
		// be matched.
		string id = CreateComponentId();

		try
		{
			Stopwatch renderingLookupStopwatch = Stopwatch.StartNew();
			ContentItemDescriptor renderingItem = ResolveDefault(componentTypeId);
			TraceAddComponentProfile("create-component.load-rendering-item", renderingLookupStopwatch, $"componentTypeId={componentTypeId} renderingItem={DescribeItem(renderingItem)}");
			if (renderingItem == null)
			{
				throw new KeyNotFoundException($"Rendering item not found for component type '{componentTypeId}'.");
			}

			Stopwatch templateStopwatch = Stopwatch.StartNew();
			Guid templateId = GetDatasourceTemplateID(renderingItem);
			TraceAddComponentProfile("create-component.resolve-datasource-template", templateStopwatch, $"templateId={templateId}");

			ContentItemDescriptor createdDatasourceItem = null;

			// A rendering without a datasource template gets no datasource item. When there is a
			// template, a missing folder aborts before the layout is touched.
			if (templateId != Guid.Empty)
			{
				Stopwatch folderStopwatch = Stopwatch.StartNew();
				ContentItemDescriptor datasourceFolder = GetDatasourceFolder(_page, renderingItem);
				TraceAddComponentProfile("create-component.resolve-datasource-folder", folderStopwatch, "datasourceFolder=" + DescribeItem(datasourceFolder));
				if (datasourceFolder == null)
				{
					throw new InvalidOperationException("Could not determine datasource folder for rendering '" + ContentIdFormat.Braced(renderingItem.Id) + "'.");
				}

				Stopwatch datasourceStopwatch = Stopwatch.StartNew();
				createdDatasourceItem = templateId != Guid.Empty ? CreateDatasourceItem(datasourceFolder, templateId, id, providedName) : null;
				TraceAddComponentProfile("create-component.create-datasource-item", datasourceStopwatch, $"datasourceItem={DescribeItem(createdDatasourceItem)} providedName=\"{providedName}\"");
			}

			Stopwatch renderingParametersStopwatch = Stopwatch.StartNew();
			string renderingParameters = GetDefaultRenderingParameters(renderingItem);
			TraceAddComponentProfile("create-component.default-rendering-parameters", renderingParametersStopwatch, $"hasParameters={!string.IsNullOrEmpty(renderingParameters)}");

			Stopwatch insertStopwatch = Stopwatch.StartNew();
			InsertRendering(placeholderKey, placeholderIndex, addToSharedLayout, id, renderingItem, createdDatasourceItem, layoutItem, renderingParameters, true);
			TraceAddComponentProfile("create-component.insert-rendering", insertStopwatch, "componentId=" + id);
			Stopwatch getComponentStopwatch = Stopwatch.StartNew();
			// Re-read with profiling on, so the lookup phases of GetComponent are traced as part
			// of adding a component.
			ComponentData component = GetComponent(id, profileAddComponent: true);
			TraceAddComponentProfile("create-component.get-created-component", getComponentStopwatch, $"componentId={id} found={component != null}");
			return Task.FromResult(component);
		}
		finally
		{
			TraceAddComponentProfile("create-component-inner-total", totalStopwatch, $"componentId={id} componentTypeId={componentTypeId}");
		}
	}

	/// <summary>
	/// The folder a new datasource goes in: the first configured location of the rendering that
	/// resolves, else a components folder below the page; null when there is none.
	/// </summary>
	private ContentItemDescriptor GetDatasourceFolder(ContentItemDescriptor pageItem, ContentItemDescriptor renderingItem)
	{
		return GetDatasourceFolderIfExists(pageItem, renderingItem);
	}

	/// <summary>
	/// Creates the datasource item under the folder with the component id as its item id. The
	/// provided name is used when given, else the bare component id; either is made unique among
	/// the folder's children.
	/// </summary>
	private ContentItemDescriptor CreateDatasourceItem(ContentItemDescriptor folder, Guid templateId, string componentId, string providedName)
	{
		// The component id must parse as a guid. Without a provided name the item is named with
		// its 32 hex digits, and the unique-name helper resolves clashes with sibling names in the
		// folder.
		Guid itemId = Guid.Parse(componentId);
		string baseName = string.IsNullOrWhiteSpace(providedName) ? itemId.ToString("N") : providedName;
		string name = Utils.ComponentUtils.CreateUniqueComponentName(baseName, folder);
		using (SystemContentScope.Enter())
		{
			return CreateItem(folder, name, templateId, itemId);
		}
	}

	/// <summary>
	/// Adds a rendering to the final layout of the layout item (the shared layout when asked) at
	/// the given index of its placeholder, and saves the layout.
	/// </summary>
	private void InsertRendering(string placeholderKey, int placeholderIndex, bool addToSharedLayout, string componentId, ContentItemDescriptor renderingItem, ContentItemDescriptor datasourceItem, ContentItemDescriptor layoutItem, string renderingParameters, bool profileAddComponent = false)
	{
		// Chooses between the shared and final layout fields and tags the rendering with the
		// matching layout kind.
		Guid layoutFieldId = addToSharedLayout ? WellKnownSystemFields.SharedLayout : WellKnownSystemFields.FinalLayout;
		LayoutDocument document = ReadLayout(layoutItem, layoutFieldId);
		// A layout without a device to hold the rendering is an error, not a silent no-op.
		DeviceLayout device = ReadDeviceLayout(document)
			?? throw new InvalidOperationException("The layout of '" + layoutItem.Path + "' has no device to add the component to.");
		RenderingLayout rendering = new RenderingLayout(addToSharedLayout ? LayoutKind.Shared : LayoutKind.Final)
		{
			Uid = Guid.Parse(componentId),
			RenderingId = renderingItem.Id,
			Parameters = _layoutPayloads.ReadParameters(renderingParameters)
		};
		// The datasource is set both as an item id and as its braced raw text.
		if (datasourceItem != null)
		{
			rendering.DataSource.ItemId = datasourceItem.Id;
			rendering.DataSource.Raw = ContentIdFormat.Braced(datasourceItem.Id);
		}

		InsertAtPlaceholder(device, rendering, placeholderKey, placeholderIndex);
		SaveLayoutDocument(layoutItem, layoutFieldId, document, profileAddComponent);
	}

	/// <summary>
	/// Returns no default parameters here; overriding types can supply a parameter string, which is
	/// parsed when the rendering is created.
	/// </summary>
	protected virtual string GetDefaultRenderingParameters(ContentItemDescriptor renderingItem)
	{
		return null;
	}
}
