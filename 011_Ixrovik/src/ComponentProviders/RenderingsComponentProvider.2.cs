/*
 * Binds one page item to the layout services of its store and supplies the helpers the provider's
 * component operations build on. The constructor picks each layout capability (writer, editable
 * reader, conditional writers, restorer, payload codec) either from the layout reader itself or
 * from the store registration. Later reads and writes go through those fields. Layout reads target
 * the page's own store, id, language and version, and use the default device or else the first
 * one. Renderings are projected into ComponentData with their rendering item and datasource
 * resolved against the page. Placeholder helpers find placeholder settings items, through a
 * placeholder extension when one exists and otherwise by walking the placeholder-settings tree, to
 * list placeholder keys and allowed renderings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Sites;
using Ixrovik.Utils;

namespace Ixrovik.ComponentProviders
{
    public partial class RenderingsComponentProvider : ComponentProviderBase,
        IEditableComponentLayoutProvider, IComponentCopyProvider, IComponentDatasourceAddUndoProvider,
        IComponentDatasourceCreateProvider, IComponentsProvider, IPageComponentCollectionProvider,
        IComponentDatasourceIntentMetadataProvider, IComponentDatasourceLeafDeleteProvider
    {
        /// <summary>
        /// Looks for a revision issuer in three places, in order: the layout reader itself, the
        /// extension catalog for this store, then the registration kept by the constructor. Returns
        /// null when none of them offers one.
        /// </summary>
        private Extensions.Revisions.IRevisionIssuanceExtension RevisionIssuance()
        {
            return (_layouts as Extensions.Revisions.IRevisionIssuanceExtension)
                   ?? _layoutExtensions?.Of<Extensions.Revisions.IRevisionIssuanceExtension>(_storeId)
                   ?? _compoundRegistration?.GetCapability<Extensions.Revisions.IRevisionIssuanceExtension>();
        }

        /// <summary>
        /// Guards conditional writes. The coordinate must name this exact page: store and locale
        /// must match ordinally, and item id and version must be equal. A null coordinate, or one
        /// for another item, language or version, is refused with ProviderUnsupported and nothing
        /// is written.
        /// </summary>
        private void RequirePageCoordinate(ContentEditCoordinate coordinate)
        {
            if (coordinate is null
                || !string.Equals(coordinate.Item.StoreId, _storeId, StringComparison.Ordinal)
                || coordinate.Item.ItemId != _page.Id
                || !string.Equals(coordinate.Locale, _page.LanguageName, StringComparison.Ordinal)
                || coordinate.Version != _page.Version)
            {
                throw new ContentOperationRefusedException(
                    ContentOperationRefusalReason.ProviderUnsupported,
                    "Conditional component authoring requires the exact page layout owner; cross-owner writes are not covered.");
            }
        }

        /// <summary>
        /// Only page and layouts are required. The page must carry a non-blank store id. A
        /// registration, whether passed directly or found in the registry, must belong to that same
        /// store. A layout payload codec must be found, or construction fails.
        /// </summary>
        public RenderingsComponentProvider(
            ContentItemDescriptor page,
            ILayoutReader layouts,
            ITraceLog traceLog,
            IContentStoreRegistry stores = null,
            ILayoutPayloadExtension layoutPayloads = null,
            ContentStoreRegistration exactRegistration = null,
            IContentExtensions operationExtensions = null,
            IxrovikSettings operationSettings = null,
            Func<ContentItemDescriptor, SiteDescriptor> operationSite = null)
            : base(operationExtensions)
        {
            _fallbackComponentsFolderNames = new[]
            {
                "Components",
                "Page Components",
                "Shared Components",
                "Data",
                "Content"
            };
            _page = page ?? throw new ArgumentNullException(nameof(page));
            _layouts = layouts ?? throw new ArgumentNullException(nameof(layouts));
            // Runs after the null check, so a page without a store id fails here with
            // InvalidOperationException rather than later.
            _storeId = RequireStore(page);
            // An explicit registration wins over a registry lookup. With neither, every capability
            // that comes only from the registration stays null.
            var registration = exactRegistration ?? stores?.Find(_storeId);
            if (registration is not null
                && !string.Equals(registration.Store.Id, _storeId, StringComparison.Ordinal))
            {
                throw new ArgumentException("The layout registration must match the selected store.", nameof(exactRegistration));
            }

            // A capability the reader implements itself takes precedence over the one offered by
            // the registration.
            _layoutWriter = layouts as ILayoutWriter ?? registration?.GetCapability<ILayoutWriter>();
            // A ContentLayoutDispatcher is never used as the editable reader, even if it
            // implements the interface; for it only the registration's editable reader is taken.
            _editableLayouts = layouts is ContentLayoutDispatcher
                ? registration?.GetCapability<IEditableLayoutReader>()
                : layouts as IEditableLayoutReader ?? registration?.GetCapability<IEditableLayoutReader>();
            _conditionalLayouts = layouts as IConditionalLayoutWriter ?? registration?.GetCapability<IConditionalLayoutWriter>();
            // Leaf deletes reverse the usual precedence: the registration's writer is preferred
            // over the reader. The flag records whether the registration supplied it.
            var deleteWriter = registration?.GetCapability<IConditionalLayoutLeafDeleteWriter>();
            _conditionalLayoutLeafDeletes = deleteWriter ?? layouts as IConditionalLayoutLeafDeleteWriter;
            _hasRegisteredLayoutLeafDeleteWriter = deleteWriter is not null;
            // Leaf creates come only from the registration, so without one this stays null.
            _conditionalLayoutLeafCreates = registration?.GetCapability<IConditionalLayoutLeafCreateWriter>();
            _compoundRegistration = registration;
            _layoutRestorer = layouts as IConditionalLayoutRestoreWriter
                              ?? registration?.GetCapability<IConditionalLayoutRestoreWriter>();
            // With no operation extensions but a registry, a catalog over the registry serves the
            // extension lookups used below.
            _layoutExtensions = operationExtensions
                                ?? (stores is null ? null : new CatalogContentExtensions(stores));
            // The chain ends in a throw, so a constructed provider always has a payload codec;
            // MapComponentData calls it without a null check.
            _layoutPayloads = layoutPayloads ?? _layoutExtensions?.Of<ILayoutPayloadExtension>(_storeId)
                              ?? throw new InvalidOperationException("The owning store has no layout payload codec.");
            // Kept apart from _layoutExtensions because OperationBuilt tests the raw argument, and
            // that choice decides how PageSite resolves the site.
            _operationExtensions = operationExtensions;
            _operationSettings = operationSettings;
            _operationSite = operationSite;

            // Falls back to the resolver's trace log when none is passed.
            _traceLog = traceLog ?? TraceLogResolver.Resolve();
        }

        /// <summary>
        /// True only when operation extensions were passed in; a catalog built from the registry
        /// does not count.
        /// </summary>
        private bool OperationBuilt => _operationExtensions is not null;

        private ContentItemDescriptor FirstQueried(ContentItemDescriptor item, string expression)
        {
            return ContractComponentReads.FirstSelected(_operationExtensions, item, expression);
        }

        /// <summary>
        /// A null item gives null and an empty path gives the item itself. A leading slash means an
        /// absolute path in the item's store and language. Otherwise each non-empty segment picks
        /// the first child whose name matches ignoring case, so "a//b" walks to child a, then its
        /// child b. Any missing segment returns null.
        /// </summary>
        private ContentItemDescriptor RelativeItem(ContentItemDescriptor item, string path)
        {
            if (item is null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(path))
            {
                return item;
            }

            if (path.StartsWith("/", StringComparison.Ordinal))
            {
                return ContractComponentReads.ItemAtPath(item.StoreId, path, item.LanguageName);
            }

            var current = item;
            foreach (var segment in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Children(current).FirstOrDefault(child =>
                    string.Equals(child.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (current is null)
                {
                    return null;
                }
            }

            return current;
        }

        private string ReadField(ContentItemDescriptor item, string field)
        {
            return item is null
                ? null
                : ContractComponentReads.FieldValue(item, field);
        }

        private ContentItemDescriptor ResolveDefault(Guid id)
        {
            return ContractComponentReads.Describe(_page.StoreId, id);
        }

        /// <summary>
        /// Text that parses as a Guid is looked up by id. Any other text is treated as an item path
        /// in the page's store.
        /// </summary>
        private ContentItemDescriptor ResolveDefault(string reference)
        {
            return Guid.TryParse(reference, out var identity)
                ? ContractComponentReads.Describe(_page.StoreId, identity)
                : ContractComponentReads.ItemAtPath(_page.StoreId, reference);
        }

        /// <summary>
        /// The reference's own database name is passed, with the page's store as the further
        /// argument.
        /// </summary>
        private ContentItemDescriptor ResolveReference(ContentItemReference reference)
        {
            return ContractComponentReads.ItemAt(
                reference,
                reference?.DatabaseName,
                _page.StoreId);
        }

        /// <summary>
        /// Looks the parent up in the item's language. A null item, or a root item whose parent id
        /// is Guid.Empty, gives null.
        /// </summary>
        private ContentItemDescriptor Parent(ContentItemDescriptor item)
        {
            return item is null || item.ParentId == Guid.Empty
                ? null
                : ContractComponentReads.Describe(item.StoreId, item.ParentId, item.LanguageName);
        }

        private IReadOnlyList<ContentItemDescriptor> Children(ContentItemDescriptor item)
        {
            return ContractComponentReads.Children(item);
        }

        private int VersionCount(ContentItemDescriptor item) => ContractComponentReads.VersionCount(item);

        /// <summary>
        /// Throws rather than guess a store when the id is null, empty or whitespace.
        /// </summary>
        private static string RequireStore(ContentItemDescriptor item)
        {
            if (string.IsNullOrWhiteSpace(item?.StoreId))
            {
                throw new InvalidOperationException("The content item has no explicit store identity.");
            }

            return item.StoreId;
        }

        /// <summary>
        /// Only the FinalLayout field id selects the final layout. Any other id, including
        /// Guid.Empty, reads the shared layout.
        /// </summary>
        private LayoutDocument ReadLayout(ContentItemDescriptor item, Guid fieldId) => _layouts.GetLayout(RequireStore(item), item.Id, item.LanguageName,
            item.Version,
            fieldId == WellKnownSystemFields.FinalLayout ? LayoutKind.Final : LayoutKind.Shared);

        /// <summary>
        /// Sets Kind on the caller's document from the field id before writing, so the document is
        /// changed even if the write fails. No expected revision is sent.
        /// </summary>
        private void WriteLayout(ContentItemDescriptor item, Guid fieldId, LayoutDocument document)
        {
            if (_layoutWriter is null)
            {
                throw new NotSupportedException("The owning store has no layout writer.");
            }

            document.Kind = fieldId == WellKnownSystemFields.FinalLayout
                ? LayoutKind.Final
                : LayoutKind.Shared;
            _layoutWriter.SetLayout(RequireStore(item), item.Id, item.LanguageName, item.Version, document, expectedRevision: null);
        }

        /// <summary>
        /// Null when the store defines no default device.
        /// </summary>
        private Guid? DefaultDevice() => _layouts.GetDefaultDeviceId(_storeId);

        private static string RenderingId(RenderingLayout rendering) => rendering?.RenderingId is Guid id ? ContentIdFormat.Braced(id) : null;

        /// <summary>
        /// Prefers the raw datasource text. Only when that is null is the item id formatted braced.
        /// A null rendering gives null.
        /// </summary>
        private static string Datasource(RenderingLayout rendering) => rendering?.DataSource?.Raw ?? (rendering?.DataSource?.ItemId is Guid id ? ContentIdFormat.Braced(id) : null);

        /// <summary>
        /// Creates a child under parent. If the template stub is of the well-known Branch type,
        /// creation goes through the branch path; otherwise it is a plain create. An itemId of
        /// Guid.Empty passes null, so the store picks the id. The parent must have an exact version
        /// in its language in the backend, or nothing is written. The result is then described
        /// again at its persisted version. If that fails, the exception warns that the item already
        /// exists.
        /// </summary>
        private ContentItemDescriptor CreateItem(ContentItemDescriptor parent, string name, Guid templateId,
            Guid itemId = default)
        {
            var template = ContractComponentReads.Stub(parent.StoreId, templateId);
            var grow =  template is not null && ContractTypes.IsWellKnown(
                      parent.StoreId,
                      template.Type,
                      ContentWellKnownType.Branch);

            var backend = EditorContractMutations.BackendFor(ContractComponentReads.Stores, parent.StoreId, "component item");
            var parentRef = EditorContractMutations.ExactCoordinate(backend, parent.StoreId, parent.Id,
                                parent.LanguageName, parent.Version)
                            ?? throw new ContentWriteUnavailableException(
                                $"The parent {parent.Path} has no version in {parent.LanguageName} that the store {parent.StoreId} can create under; nothing was written.");

            ContentRef created =  grow
                ? EditorContractMutations.CreateFromBranch(backend, parentRef, templateId, name,
                    itemId == Guid.Empty ? (Guid?)null : itemId, "component item")
                 : EditorContractMutations.Create(backend, parentRef, templateId, name,
                      itemId == Guid.Empty ? (Guid?)null : itemId, "component item");
            return ContractComponentReads.Describe(
                       created.StoreId,
                       created.ItemId,
                       created.Locale,
                       backend.Editable.PersistedVersionOf(created.Version))
                   ?? throw new ContentWriteException(
                       "The component item was created, but the store does not describe it. "
                       + "Inspect the result before retrying.");
        }

        /// <summary>
        /// Reads the page's own layout at its exact language and version; true selects final, false
        /// selects shared.
        /// </summary>
        private LayoutDocument ReadLayout(bool final)
        {
            return _layouts.GetLayout(
                _storeId,
                _page.Id,
                _page.LanguageName,
                _page.Version,
                final ? LayoutKind.Final : LayoutKind.Shared);
        }

        /// <summary>
        /// Uses the store's default device when it defines one, and otherwise the first device in
        /// the document. A null document gives null.
        /// </summary>
        private DeviceLayout ReadDeviceLayout(LayoutDocument document)
        {
            var id = DefaultDevice();
            return id is null
                ? document?.Devices.FirstOrDefault()
                : document?.GetDevice(id.Value);
        }

        /// <summary>
        /// Always reads the final layout. With no document or device the result is empty. Null
        /// placeholders become empty strings, so callers and ComponentData never see a null
        /// placeholder.
        /// </summary>
        private RenderingLayout[] ReadRenderings()
        {
            var layout = ReadLayout(true);
            var device = ReadDeviceLayout(layout);
            var renderings = device?.Renderings.ToArray()
                             ?? Array.Empty<RenderingLayout>();
            foreach (var rendering in renderings)
            {
                if (rendering.Placeholder is null)
                {
                    rendering.Placeholder = string.Empty;
                }
            }

            return renderings;
        }

        /// <summary>
        /// A blank reference gives null. A Guid is looked up by id and other text by path,
        /// optionally pinned to a language and version.
        /// </summary>
        private ContentItemDescriptor ResolveDescriptor(string reference, string language = null, int? version = null)
        {
            if (string.IsNullOrWhiteSpace(reference))
            {
                return null;
            }

            return Guid.TryParse(reference, out var id)
                ? ContractComponentReads.Describe(_page.StoreId, id, language, version)
                : ContractComponentReads.ItemAtPath(_page.StoreId, reference, language, version);
        }

        /// <summary>
        /// A missing or empty rendering id gives null. The lookup uses the page's language but no
        /// version.
        /// </summary>
        private ContentItemDescriptor ReadRenderingItem(RenderingLayout rendering)
        {
            return rendering.RenderingId is Guid id && id != Guid.Empty
                ? ContractComponentReads.Describe(_page.StoreId, id, _page.LanguageName)
                : null;
        }

        /// <summary>
        /// Returns the layout item of the default (or first) device of the final layout. Gives null
        /// when there is no device or it has no layout id.
        /// </summary>
        private ContentItemDescriptor ReadLayoutItem()
        {
            var device = ReadDeviceLayout(ReadLayout(true));
            return device?.LayoutId == null
                ? null
                : ResolveDefault(device.LayoutId.Value);
        }

        /// <summary>
        /// Write-side resolution, with no language or version pinning. A reference that resolves
        /// directly is returned as is. An unresolved one with the "local:" prefix is tried as a
        /// path below the page. For example, page /x/home with "local:/Data/a" looks up
        /// /x/home/Data/a.
        /// </summary>
        private ContentItemDescriptor ResolveDatasourceForWrite(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
            {
                return null;
            }

            var référence = ResolveDefault(reference);
            if (référence is not null
                || !reference.StartsWith("local:", StringComparison.OrdinalIgnoreCase))
            {
                return référence;
            }

            // Strips the prefix case-insensitively matched above, then trims; "local:" alone, or
            // followed only by spaces, gives null.
            var relativePath = reference["local:".Length..].Trim();
            return relativePath.Length == 0
                ? null
                : ResolveDefault(_page.Path.TrimEnd('/') + '/' + relativePath.TrimStart('/'));
        }

        /// <summary>
        /// Uses the same "local:" fallback as the write side. Then it describes the found item
        /// again in the page's language, pinned to the page version when that version is positive.
        /// If that pinned lookup finds nothing, the item's unpinned description in that language is
        /// returned.
        /// </summary>
        protected virtual ContentItemDescriptor ResolveDatasourceDescriptor(string reference)
        {
            if (string.IsNullOrWhiteSpace(reference))
            {
                return null;
            }

            var item = ResolveDescriptor(reference);
            if (item is null
                && reference.StartsWith("local:", StringComparison.OrdinalIgnoreCase))
            {
                var relativePath = reference["local:".Length..].Trim();
                if (relativePath.Length > 0)
                {
                    item = ResolveDescriptor(
                        _page.Path.TrimEnd('/') + '/' + relativePath.TrimStart('/'));
                }
            }

            if (item is null)
            {
                return null;
            }

            var exact = ContractComponentReads.Describe(
                _page.StoreId,
                item.Id,
                _page.LanguageName,
                _page.Version > 0 ? _page.Version : null);
            if (exact is null)
            {
                return ContractComponentReads.Describe(
                    _page.StoreId,
                    item.Id,
                    _page.LanguageName);
            }

            // A null version list counts as empty, which keeps the pinned result.
            var versions = ContractComponentReads.VersionNumbers(
                                    _page.StoreId,
                                    item.Id,
                                    _page.LanguageName)
                                ?? Array.Empty<int>();
            // If the store lists versions and the pinned one is not among them, the unpinned
            // description is used. For example, page version 3 with listed versions 1 and 2 swaps
            // the result, keeping the pinned one only if the unpinned lookup returns null.
            return versions.Count == 0 || versions.Contains(exact.Version)
                ? exact
                : ContractComponentReads.Describe(
                      _page.StoreId,
                      item.Id,
                      _page.LanguageName)
                  ?? exact;
        }

        /// <summary>
        /// Read projection: the rendering item is looked up in the page language and the datasource
        /// through ResolveDatasourceDescriptor.
        /// </summary>
        protected ComponentData MapComponentData(RenderingLayout rendering)
        {
            return MapComponentData(rendering, false);
        }

        /// <summary>
        /// writeProjection switches to the write-side resolvers: the rendering by its braced id
        /// with no language, and the datasource through ResolveDatasourceForWrite. The layout field
        /// is FinalLayout for renderings from the final layout and SharedLayout otherwise.
        /// </summary>
        private ComponentData MapComponentData(RenderingLayout rendering, bool writeProjection)
        {
            var uid = ContentIdFormat.Braced(rendering.Uid);
            var dataSource = Datasource(rendering) ?? string.Empty;
            var layoutFieldId = rendering.OriginKind == LayoutKind.Final
                ? WellKnownSystemFields.FinalLayout
                : WellKnownSystemFields.SharedLayout;

            var renderingItem = writeProjection
                ? ResolveDefault(RenderingId(rendering))
                : ReadRenderingItem(rendering);
            var datasourceItem = writeProjection
                ? ResolveDatasourceForWrite(dataSource)
                : ResolveDatasourceDescriptor(dataSource);

            // Name and Type both take the rendering item's name. HasPersonalization is true when
            // any rule exists. Missing parameters serialize as an empty string.
            return new ComponentData
                   {
                       Id = uid,
                       Name = renderingItem?.Name,
                       Type = renderingItem?.Name,
                       Placeholder = rendering.Placeholder,
                       DataSourceItem = ContentItemReferences.ToContentItemReference(datasourceItem),
                       IsShared = IsDatasourceShared(datasourceItem),
                       HasPersonalization = rendering.Rules.Rules.Count > 0,
                       LayoutItem = layoutFieldId != Guid.Empty ? ContentItemReferences.ToContentItemReference(_page) : null,
                       LayoutFieldId = layoutFieldId,
                       LayoutKind = rendering.OriginKind,
                       RenderingItem = ContentItemReferences.ToContentItemReference(renderingItem),
                       RenderingDefinition = new ComponentPresentationData
                       {
                           ItemID =
                               renderingItem == null ? null : ContentIdFormat.Braced(renderingItem.Id),
                           UniqueId = ContentIdFormat.Braced(rendering.Uid),
                           Placeholder = rendering.Placeholder,
                           Datasource = dataSource,
                           Parameters = _layoutPayloads.WriteParameters(rendering.Parameters) ?? string.Empty,
                           RulesXml = _layoutPayloads.WriteRules(rendering.Rules)
                       }
                   };
        }

        /// <summary>
        /// A datasource counts as shared when it lies outside the page's subtree: it is neither the
        /// page itself nor under page path + "/". Case is ignored. For page /home, /home/Data/a is
        /// local but /homepage/a is shared, because the slash is required. A missing path on either
        /// side gives false.
        /// </summary>
        protected virtual bool IsDatasourceShared(ContentItemDescriptor item)
        {
            if (string.IsNullOrEmpty(_page.Path) || string.IsNullOrEmpty(item?.Path))
            {
                return false;
            }

            return !string.Equals(item.Path, _page.Path, StringComparison.OrdinalIgnoreCase)
                   && !item.Path.StartsWith(
                       _page.Path + "/",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Diagnostic text: braced id plus quoted name, or "(null)" for a null reference.
        /// </summary>
        private static string DescribeReference(ContentItemReference item)
        {
            return item is null
                ? "(null)"
                : ContentIdFormat.Braced(item.Id) + " \"" + item.Name + '"';
        }

        /// <summary>
        /// Collects placeholder keys from two list fields of item. Each field holds pipe-separated
        /// ids of settings items. Each settings item gives its Placeholder Key field, or its own
        /// name when that key is "$name" in any case. Unknown ids and empty keys are skipped. Exact
        /// duplicates are removed, keeping first-seen order.
        /// </summary>
        private List<string> GetPlaceholders(ContentItemDescriptor item)
        {
            var keys = new List<string>();
            string[] fieldIds =
            {
                "{069A8361-B1CD-437C-8C32-A3BE78941446}",
                "{80334869-86DC-4472-AA89-44CF1B2F6C9B}"
            };

            foreach (var fieldId in fieldIds)
            {
                foreach (var settingsId in ParseIds(ReadPlaceholderList(item, fieldId)))
                {
                    var settings = ContractComponentReads.Describe(
                        _page.StoreId,
                        settingsId);
                    if (settings is null)
                    {
                        continue;
                    }

                    var key = ReadField(settings, "Placeholder Key");
                    if (string.Equals(key, "$name", StringComparison.OrdinalIgnoreCase))
                    {
                        key = settings.Name;
                    }

                    if (!string.IsNullOrEmpty(key))
                    {
                        keys.Add(key);
                    }
                }
            }

            return keys.Distinct().ToList();
        }

        /// <summary>
        /// The extension's projected list wins. The raw field is the fallback, and a null item
        /// gives null.
        /// </summary>
        private string ReadPlaceholderList(ContentItemDescriptor item, string field)
        {
            if (item is not null)
            {
                var projected = PlaceholderRenderings
                    ?.PlaceholderListOf(item, Guid.Parse(field));
                if (projected is not null)
                {
                    return projected;
                }
            }

            return ReadField(item, field);
        }

        /// <summary>
        /// Splits on '|' and drops parts that are not Guids or equal Guid.Empty. For example, an
        /// id, a non-id word and an empty part yield just the id. Null yields nothing.
        /// </summary>
        private static IEnumerable<Guid> ParseIds(string value)
        {
            return (value ?? string.Empty).Split('|')
                                            .Select(part => Guid.TryParse(part, out var id)
                                                                ? id
                                                                : Guid.Empty)
                                            .Where(id => id != Guid.Empty);
        }

        /// <summary>
        /// Lazy depth-first pre-order: each child comes before its own subtree. Recursion is as
        /// deep as the tree.
        /// </summary>
        private IEnumerable<ContentItemDescriptor> Descendants(ContentItemDescriptor root)
        {
            foreach (var child in ContractComponentReads.Children(root))
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Tries the extension's projection first. Otherwise it scans every descendant of the
        /// store's placeholder-settings root. Only when no extension exists, the key's last segment
        /// matches a name ignoring case, so "main/body" finds an item named "body". Then exact,
        /// case-sensitive name matches are used: with none or one, that is returned.
        /// </summary>
        protected ContentItemDescriptor ResolvePlaceholderSettingsDescriptor(string placeholderKey)
        {
            if (string.IsNullOrWhiteSpace(placeholderKey))
            {
                return null;
            }

            var extension = PlaceholderRenderings;
            if (extension is not null)
            {
                var projected = extension.PlaceholderSettingsOf(_page, placeholderKey);
                if (projected is not null)
                {
                    return projected;
                }
            }

            var root = ResolveDescriptor(
                PlaceOf(StorePlace.PlaceholderSettings));
            if (root is null)
            {
                return null;
            }

            var candidates = Descendants(root).ToList();
            if (extension is null)
            {
                var shortKey = placeholderKey[(placeholderKey.LastIndexOf('/') + 1)..];
                var byLastSegment = candidates.FirstOrDefault(item =>
                    string.Equals(item.Name, shortKey, StringComparison.OrdinalIgnoreCase));
                if (byLastSegment is not null)
                {
                    return byLastSegment;
                }
            }

            var exactName = candidates
                .Where(item => item.Name == placeholderKey)
                .ToList();
            if (exactName.Count <= 1)
            {
                return exactName.FirstOrDefault();
            }

            // Several exact matches: the page path's fourth split part is the preferred folder.
            // For /a/b/c/d the parts are "", a, b, c, so "c" is used. The first item whose path
            // contains "/c/" wins, or else the first match.
            var site = (_page.Path ?? string.Empty).Split('/');
            var siteName = site.Length > 3 ? site[3] : string.Empty;
            return (!string.IsNullOrWhiteSpace(siteName)
                       ? exactName.FirstOrDefault(item =>
                           item.Path.IndexOf(
                               "/" + siteName + "/",
                               StringComparison.OrdinalIgnoreCase) >= 0)
                       : null)
                   ?? exactName[0];
        }

        /// <summary>
        /// Tries the raw key, then the normalized key. A null settings item gives a null field and
        /// so an empty list. Ids the store cannot describe are dropped.
        /// </summary>
        private List<ContentItemDescriptor> GetAllowedRenderingDescriptorsFromPlaceholderSettings(string key)
        {
            var item = ResolvePlaceholderSettingsDescriptor(key)
                       ?? ResolvePlaceholderSettingsDescriptor(NormalizePlaceholderKeyForSettings(key));
            return ParseIds(ReadField(item, "Allowed Controls"))
                .Select(id => ContractComponentReads.Describe(_page.StoreId, id))
                .Where(rendering => rendering is not null)
                .ToList();
        }

        /// <summary>
        /// Needs an extension, a key and xml; if any is missing, the result is an empty list. Runs
        /// inside the page's ambient site. It describes the page again at its exact coordinates,
        /// falling back to _page. A null result from the extension is returned as null, not as an
        /// empty list.
        /// </summary>
        private List<ContentItemDescriptor> GetAllowedRenderingDescriptors(string key, string xml)
        {
            var extension = PlaceholderRenderings;
            if (extension is null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(xml))
            {
                return new List<ContentItemDescriptor>();
            }

            using (AmbientSites.Enter(PageSite()))
            {
                var page = ContractComponentReads.Describe(
                               _page.StoreId,
                               _page.Id,
                               _page.LanguageName,
                               _page.Version)
                           ?? _page;
                return extension.AllowedRenderings(page, key, xml)?.ToList();
            }
        }

        /// <summary>
        /// Looked up again on every access, from the layout extensions or else the route's ambient
        /// extensions. Null when neither offers one.
        /// </summary>
        private IPlaceholderRenderingsExtension PlaceholderRenderings
        {
            get
            {
                var extensions = _layoutExtensions ?? Ixrovik.Content.PersonReadRoute.Extensions;
                return extensions?.Of<IPlaceholderRenderingsExtension>(_storeId);
            }
        }

        /// <summary>
        /// Uses the same extension source as PlaceholderRenderings.
        /// </summary>
        protected string PlaceOf(StorePlace place)
        {
            return StorePlaces.Of(
                _layoutExtensions
                ?? Ixrovik.Content.PersonReadRoute.Extensions,
                _storeId,
                place);
        }

        /// <summary>
        /// With operation extensions, the site comes from the supplied delegate, or null without
        /// one. Otherwise SiteUtils resolves it from the page.
        /// </summary>
        protected SiteDescriptor PageSite()
        {
            return OperationBuilt
                ? _operationSite?.Invoke(_page)
                : SiteUtils.ResolveSite(_page);
        }

        /// <summary>
        /// The item's own thumbnail comes first. Otherwise each pipe-separated path in Datasource
        /// Template, with tokens resolved against the page, is looked up. The first item found
        /// supplies the thumbnail. Failing that, the blank own value is returned.
        /// </summary>
        protected virtual string GetComponentTypeThumbnailUrl(ContentItemDescriptor item)
        {
            var own = Helper.GetItemThumbnailUrl(item);
            if (!string.IsNullOrWhiteSpace(own))
            {
                return own;
            }

            var datasourceItem = (ReadField(item, "Datasource Template") ?? string.Empty)
                                 .Split('|')
                                 .Select(path => ResolveDescriptor(
                                     ResolvePathTokens(path.Trim(), _page)))
                                 .FirstOrDefault(found => found is not null);

            return datasourceItem is null
                ? own
                : Helper.GetItemThumbnailUrl(datasourceItem) ?? own;
        }
    }
}
