/*
 * Serves the editor's HTTP actions for resolving pages, running workflow commands, validating
 * items and locking items or fields, and adds static helpers that read slot (placeholder) data
 * from a components provider. Each action checks IsAuthorized first and answers 401 when it fails.
 * The constructor stores the injected services, supplies defaults for the optional ones and fills
 * a static map of field-type names once. The slot helpers turn any provider failure other than
 * OutOfMemoryException into null or a skipped entry, so callers must read null as "unknown" and
 * not as "empty".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.EditorModel;
using Ixrovik.Extensions.Personalization;
using Ixrovik.InsertOptions;
using Ixrovik.Licensing;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Personalization;
using Ixrovik.PublicSites;
using Ixrovik.Reviews;
using Ixrovik.Services;
using Ixrovik.TreeIndicators;
using Ixrovik.UrlProviders;
using Ixrovik.Users;
using Ixrovik.Validation;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Optional; when it is null, RulesExtensionOf returns null and PageResolve gets a null
        /// extensions source.
        /// </summary>
        private readonly Ixrovik.Content.Contracts.IContentExtensions? _extensions;

        private const string SessionRevokedHeaderName = "X-Ixrovik-Session-Revoked";

        private const string SxaVariantDefinitionTemplateId = "{FB3E3034-33F8-4CE8-BE98-DD05010F4C22}";

        private const string AiModelsFolderName = "Ai Models";
        private const string AiImageModelTemplateName = "Ai Image Model";

        private const string ComponentThumbnailFolderName = "Component Thumbnails";
        private const string StandardValuesItemName = "__Standard Values";
        /// <summary>
        /// Limits for component thumbnails: at most 512 pixels on a side, at most 10 * 1024 * 1024
        /// = 10,485,760 bytes of source image, and JPEG quality 85.
        /// </summary>
        private const int ComponentThumbnailMaxDimension = 512;
        private const int ComponentThumbnailMaxImageBytes = 10 * 1024 * 1024;
        private const int ComponentThumbnailJpegQuality = 85;
        private readonly EditService _editService;
        private readonly IDatabaseMigrationService _migrationService;
        private readonly IEditorItemModelBuilder _editorItemModelBuilder;
        private readonly EditorItemPayloadWriter _editorItemPayloadWriter;
        private readonly EditSessions _sessions;
        private readonly EditOperationSqlStore _editOperationSqlStore;
        private readonly UserBrowseHistoryStore _userBrowseHistoryStore;
        private readonly UserPreferencesStore _userPreferencesStore;
        private readonly AvatarService _avatarService;
        private readonly IPageResolver _pageResolver;
        /// <summary>
        /// Static, so one map is shared by every controller instance. The constructor fills it only
        /// while it is null, so the first controller constructed builds it. Keys are lowercased
        /// field-type names and values are braced item IDs.
        /// </summary>
        private static Dictionary<string, string>? _fieldTypeIds;
        private readonly FieldSerializer _fieldSerializer;
        private readonly EditUrlService _editUrlService;
        private readonly IPublicSiteSelectionService _publicSiteSelectionService;
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ImageGenerator _imageGenerator;
        private readonly ReviewAccessService _reviewAccessService;
        private readonly IEnumerable<Ixrovik.Export.IItemExportFilter> _exportFilters;
        private readonly LicenseService _licenseService;
        private readonly IndicatorService _indicatorService;
        private readonly InsertOptionsService _insertOptionsService;
        private readonly IUserVisibilityPolicy _userVisibilityPolicy;
        private readonly Ixrovik.Content.Contracts.IContentStores? _contentStores;
        private readonly IEditorContentReadOperationFactory _readOperations;

        /// <summary>
        /// Created on first use by the PageResolve property and then reused for the rest of this
        /// controller instance.
        /// </summary>
        private PageResolveService? _pageResolve;
        internal const string ComponentThumbnailMediaFailureSummary
            = "Failed to create component thumbnail media item";
        internal const string ComponentThumbnailPurpose = "component thumbnail";
        internal const string ComponentTemplateDefaultsLinkPurpose = "component template defaults link";
        private const string ParametersTemplateFieldName = "Parameters Template";
        internal const int MaxReferrerCounts = 50;

        internal const int MaxRenderedLinks = 64;

        internal const int MaxRenderedLinkLength = 2048;

        internal const string ListingContinuationHeader = "Ixrovik-Listing-Continuation";
        internal const string ListingTotalHeader = "Ixrovik-Listing-Total";

        internal const string ListingFailedReason = "listingFailed";

        private ConcurrentDictionary<string, IReadOnlyList<string>>? _typeTreePlaces;

        private const string RichTextSystemProfileStore = "core";
        internal const string UnkeptDraftConfirmation =
            "The current draft holds changes the content source keeps no version of. " +
            "Restoring this version replaces them, and they cannot be restored afterwards. " +
            "Nothing was restored; confirm to restore anyway.";

        /// <summary>
        /// Builds the JSON answer for an item whose composition could not be paired. The coordinate
        /// combines the item's store, ID, language and version, and the caller supplies the kind
        /// and reason.
        /// </summary>
        private ContentResult UnpairedComposition(
            ContentItemDescriptor item, string kind, string reason)
        {
            return JsonResult(new Ixrovik.Models.UnpairedCompositionResponse {
                Coordinate = new Ixrovik.Content.ContentEditCoordinate(
                    new Ixrovik.Content.ContentItemAddress(item.StoreId, item.Id),
                    item.LanguageName, item.Version),
                Kind = kind, UnpairedReason = reason });
        }

        /// <summary>
        /// Returns the provider's root placeholder keys with blank keys removed and duplicates
        /// dropped case-insensitively, keeping the first spelling and its order. For example,
        /// ["main", "Main", " ", "side"] becomes ["main", "side"]. The result is null when the
        /// object is not an IComponentsProvider, when the provider returns null, or when it throws.
        /// </summary>
        internal static IReadOnlyList<string> SlotsOf(object provider)
        {
            var componentsProvider = provider as IComponentsProvider;
            if (componentsProvider == null)
                return null;
            try
            {
                List<string> placeholders = componentsProvider.GetRootPlaceholders();
                return placeholders?
                    .Where(key => !string.IsNullOrWhiteSpace(key))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception slotsException) when (!(slotsException is OutOfMemoryException))
            {
                // Any failure except OutOfMemoryException gives the same null as a missing
                // provider, so callers cannot tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// Reports the shared/origin settings of each slot parent found by SlotParentsOf. It
        /// returns null when there is no provider, when the parents cannot be computed, or when no
        /// slot states anything.
        /// </summary>
        internal static IReadOnlyList<StatedSlotLanguage> SlotLanguagesOf(
            object provider, IEnumerable<ComponentData> components)
        {
            var componentsProvider = provider as IComponentsProvider;
            if (componentsProvider == null)
                return null;
            var parents = SlotParentsOf(provider, components);
            if (parents == null)
                return null;

            var languages = new List<StatedSlotLanguage>();
            foreach (var parent in parents)
            {
                PlaceholderSettings settings;
                try
                {
                    settings = componentsProvider.GetPlaceholderSettings(parent.Key);
                }
                catch (Exception settingsException) when (!(settingsException is OutOfMemoryException))
                {
                    // A slot whose settings throw is skipped, and the remaining slots are still
                    // read.
                    continue;
                }
                // Settings that state neither IsShared nor Origin carry nothing to report, so the
                // slot is left out even if OriginLocale is set.
                if (settings == null || (!settings.IsShared.HasValue && !settings.Origin.HasValue))
                    continue;
                languages.Add(new StatedSlotLanguage(
                    parent.Key, settings.IsShared, OriginName(settings.Origin), settings.OriginLocale));
            }
            // An empty list becomes null, matching the other "nothing known" results above.
            return languages.Count != 0 ? languages : null;
        }

        /// <summary>
        /// Lists each slot with its parent component ID. Keys from PagePlaceholderKeys come first,
        /// then any placeholder named by a component that was not already listed. Duplicates are
        /// matched with ordinal, case-sensitive comparison, unlike the case-insensitive rule in
        /// SlotsOf.
        /// </summary>
        internal static IReadOnlyList<StatedSlotParent> SlotParentsOf(
            object provider, IEnumerable<ComponentData> components)
        {
            var componentsProvider = provider as IComponentsProvider;
            if (componentsProvider == null)
                return null;
            // The components are materialized once because they are used twice: passed to
            // PagePlaceholderKeys.Of and then looped over below.
            var componentList = (components ?? Enumerable.Empty<ComponentData>()).ToList();
            List<ValueTuple<string, string>> placeholderKeys;
            try
            {
                placeholderKeys = PagePlaceholderKeys.Of(componentsProvider, componentList);
            }
            catch (Exception keysException) when (!(keysException is OutOfMemoryException))
            {
                // If the page's keys cannot be computed, the whole result is null and not a
                // partial list.
                return null;
            }

            var parents = new List<StatedSlotParent>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var placeholderKey in placeholderKeys)
            {
                // The first entry for a key wins, and its Item2 is kept as the parent ID.
                if (seen.Add(placeholderKey.Item1))
                    parents.Add(new StatedSlotParent(placeholderKey.Item1, placeholderKey.Item2));
            }
            foreach (var component in componentList)
            {
                string placeholder = component?.Placeholder;
                // Null components and blank placeholders are skipped.
                if (!string.IsNullOrWhiteSpace(placeholder) && seen.Add(placeholder))
                {
                    try
                    {
                        // If the parent lookup throws, the placeholder is already in seen, so it
                        // is left out and is not retried for later components.
                        parents.Add(new StatedSlotParent(placeholder,
                            componentsProvider.GetParentComponentFromPlaceholder(placeholder)?.Id));
                    }
                    catch (Exception parentException) when (!(parentException is OutOfMemoryException))
                    {
                    }
                }
            }
            return parents;
        }

        /// <summary>
        /// Delegates to the store's rules extension when there is one. Without one it returns an
        /// empty rule set, which is marked Unsupported with a reason only when the payload has
        /// content. For example, a null or whitespace payload gives an empty set with Unsupported
        /// left false.
        /// </summary>
        internal static PersonalizationRuleSetDto ClientRulesOf(
            IPersonalizationRulesExtension rulesExtension, string payload)
        {
            if (rulesExtension != null)
                return rulesExtension.ReadClientRules(payload);
            var rules = new PersonalizationRuleSetDto();
            if (!string.IsNullOrWhiteSpace(payload))
            {
                rules.Unsupported = true;
                rules.UnsupportedReasons.Add("The owning store publishes no personalization payload codec, so this component's rules cannot be read.");
            }
            return rules;
        }

        /// <summary>
        /// A blank store ID returns null without querying the extensions, and so does a missing
        /// extensions source.
        /// </summary>
        private IPersonalizationRulesExtension RulesExtensionOf(string storeId)
        {
            if (!string.IsNullOrWhiteSpace(storeId))
                return _extensions?.Of<IPersonalizationRulesExtension>(storeId);
            return null;
        }

        /// <summary>
        /// Does nothing when revision is blank or no contract dispatcher exists. The revision only
        /// gates the call and is not passed on. Each distinct decision text is logged once, through
        /// the shared ContractRoutesSeen set, under the key "composition:" plus the decision. Any
        /// exception is logged as a warning and swallowed, so the caller always continues.
        /// </summary>
        private async Task BindCompositionRouteAsync(ContentItemDescriptor page, string revision)
        {
            if (string.IsNullOrWhiteSpace(revision) || _editService?.ContractDispatcher == null)
                return;
            try
            {
                EditingRouteDecision decision = await _editService.ContractDispatcher.BindCompositionRouteAsync(
                    page.StoreId, page.Id, page.LanguageName, page.Version, default(CancellationToken));
                if (ContractRoutesSeen.TryAdd("composition:" + decision?.ToString(), true))
                {
                    _traceLog.Info("[W12] Composition route " + decision?.ToString()
                        + ". First seen at " + page.StoreId + "/" + page.Id.ToString("D")
                        + "/" + page.LanguageName + ".");
                }
            }
            catch (Exception e)
            {
                _traceLog?.Warn<EditorController>(
                    "The composition route could not be bound for this page; its structural changes take the old path.", e);
            }
        }

        /// <summary>
        /// Resolved again on each access. The value is null until the hosting kernel is composed,
        /// so every caller reaches it through ?. and treats null as "no native support".
        /// </summary>
        private static Ixrovik.Content.IEditorNativeFieldSupport NativeFieldSupport =>
            Hosting.KernelAvailability.IsComposed
                ? NativeAdapterAccess.Resolve<Ixrovik.Content.IEditorNativeFieldSupport>(
                    null, "Native editor field support")
                : null;

        private static Ixrovik.Content.ContentItemDescriptor DescribeNativeProviderItem(ContentItemReference reference)
        {
            return NativeFieldSupport?.DescribeProviderItem(reference);
        }

        /// <summary>
        /// The == true comparison turns a null answer from missing support into false.
        /// </summary>
        private static bool CanReadNativeField(ItemDescriptor descriptor, Guid fieldId)
        {
            return NativeFieldSupport?.CanReadField(descriptor, fieldId) == true;
        }

        /// <summary>
        /// A store counts as native only when its provider name matches the native support's
        /// provider name exactly (ordinal).
        /// </summary>
        private static bool IsNativeFieldStore(ContentStore store)
        {
            if (store == null)
                return false;
            var support = NativeFieldSupport;
            return support != null
                && string.Equals(store.ProviderName, support.ProviderName, StringComparison.Ordinal);
        }

        /// <summary>
        /// An initial and maximum count of 1 lets only one holder in at a time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _sendChunkLock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// The optional dependencies default to null. The visibility policy then falls back to
        /// CollaborativeUserVisibilityPolicy and the export filters fall back to an empty sequence,
        /// while a null insertOptionsService throws. The other required services are stored as
        /// given without null checks.
        /// </summary>
        public EditorController(EditService editService,
            IEditorItemModelBuilder editorItemModelBuilder,
            EditorItemPayloadWriter editorItemPayloadWriter,
            EditSessions sessions,
            FieldSerializer fieldSerializer,
            EditOperationSqlStore editOperationSqlStore,
            UserBrowseHistoryStore userBrowseHistoryStore,
            UserPreferencesStore userPreferencesStore,
            AvatarService avatarService,
            IPageResolver pageResolver,
            EditUrlService editUrlService,
            ComponentsProviderFactory componentsProviderFactory,
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            ImageGenerator imageGenerator,
            ReviewAccessService reviewAccessService,
            IEnumerable<Ixrovik.Export.IItemExportFilter> exportFilters,
            IndicatorService indicatorService,
            LicenseService licenseService,
            IPublicSiteSelectionService publicSiteSelectionService,
            InsertOptionsService insertOptionsService,
            IUserVisibilityPolicy userVisibilityPolicy = null,
            Ixrovik.Content.Contracts.IContentExtensions extensions = null,
            IEditorContentReadOperationFactory readOperations = null,
            Ixrovik.Content.Contracts.IContentStores contentStores = null)
        {
            _readOperations = readOperations;
            _contentStores = contentStores;
            _extensions = extensions;
            _editOperationSqlStore = editOperationSqlStore;
            _userBrowseHistoryStore = userBrowseHistoryStore;
            _userPreferencesStore = userPreferencesStore;
            _avatarService = avatarService;
            _traceLog = traceLog;
            _pageResolver = pageResolver;
            _fieldSerializer = fieldSerializer;
            _editService = editService;
            _editorItemModelBuilder = editorItemModelBuilder;
            _editorItemPayloadWriter = editorItemPayloadWriter;
            _sessions = sessions;
            _editUrlService = editUrlService;
            _publicSiteSelectionService = publicSiteSelectionService;
            // This is taken from the service locator and not injected. The as cast leaves the
            // field null when the service is not registered or has another type.
            _migrationService = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService(typeof(IDatabaseMigrationService)) as IDatabaseMigrationService;
            _componentsProviderFactory = componentsProviderFactory;
            _ixrovikSettings = ixrovikSettings;
            _imageGenerator = imageGenerator;
            _reviewAccessService = reviewAccessService;
            _exportFilters = exportFilters ?? Enumerable.Empty<Ixrovik.Export.IItemExportFilter>();
            _indicatorService = indicatorService;
            _licenseService = licenseService;

            _insertOptionsService = insertOptionsService ?? throw new ArgumentNullException(nameof(insertOptionsService));
            _userVisibilityPolicy = userVisibilityPolicy ?? new CollaborativeUserVisibilityPolicy();

            // Runs inside SystemContentScope, which is disposed once the map is built. Rows are
            // grouped by lowercased name, and only the first row's ID is kept, so "Text" and
            // "text" share one entry.
            if (_fieldTypeIds == null)
            {
                using (Ixrovik.Security.SystemContentScope.Enter())
                    _fieldTypeIds = FieldTypeDescendants(FieldTypesRoot(out string fieldTypeKey)).Where(x => IsFieldTypeRow(x, fieldTypeKey)).GroupBy(x => x.Name.ToLowerInvariant()).ToDictionary(
                        x => x.Key,
                        x => Ixrovik.Utils.ContentIdFormat.Braced(x.First().Reference.ItemId));
            }
        }

        /// <summary>
        /// Open to authorized users and to a logged-in preview user. A Hidden page is answered with
        /// the same bare 404 as a missing page, so the two look alike to the client, while
        /// Forbidden gives 403.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Resolve(ResolvePageRequest request)
        {
            if (!IsAuthorized() && !Ixrovik.Reviews.PreviewUserHelper.IsPreviewUserLoggedIn())
                return new HttpUnauthorizedResult();
            PageResolveOutcome outcome = await PageResolve.ResolveAsync(request);
            switch (outcome.Status)
            {
                // This guarded case must stay before the plain NotFound case. A path refusal gives
                // a 404 that carries its message and kind, and any other NotFound falls through to
                // a bare 404.
                case PageResolveStatus.NotFound when outcome.PathRefusal != null:
                    return ErrorResult(HttpStatusCode.NotFound,
                        outcome.PathRefusal.Message, outcome.PathRefusal.KindName);
                case PageResolveStatus.NotFound:
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);
                case PageResolveStatus.Forbidden:
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
                case PageResolveStatus.Hidden:
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);
                default:
                    return JsonResult(outcome.Result);
            }
        }

        /// <summary>
        /// Built once per controller from the injected services and cached in _pageResolve.
        /// </summary>
        private PageResolveService PageResolve => _pageResolve
            ?? (_pageResolve = new PageResolveService(_pageResolver, _reviewAccessService,
                _editUrlService, _publicSiteSelectionService, _editService, _extensions,
                _traceLog));

        /// <summary>
        /// When the rendering host yields a published URL, it replaces the resolution's
        /// PublishedUrl and Selection, with Source set to "rendering-host". A null URL leaves the
        /// resolution unchanged. A failure is added to the warnings and is not thrown.
        /// </summary>
        internal static void ApplyRenderingHostPublishedUrl(
            PublicSiteResolution resolution,
            EditingHostSelection selection,
            ResolvedPage page)
        {
            try
            {
                string active = RenderingHostPublishedUrl.Of(
                    selection, page.Row.Stub.Reference, resolution.Warnings);
                if (active == null)
                    return;
                resolution.PublishedUrl = active;
                resolution.Selection = new PublicSiteSelection {
                    Name = selection.Name,
                    Origin = selection.PublicOrigin,
                    Source = "rendering-host",
                    SiteName = page.Site?.Name,
                };
            }
            catch (Exception publishedUrlException)
                when (!(publishedUrlException is OutOfMemoryException))
            {
                resolution.Warnings.Add(
                    "The rendering host's published page could not be built: "
                    + publishedUrlException.Message);
            }
        }

        /// <summary>
        /// A null Selection leaves Origin, Source, SiteName and RootPath null, while the warnings
        /// are passed through.
        /// </summary>
        internal static Ixrovik.Models.PublicSiteDto ToPublicSiteDto(PublicSiteResolution resolution)
        {
            return new Ixrovik.Models.PublicSiteDto
            {
                Origin = resolution.Selection?.Origin,
                Source = resolution.Selection?.Source,
                SiteName = resolution.Selection?.SiteName,
                RootPath = resolution.Selection?.RootPath,
                Warnings = resolution.Warnings
            };
        }

        /// <summary>
        /// A null selection maps to null and not to an empty DTO.
        /// </summary>
        internal static Ixrovik.Models.RenderingHostDto ToRenderingHostDto(EditingHostSelection selection)
        {
            if (selection == null)
                return null;
            return new Ixrovik.Models.RenderingHostDto
            {
                Name = selection.Name,
                ApplicationUrl = selection.ApplicationUrl,
                EndpointUrl = selection.EndpointUrl,
                ConfigurationUrl = selection.ConfigurationUrl,
                Source = selection.Source,
                Warnings = selection.Warnings,
            };
        }

        /// <summary>
        /// The checks run in order: authorization (401), then license (403 with a generic message,
        /// the detail going to the trace log), then the command. A null result and a thrown
        /// exception both come back as a normal JSON response with Succeeded false. The exception's
        /// message is returned to the client, and the exception is logged with null-safe item
        /// details.
        /// </summary>
        [HttpPost]
        public ActionResult ExecuteWorkflowCommand(
            [FromBody] Ixrovik.Models.ExecuteWorkflowCommandRequest ec)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                EnsureValidLicense();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            try
            {
                ContentWorkflowResult result = _editService.ExecuteWorkflowCommand(
                    ec.Item, ec.CommandId, ec.Comment);
                return result != null
                    ? JsonResult(new Ixrovik.Models.OperationResultResponse { Succeeded = result.Succeeded, Message = result.Message })
                    : JsonResult(new Ixrovik.Models.OperationResultResponse { Succeeded = false, Message = "Workflow execution failed: item not found or workflow not assigned." });
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditorController>((string)$"ExecuteWorkflowCommand failed. CommandId='{ec?.CommandId}', ItemId='{ec?.Item?.Id}', Language='{ec?.Item?.Language}', Version='{ec?.Item?.Version}'.", ex);
                return JsonResult(new Ixrovik.Models.OperationResultResponse { Succeeded = false, Message = ex.Message });
            }
        }

        /// <summary>
        /// Descriptors are first filtered by review access. The remaining items are then read
        /// within one content read operation, which is disposed asynchronously, and validated one
        /// after another. Items that cannot be read are dropped, so the array can be shorter than
        /// the request.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Validate([FromBody] ItemDescriptor[] descriptors)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var authorizedDescriptors = await _reviewAccessService.FilterAuthorizedItems(
                    descriptors ?? Array.Empty<ItemDescriptor>(),
                    null);

            await using (var operation = await OpenContentReadOperationAsync())
            {
                var items = ReadValidationItems(operation, authorizedDescriptors);

                var results = new List<Ixrovik.Models.ValidationResult>();
                foreach (var item in items)
                {
                    results.Add(await ValidateItemAsync(item));
                }

                return JsonResult(results.ToArray());
            }
        }

        /// <summary>
        /// A null sequence is treated as empty, and descriptors whose read returns null are
        /// removed.
        /// </summary>
        internal static ContentItemDescriptor[] ReadValidationItems(
            EditorContentReadOperation operation,
            IEnumerable<ItemDescriptor> descriptors) =>
            (descriptors ?? Array.Empty<ItemDescriptor>())
                .Select(descriptor => EditorContentReadRequests.ReadItem(
                    operation, descriptor))
                .Where(item => item != null)
                .ToArray();

        /// <summary>
        /// The result echoes the item's ID, language and version, with its store ID carried in
        /// Database.
        /// </summary>
        private async Task<Ixrovik.Models.ValidationResult> ValidateItemAsync(ContentItemDescriptor item)
        {
            var result = new Ixrovik.Models.ValidationResult();
            result.Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version)
            {
                Database = item.StoreId
            };
            result.Results = await ValidateSingleItemAsync(item);
            return result;
        }

        /// <summary>
        /// A refused validation gives a single "Not validated" entry with Suspended status and the
        /// refusal reason. Otherwise each issue becomes one entry, with its severity cast to int
        /// and the item ID and name taken from the validation.
        /// </summary>
        private async Task<List<Ixrovik.Models.SingleValidationResult>> ValidateSingleItemAsync(
            ContentItemDescriptor item)
        {
            var validation = await ContractValidation.RunAsync(
                _contentStores, item.StoreId, item.Id, item.LanguageName,
                item.Version, Ixrovik.Content.Contracts.ContentValidationMoment.Explicit);
            if (validation != null && validation.IsRefused)
                return new List<Ixrovik.Models.SingleValidationResult>
                {
                    new Ixrovik.Models.SingleValidationResult {
                        Validator = @"Not validated", Message = validation.RefusalReason, Result = (int)ValidatorResult.Suspended,
                        ItemId = item.Id.ToString(), ItemName = item.Name },
                };
            return ContractValidation.IssuesOf(validation)
                .Select(issue => new Ixrovik.Models.SingleValidationResult
                {
                    Validator = issue.Rule, Message = issue.Message, Result = (int)issue.Severity,
                    FieldId = issue.FieldId?.ToString(), FieldName = issue.FieldName,
                    ItemId = validation.Reference.ItemId.ToString(),
                    ItemName = validation.ItemName, })
                .ToList();
        }

        /// <summary>
        /// Items are locked in request order. The first refusal stops the loop and returns 400 with
        /// the refusal text, and items locked earlier in the loop stay locked. When every lock
        /// succeeds, any warnings are deduplicated and returned as JSON, and with no warnings the
        /// answer is a bare 200.
        /// </summary>
        [HttpPost]
        public ActionResult Lock([FromBody] ItemDescriptor[] descriptors)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            else
            {
                var warnings = new List<string>();
                foreach (var descriptor in descriptors)
                {
                    var answer = _editService.LockItem(descriptor);
                    if (!answer.Done)
                        return new HttpStatusCodeResult(HttpStatusCode.BadRequest, answer.Refusal);
                    warnings.AddRange(answer.Warnings);
                }

                if (warnings.Count > 0)
                {
                    return Content(JsonConvert.SerializeObject(new Ixrovik.Models.LockWarningsResponse { Warnings = warnings.Distinct().ToArray() }), "application/json");
                }
                else
                {
                    return new HttpStatusCodeResult(HttpStatusCode.OK);
                }
            }
        }

        /// <summary>
        /// Each descriptor is unlocked in turn with no per-item result, and the answer is always
        /// 200 once the loop completes.
        /// </summary>
        [HttpPost]
        public ActionResult Unlock([FromBody] ItemDescriptor[] descriptors)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            else
            {
                foreach (var descriptor in descriptors)
                {
                    _editService.Unlock(descriptor);
                }

                return new HttpStatusCodeResult(200);
            }
        }

        /// <summary>
        /// The checks run in order: a missing request gives 400 with a message, an unknown session
        /// ID gives a bare 400, and an existing but invalid session gives the session-revoked
        /// response. An ArgumentException from the lock attempt becomes 400 with its message, and
        /// any other exception propagates.
        /// </summary>
        [HttpPost]
        public ActionResult LockField([FromBody] Ixrovik.Models.LockFieldRequest lockFieldRequest)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            if (lockFieldRequest == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "A field lock request is required");
            }

            EditSession session = _sessions.GetSessionIfExists(lockFieldRequest.SessionId);
            if (session == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            if (!IsValidSession(session, null))
            {
                return SessionRevokedResult();
            }

            try
            {
                var lockResult = _editService.LockField(
                    lockFieldRequest.Item, lockFieldRequest.FieldId, lockFieldRequest.SessionId);
                return JsonResult(lockResult);
            }
            catch (ArgumentException ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, ex.Message);
            }
        }
    }
}
