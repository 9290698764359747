/*
 * Implements component operations for a page's layout: finding placeholders, listing components,
 * checking placeholder keys, finding parent components, and duplicating, pasting, renaming and
 * sharing components. Renderings are read with ReadRenderings, matched by their braced UID, and
 * turned into ComponentData with MapComponentData. Placeholder keys are compared through alias
 * sets, so a full path, a path without its leading slash, a leaf name or a dynamic "name_id" form
 * can match each other. Writes go through InsertRendering for layout changes, and through CopyDeep
 * or EditorContractMutations for datasource items inside SystemContentScope. The operations share
 * the current page in _page, and shared-folder moves share the SharedFolderMoveLocks map.
 */
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using System.Collections.Concurrent;
using Ixrovik.Utils;
using Ixrovik.Security;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.XPath;

namespace Ixrovik.ComponentProviders
{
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
        /// Reads the layout item's "Path" field, maps it to a file on disk, and returns the
        /// distinct first-group captures of LayoutPlaceholderRegex over the file's text. It never
        /// throws: a missing path, a missing file or any exception all give an empty list.
        /// </summary>
        protected virtual List<string> GetRootPlaceholdersFromLayoutView()
        {
            try
            {
                var layout = ReadLayoutItem();
                var layoutPath = ReadField(layout, "Path");
                if (string.IsNullOrWhiteSpace(layoutPath))
                {
                    return new List<string>();
                }

                // The first attempt maps the field value exactly as stored.
                var physicalPath = FileUtils.MapPath(layoutPath);
                if (string.IsNullOrWhiteSpace(physicalPath) || !File.Exists(physicalPath))
                {
                    // Second attempt with the path rebuilt as "~/" plus the value without leading
                    // '~' and '/' characters, so "Views/Main.cshtml", "/Views/Main.cshtml" and
                    // "~/Views/Main.cshtml" all become "~/Views/Main.cshtml".
                    physicalPath = FileUtils.MapPath("~/" + layoutPath.TrimStart('~', '/'));
                }

                if (string.IsNullOrWhiteSpace(physicalPath) || !File.Exists(physicalPath))
                {
                    return new List<string>();
                }

                var viewContent = File.ReadAllText(physicalPath);
                // Blank captures are dropped and duplicates are removed case-insensitively, so
                // "Header" and "header" become one entry that keeps the first spelling found in
                // the file.
                return LayoutPlaceholderRegex.Matches(viewContent)
                    .Cast<Match>()
                    .Select(match => match.Groups[1].Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                // A parse failure is logged as a warning with the page path, and the caller then
                // gets the same empty list as for a layout with no placeholders.
                _traceLog.Warn<RenderingsComponentProvider>("Failed to parse layout placeholders for '" + _page.Path + "'. " + ex.Message, ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Takes placeholders from the layout item named in the page's device layout instead of
        /// from a view file. It returns an empty list when no device layout or layout id is found,
        /// or when that id does not resolve.
        /// </summary>
        private List<string> GetRootPlaceholdersFromLayoutFieldFallback()
        {
            var devices = ReadLayout(true);
            // A null layout makes this comparison false rather than true, so only a layout read
            // with zero devices switches the second read to true.
            bool defaultLayout = devices?.Devices.Count == 0;
            var deviceLayout = ReadDeviceLayout(ReadLayout(defaultLayout));

            // The pattern match both checks that LayoutId has a value and unwraps it as a Guid
            // before resolving it.
            var layout = deviceLayout?.LayoutId is Guid layoutId ? ResolveDefault(layoutId) : null;
            return layout != null ? GetPlaceholders(layout) : new List<string>();

        }

        /// <summary>
        /// Returns the child placeholder keys a component exposes. These are the placeholders of
        /// its rendering item, each qualified with the component's own placeholder and braced UID.
        /// IsValidPlaceholder uses this list to accept keys that point inside a container
        /// component.
        /// </summary>
        public override List<string> GetPlaceholders(string componentId)
        {
            componentId = FormatIdString(componentId);
            var renderings = ReadRenderings();
            
            // The match is against the braced UID form, so it succeeds only when FormatIdString
            // turns the caller's id into that same form, ignoring case.
            var rendering = renderings.FirstOrDefault(r => Utils.ContentIdFormat.Braced(r.Uid).Equals(componentId, StringComparison.OrdinalIgnoreCase));
            // A component that is not on the page, or that has no placeholder, exposes no child
            // placeholders.
            if (rendering == null || string.IsNullOrEmpty(rendering.Placeholder))
                return new List<string>();

            // Get placeholders from the layout view (e.g. Placeholder("header"))
            var layoutPlaceholders = GetPlaceholders(ReadRenderingItem(rendering));

            // Prefix each with the rendering's placeholder path and the rendering's unique ID
            // Example: "main/header-{1D2C...}-0"
            return layoutPlaceholders.Select(p => $"{rendering.Placeholder}/{p}-{Utils.ContentIdFormat.Braced(rendering.Uid)}-0").ToList();
        }

		/// <summary>
		/// Lists the page's renderings whose placeholder alias-matches the key, in the order
		/// ReadRenderings returns them. Because leaf names are aliases, the key "header" also
		/// matches a rendering stored under "main/header".
		/// </summary>
		public override List<ComponentData> GetComponents(string placeholderKey)
		{
			return ReadRenderings()
				.Where(rendering => !string.IsNullOrEmpty(rendering.Placeholder))
				.Where(rendering => MatchesAnyPlaceholder(placeholderKey, new[] { rendering.Placeholder }))
				.ToList()
				.Select(rendering => MapComponentData(rendering))
				.ToList();
		}
        
        /// <summary>
        /// Accepts a key in three ways, in order: it matches a root placeholder, its text after the
        /// last underscore is a component GUID whose child placeholders it matches, or
        /// ExtractParentIdFromPlaceholder yields a GUID whose child placeholders it matches.
        /// CopyComponentFrom calls this before inserting anything.
        /// </summary>
        public override bool IsValidPlaceholder(string functionArgsPlaceholder)
        {
            if (string.IsNullOrWhiteSpace(functionArgsPlaceholder))
                return false;

            // Keep the root placeholder list as a strict fast-path. Sitecore's editor handles component payload
            // placement, but the arbitrary mutation contract still needs to reject placeholders that do not exist.
            if (MatchesAnyPlaceholder(functionArgsPlaceholder, GetRootPlaceholders()))
                return true;

            // Sitecore inserts components from the container component's runtime key. Older local editorField
            // payloads may be keyed by the rendering UID, so accept direct-child placeholders from component ids
            // and from ids embedded in dynamic placeholder names.
            if (TryParseParentComponentId(functionArgsPlaceholder, out var parentComponentId))
            {
                // Once a parent id parses from the underscore suffix, its result is final, and the
                // dynamic-placeholder check below is not tried.
                return MatchesAnyPlaceholder(functionArgsPlaceholder, GetPlaceholders(Utils.ContentIdFormat.Braced(parentComponentId)));
            }

            // This path is reached only when the underscore suffix is missing or is not a GUID.
            // The extracted text must also parse as a GUID.
            var parentIdFromPlaceholder = ExtractParentIdFromPlaceholder(functionArgsPlaceholder);
            return !string.IsNullOrWhiteSpace(parentIdFromPlaceholder)
                   && Guid.TryParse(parentIdFromPlaceholder, out var parentIdFromDynamicPlaceholder)
                   && MatchesAnyPlaceholder(functionArgsPlaceholder, GetPlaceholders(Utils.ContentIdFormat.Braced(parentIdFromDynamicPlaceholder)));
        }

        /// <summary>
        /// Takes the text after the last underscore as a possible parent GUID. For
        /// "column_1D2C0000-0000-0000-0000-000000000000", the text after '_' is parsed. Hyphenated
        /// GUIDs contain no underscore, so the last underscore separates the id cleanly.
        /// </summary>
        private static bool TryParseParentComponentId(string placeholder, out Guid parentComponentId)
        {
            // On every false return the out value stays Guid.Empty.
            parentComponentId = Guid.Empty;
            if (string.IsNullOrWhiteSpace(placeholder))
                return false;

            // Extract the parent key only; do not infer broader parent or child permissions from this shape.
            var lastSeparator = placeholder.LastIndexOf('_');
            // A leading underscore ("_x") or a trailing one ("main_") leaves no name or no id
            // part, so the key is rejected.
            if (lastSeparator <= 0 || lastSeparator >= placeholder.Length - 1)
                return false;

            // Guid.TryParse accepts braced and unbraced forms, so both "_{guid}" and "_guid"
            // suffixes parse.
            var possibleParentId = placeholder.Substring(lastSeparator + 1).Trim();
            return Guid.TryParse(possibleParentId, out parentComponentId);
        }

        /// <summary>
        /// True when any alias of the requested key equals, ignoring case, any alias of any
        /// non-blank valid placeholder. For example, "/main/content" has the alias "content" and so
        /// matches a valid entry "content" or "main/content".
        /// </summary>
        private static bool MatchesAnyPlaceholder(string requestedPlaceholder, IEnumerable<string> validPlaceholders)
        {
            if (string.IsNullOrWhiteSpace(requestedPlaceholder) || validPlaceholders == null)
                return false;

            // The requested aliases go into a case-insensitive set so that each valid alias can be
            // looked up in a single step.
            var requestedAliases = new HashSet<string>(GetPlaceholderAliases(requestedPlaceholder), StringComparer.OrdinalIgnoreCase);
            if (requestedAliases.Count == 0)
                return false;

            foreach (var validPlaceholder in validPlaceholders)
            {
                if (string.IsNullOrWhiteSpace(validPlaceholder))
                    continue;

                foreach (var validAlias in GetPlaceholderAliases(validPlaceholder))
                {
                    if (requestedAliases.Contains(validAlias))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazily yields the alternative spellings of a placeholder key: the trimmed key, the key
        /// without leading slashes, the segment after the last slash, the settings-normalized key,
        /// and both GUID forms of a dynamic leaf. The same value may be yielded more than once,
        /// which the callers tolerate.
        /// </summary>
        private static IEnumerable<string> GetPlaceholderAliases(string placeholder)
        {
            if (string.IsNullOrWhiteSpace(placeholder))
                yield break;

            var trimmed = placeholder.Trim();
            yield return trimmed;

            // TrimStart removes every leading slash, so "//main" yields "main".
            if (trimmed.StartsWith("/", StringComparison.Ordinal))
                yield return trimmed.TrimStart('/');

            var leaf = trimmed;
            var slash = leaf.LastIndexOf('/');
            // A key ending in '/' yields no leaf alias, and leaf stays the whole trimmed key for
            // the dynamic check below.
            if (slash >= 0 && slash < leaf.Length - 1)
            {
                leaf = leaf.Substring(slash + 1);
                yield return leaf;
            }

            var normalized = NormalizePlaceholderKeyForSettings(trimmed);
            if (!string.IsNullOrWhiteSpace(normalized))
                yield return normalized;

            // The dynamic pattern runs on the leaf only, so "main/column_{guid}" is checked as
            // "column_{guid}".
            var dynamicMatch = DynamicPlaceholderLeafRegex.Match(leaf);
            if (dynamicMatch.Success)
            {
                var placeholderName = dynamicMatch.Groups["name"].Value;
                if (Guid.TryParse(dynamicMatch.Groups["id"].Value, out var ownerId))
                {
                    // Yielding both the braced and the unbraced id lets "column_{guid}" and
                    // "column_guid" match each other, whichever form either side uses.
                    var ownerIdWithBraces = Utils.ContentIdFormat.Braced(ownerId);
                    var ownerIdWithoutBraces = ownerIdWithBraces.Trim('{', '}');
                    yield return placeholderName + "_" + ownerIdWithBraces;
                    yield return placeholderName + "_" + ownerIdWithoutBraces;
                }
            }
        }

		/// <summary>
		/// Finds the rendering with the given UID, takes a parent id from that rendering's
		/// placeholder, and maps the rendering whose braced UID equals that id. It returns null if
		/// the child is missing, has no placeholder, or no rendering has the extracted id.
		/// </summary>
		public override ComponentData GetParentComponent(string componentId)
        {
            componentId = FormatIdString(componentId);
            var renderings = ReadRenderings();
            
            // 1. Find the child rendering
            var childRendering = renderings.FirstOrDefault(
                r => Utils.ContentIdFormat.Braced(r.Uid).Equals(componentId, StringComparison.OrdinalIgnoreCase)
            );

            if (childRendering == null || string.IsNullOrEmpty(childRendering.Placeholder))
                return null;

            // 2. Extract the Parent ID
            string parentId = ExtractParentIdFromPlaceholder(childRendering.Placeholder);

            // 3. Find the parent rendering and map it
            var parentRendering = renderings.FirstOrDefault(
                r => Utils.ContentIdFormat.Braced(r.Uid).Equals(parentId, StringComparison.OrdinalIgnoreCase)
            );

            // A null or unmatched parent id leaves parentRendering null, so the method returns
            // null instead of throwing.
            return parentRendering != null ? MapComponentData(parentRendering) : null;
        }

        /// <summary>
        /// Inserts a copy of a component right after it in the same placeholder, with a new UID and
        /// a deep copy of its datasource item in the same folder. Everything runs synchronously,
        /// and the returned task is already complete.
        /// </summary>
        public override Task<ComponentData> DuplicateComponent(string componentId, Dictionary<string, string> idMap)
        {
            componentId = FormatIdString(componentId);
            // A map passed in by the caller is filled in place, starting with the
            // old-datasource-id to new-UID entry below, and is then handed to CopyDeep.
            if (idMap == null) idMap = new Dictionary<string, string>();

            var renderings = ReadRenderings().ToList();
            var rendering = renderings.FirstOrDefault(r =>
                string.Equals(FormatIdString(Utils.ContentIdFormat.Braced(r.Uid)), componentId, StringComparison.OrdinalIgnoreCase));
            if (rendering == null)
            {
                // Fallback lookup: the id may be a datasource item id, in which case the first
                // rendering using that datasource is the source.
                rendering = renderings.FirstOrDefault(r =>
                    !string.IsNullOrWhiteSpace(Datasource(r))
                    && string.Equals(FormatIdString(Datasource(r)), componentId, StringComparison.OrdinalIgnoreCase));
            }

            if (rendering == null)
                throw new KeyNotFoundException($"Component '{componentId}' not found.");

            // Without a placeholder there is no sibling list to place the copy in.
            if (string.IsNullOrWhiteSpace(rendering.Placeholder))
                throw new InvalidOperationException($"Component '{componentId}' has no placeholder.");

            // 2. Find Siblings (Rendering items with the same placeholder)
            var siblings = renderings
                .Where(r => !string.IsNullOrEmpty(r.Placeholder) &&
                            r.Placeholder.Equals(rendering.Placeholder, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var sourceUniqueId = FormatIdString(Utils.ContentIdFormat.Braced(rendering.Uid));
            // The index counts only renderings in the same placeholder, ignoring case. If the
            // source is the second of three, it is at index 1 and the copy is inserted at position
            // 2.
            var sourceIndex = siblings.FindIndex(r =>
                string.Equals(FormatIdString(Utils.ContentIdFormat.Braced(r.Uid)), sourceUniqueId, StringComparison.OrdinalIgnoreCase));
            if (sourceIndex < 0)
            {
                // Defensive fallback: insert at end of this placeholder if source cannot be matched exactly.
                sourceIndex = siblings.Count;
            }
            
			// The rendering definition item is needed because InsertRendering creates the copy
			// from it.
			var renderingItemDesc = ReadRenderingItem(rendering);
            if (renderingItemDesc == null)
                throw new InvalidOperationException("Rendering item not found for component '" + componentId + "'.");

            string newUniqueId = CreateComponentId();
            ContentItemDescriptor clonedDatasource = null;

			// Datasource details come from the fully mapped component, so both the stored
			// datasource value and the resolved item are at hand.
			var sourceComponent = MapComponentData(rendering, true);
            var datasourceId = sourceComponent?.RenderingDefinition?.Datasource;
			var datasource = ResolveReference(sourceComponent?.DataSourceItem);
            // Components without a datasource value skip cloning, and clonedDatasource stays null
            // for the insert.
            if (!string.IsNullOrWhiteSpace(datasourceId))
            {
                if (datasource == null)
                    throw new KeyNotFoundException($"Datasource item '{datasourceId}' not found for component '{componentId}'.");

                // The clone goes next to the original, so a datasource item with no parent cannot
                // be duplicated.
                if (Parent(datasource) == null)
                    throw new InvalidOperationException($"Cannot duplicate datasource item '{datasource.Path}' because it has no parent.");

                // 4. Always clone sibling datasource in the same folder.
                idMap[datasource.Id.ToString()] = newUniqueId;
                // A trailing number is stripped before a unique name is made, so "Hero Banner 2"
                // becomes the base "Hero Banner". A name with no space, or a final word that is
                // not an integer, is kept whole.
                var baseName = datasource.Name?.Trim() ?? string.Empty;
                var lastSpace = baseName.LastIndexOf(' ');
                if (lastSpace > 0 && int.TryParse(baseName.Substring(lastSpace + 1), out _))
                {
                    baseName = baseName.Substring(0, lastSpace).Trim();
                }
                var newName = Utils.ComponentUtils.CreateUniqueComponentName(baseName, Parent(datasource));
                // Only the deep copy runs inside the scope returned by SystemContentScope.Enter.
                // The scope is disposed once the copy returns.
                using (SystemContentScope.Enter())
                {
                    clonedDatasource = CopyDeep(datasource, Parent(datasource), newName, idMap);
                }
            }

            // Parameters are run through _layoutPayloads.WriteParameters instead of being reused
            // as the source's raw value.
            var newParameters = _layoutPayloads.WriteParameters(rendering.Parameters);
            // The copy lands at the position just after the source within the same placeholder.
            InsertRendering(
                rendering.Placeholder,
                sourceIndex + 1,
                false,
                newUniqueId,
                renderingItemDesc,
                clonedDatasource,
                _page,
                newParameters);

            // Get and return the new component data
            var newComponent = GetComponent(newUniqueId);
            // The component is read back from the page's layout after the insert, so any missing
            // datasource reference is filled in from the clone, and the display name follows the
            // datasource item's name.
            if (newComponent != null)
            {
                if (newComponent.DataSourceItem == null)
                    newComponent.DataSourceItem = clonedDatasource.ToContentItemReference();

                if (newComponent.DataSourceItem != null)
                    newComponent.Name = newComponent.DataSourceItem.Name;
            }

            return Task.FromResult(newComponent);
        }

        /// <summary>
        /// Pastes a component from another provider into a placeholder on this page at targetIndex.
        /// It checks that the placeholder exists and allows the rendering. A non-shared datasource
        /// is copied into this page's datasource folder, while a shared datasource is referenced as
        /// is.
        /// </summary>
        public Task<ComponentData> CopyComponentFrom(
            IComponentsProvider sourceProvider,
            ComponentData sourceComponent,
            string targetPlaceholderKey,
            int targetIndex,
            Dictionary<string, string> idMap)
        {
            if (sourceComponent == null)
                throw new ArgumentNullException(nameof(sourceComponent));

            if (string.IsNullOrWhiteSpace(targetPlaceholderKey))
                throw new InvalidOperationException("A target placeholder is required to paste a component.");

            if (idMap == null)
                idMap = new Dictionary<string, string>();

            // The rendering item is resolved from the component's reference first. If that fails,
            // the GUID in RenderingDefinition.ItemID is described in this page's store.
            var renderingItem = sourceComponent.RenderingItem != null
                ? ResolveReference(sourceComponent.RenderingItem)
                : null;
            if (renderingItem == null)
            {
                if (Guid.TryParse(sourceComponent.RenderingDefinition?.ItemID ?? string.Empty, out var renderingItemId))
                    renderingItem = ContractComponentReads.Describe(_page.StoreId, renderingItemId);
            }

            if (renderingItem == null)
                throw new InvalidOperationException($"Rendering item not found for component '{sourceComponent.Name}'.");

            // The placeholder is checked before the insert-options lookup and before anything is
            // written.
            if (!IsValidPlaceholder(targetPlaceholderKey))
                throw new InvalidOperationException($"Placeholder '{targetPlaceholderKey}' does not exist on '{_page.Name}'.");

            var allowedInserts = GetInsertOptions(new GetInsertOptionsRequest(targetPlaceholderKey, default(LayoutMode))) ?? new List<ComponentType>();
            // An empty insert-options list places no restriction. A non-empty list must contain
            // the rendering item's id, or the paste is rejected.
            if (allowedInserts.Count > 0 && allowedInserts.All(option => option.Id != renderingItem.Id))
                throw new InvalidOperationException($"'{renderingItem.DisplayName ?? renderingItem.Name}' is not allowed in placeholder '{targetPlaceholderKey}'.");

            var targetRenderingId = CreateComponentId();
            var sourceDatasource = sourceComponent.DataSourceItem != null
                ? ResolveReference(sourceComponent.DataSourceItem)
                : null;
            ContentItemDescriptor targetDatasource = null;

            if (sourceDatasource != null)
            {
                // A shared datasource stays shared: the pasted rendering points at the same item,
                // and no copy is made.
                if (sourceComponent.IsShared)
                {
                    targetDatasource = sourceDatasource;
                }
                else
                {
                    // Non-shared datasources are copied into this page's datasource folder for the
                    // rendering type, not next to the source item.
                    var datasourceFolder = GetDatasourceFolder(_page, renderingItem);
                    if (datasourceFolder == null)
                        throw new InvalidOperationException($"Could not determine datasource folder for rendering '{renderingItem.DisplayName ?? renderingItem.Name}' on '{_page.Name}'.");

                    idMap[sourceDatasource.Id.ToString()] = targetRenderingId;
                    // If the datasource has no name, the rendering item's name is used as the
                    // base. A trailing integer is stripped as in DuplicateComponent, so "Card 3"
                    // becomes "Card".
                    var sourceName = sourceDatasource.Name?.Trim() ?? renderingItem.Name;
                    var lastSpace = sourceName.LastIndexOf(' ');
                    if (lastSpace > 0 && int.TryParse(sourceName.Substring(lastSpace + 1), out _))
                        sourceName = sourceName.Substring(0, lastSpace).Trim();

                    var targetName = Utils.ComponentUtils.CreateUniqueComponentName(sourceName, datasourceFolder);
                    using (SystemContentScope.Enter())
                    {
                        targetDatasource = CopyDeep(sourceDatasource, datasourceFolder, targetName, idMap);
                    }
                }
            }

            // Parameters are passed unchanged, unlike DuplicateComponent, which rewrites them
            // through _layoutPayloads.
            var parameters = sourceComponent.RenderingDefinition?.Parameters;
            InsertRendering(
                targetPlaceholderKey,
                targetIndex,
                false,
                targetRenderingId,
                renderingItem,
                targetDatasource,
                _page,
                parameters);

            // The pasted component is read back from the page, and its datasource reference and
            // name are filled in from the target datasource when needed.
            var pastedComponent = GetComponent(targetRenderingId);
            if (pastedComponent != null)
            {
                if (pastedComponent.DataSourceItem == null && targetDatasource != null)
                    pastedComponent.DataSourceItem = targetDatasource.ToContentItemReference();

                if (pastedComponent.DataSourceItem != null)
                    pastedComponent.Name = pastedComponent.DataSourceItem.Name;
            }

            return Task.FromResult(pastedComponent);
        }

        /// <summary>
        /// Renames the datasource item behind a component and returns the updated component data.
        /// The id is first taken as a rendering UID and, failing that, as a datasource item id.
        /// </summary>
        public override Task<ComponentData> RenameComponent(string componentId, string newName)
        {
            componentId = FormatIdString(componentId);
            if (string.IsNullOrWhiteSpace(newName))
                throw new ArgumentException("New component name cannot be empty.", nameof(newName));

            newName = newName.Trim();

            // Exact by rendering UID first, then fall back to the datasource item id.
            var rendering = ReadRenderings()
                .FirstOrDefault(r =>
                    string.Equals(
                        FormatIdString(Utils.ContentIdFormat.Braced(r.Uid)),
                        componentId,
                        StringComparison.OrdinalIgnoreCase
                    ));

            // The datasource item to rename is found through one of the two branches below.
            ContentItemDescriptor datasource = null;

            if (rendering != null)
            {
                var info = MapComponentData(rendering, true);
                var datasourceId = info?.RenderingDefinition?.Datasource;
                if (string.IsNullOrWhiteSpace(datasourceId))
                    throw new InvalidOperationException($"Component '{componentId}' does not have a datasource item to rename.");

				// A component found by UID must have both a datasource value and an item that
				// resolves, or the rename fails before any write.
				datasource = ResolveReference(info.DataSourceItem);
                if (datasource == null)
                    throw new KeyNotFoundException($"Datasource item '{datasourceId}' not found for component '{componentId}'.");
            }
            else
            {
				// The id is looked up as an item in the page's store and language, which handles
				// callers that pass the datasource id directly.
				if (Guid.TryParse(componentId, out var componentGuid))
                    datasource = ContractComponentReads.Describe(_page.StoreId, componentGuid, _page.LanguageName);
				if (datasource == null)
                    throw new KeyNotFoundException($"Component '{componentId}' not found.");
            }

            var parent = Parent(datasource);

            // The unique name is made among the parent's children, with the item's own id passed
            // as well. Items without a parent take the trimmed name as given.
            var uniqueName = parent != null
                ? Utils.ComponentUtils.CreateUniqueComponentName(
                    newName,
                    parent,
                    datasource.Id
                )
                : newName;

            // The comparison is ordinal, so a change of case alone, such as "hero" to "Hero",
            // still triggers a rename. An identical name skips the write entirely.
            if (!string.Equals(datasource.Name, uniqueName, StringComparison.Ordinal))
            {
                using (SystemContentScope.Enter())
                {
                    var datasourceBackend = EditorContractMutations.BackendFor(ContractComponentReads.Stores, datasource.StoreId, "component datasource");
                    // The reference and token are built from the item's store, id, language and
                    // version as read before this write, and both are handed to Rename.
                    var (datasourceRef, datasourceToken) = EditorContractMutations.ChangeExpectation(datasourceBackend, datasource.StoreId, datasource.Id, datasource.LanguageName, datasource.Version, "component datasource");
                    EditorContractMutations.Rename(datasourceBackend, datasourceRef, datasourceToken, uniqueName, "component datasource");
                    // The item is read again so the returned data carries the name as stored.
                    datasource = ResolveReference(datasource.ToContentItemReference());
                }
            }

            // For a rendering match, the component is re-mapped after the rename. Its name comes
            // from its datasource reference, or from the renamed item when the mapping lacks one.
            if (rendering != null)
            {
                var component = MapComponentData(rendering, true);
                if (component != null)
                {
                    if (component.DataSourceItem != null)
                        component.Name = component.DataSourceItem.Name;
                    else
                    {
                        component.Name = datasource.Name;
                        component.DataSourceItem = datasource.ToContentItemReference();
                    }
                }

                return Task.FromResult(component);
            }

            // When the id was a datasource id, the result is built from the item itself, with the
            // caller's normalized id as Id.
            return Task.FromResult<ComponentData>(new ComponentData
            {
                Id = componentId,
                Name = datasource.Name,
                Type = datasource.TemplateName,
                DataSourceItem = datasource.ToContentItemReference()
            });
        }

        /// <summary>
        /// Returns the component that owns a dynamic placeholder, or null when the key is blank or
        /// no parent id can be extracted.
        /// </summary>
        public override ComponentData GetParentComponentFromPlaceholder(string placeholderKey)
        {
            if (string.IsNullOrWhiteSpace(placeholderKey))
                return null;

            var parentIdStr = ExtractParentIdFromPlaceholder(placeholderKey);
            if (string.IsNullOrEmpty(parentIdStr))
                return null;

            return GetComponent(parentIdStr);
        }

		/// <summary>
		/// Offers the site root's "Shared Components" child, matched by name ignoring case, as the
		/// folder for shared components. If that child is absent, the site root itself is offered,
		/// and both cases allow user selection. Without a site root it returns null.
		/// </summary>
		public override SharedComponentTargetInfo GetSharedComponentTarget(string componentId)
		{
			var siteRoot = GetSiteRootDescriptor();
			if (siteRoot == null)
				return null;

			var sharedFolder = ContractComponentReads.Children(siteRoot)
				.FirstOrDefault(child => string.Equals(child.Name, "Shared Components", StringComparison.OrdinalIgnoreCase));
			if (sharedFolder == null)
			{
				return new SharedComponentTargetInfo
				{
					RootFolderId = Utils.ContentIdFormat.Braced(siteRoot.Id),
					RootFolderPath = siteRoot.Path,
					AllowUserSelection = true
				};
			}

			return new SharedComponentTargetInfo
			{
				RootFolderId = Utils.ContentIdFormat.Braced(sharedFolder.Id),
				RootFolderPath = sharedFolder.Path,
				AllowUserSelection = true
			};
		}

		/// <summary>
		/// Turns a page-local component into a shared one by moving its datasource item into the
		/// target folder under a unique name. The checks run in order: the component exists, has a
		/// datasource that resolves, is not already shared, and the target folder resolves. The
		/// component is then re-read.
		/// </summary>
		public override Task<ComponentData> ConvertToShared(string componentId, string targetFolderId)
        {
            componentId = FormatIdString(componentId);

            var component = GetComponent(componentId);
            if (component == null)
                throw new KeyNotFoundException($"Component with ID {componentId} not found.");

            if (component.DataSourceItem == null)
                throw new InvalidOperationException($"Component {componentId} has no datasource item to convert.");

            var dsItem = ResolveReference(component.DataSourceItem) ?? throw new KeyNotFoundException($"Datasource for component {componentId} was not found.");
            if (component.IsShared)
                throw new InvalidOperationException($"Component {componentId} is already a shared component.");

            var targetFolder = ResolveDefault(targetFolderId);

            if (targetFolder == null)
            {
                throw new KeyNotFoundException($"Target folder with ID {targetFolderId} not found.");
            }

            // Preserve the original leaf name of the component's datasource item
            // and move that same item to the target folder.
            var desiredNameSource = dsItem.Name;

            // Eliminate races in concurrent conversions from different pages
            // where both can resolve the same unique name before either move is committed.
            var lockKey = _page.StoreId + ":" + Utils.ContentIdFormat.Braced(targetFolder.Id);
            var moveLock = SharedFolderMoveLocks.GetOrAdd(lockKey, _ => new object());

            using (SystemContentScope.Enter())
            {
                // A C# lock serializes only threads of this process that use the same object.
                lock (moveLock)
                {
                    // Re-resolve inside the lock to use the latest folder state.
                    var resolvedFolder = ResolveDefault(targetFolder.Id);
                    if (resolvedFolder == null)
                    {
                        throw new KeyNotFoundException($"Target folder with ID {targetFolderId} no longer exists.");
                    }

                    var newName = Utils.ComponentUtils.CreateUniqueComponentName(desiredNameSource, resolvedFolder, dsItem.Id);
                    var datasourceBackend = EditorContractMutations.BackendFor(ContractComponentReads.Stores, dsItem.StoreId, "shared component datasource");
                    var (datasourceRef, datasourceToken) = EditorContractMutations.ChangeExpectation(datasourceBackend, dsItem.StoreId, dsItem.Id, dsItem.LanguageName, dsItem.Version, "shared component datasource");
                    // If the store cannot give an exact coordinate for the folder, the exception
                    // is thrown before MoveWithNewName, so nothing moves.
                    var newParentRef = EditorContractMutations.ExactCoordinate(datasourceBackend, resolvedFolder.StoreId, resolvedFolder.Id, resolvedFolder.LanguageName, resolvedFolder.Version)
                        ?? throw new ContentWriteUnavailableException("The store " + resolvedFolder.StoreId + " serves no exact version of the shared folder; nothing was moved.");
                    EditorContractMutations.MoveWithNewName(datasourceBackend, datasourceRef, datasourceToken, newParentRef, newName, "shared component datasource");
                }
            }

            // Reading the component again after the move returns it with its datasource in the new
            // location.
            return Task.FromResult(GetComponent(componentId));
        }
    }
}
