/*
 * Serves editor endpoints and helpers for component thumbnails, template standard values and
 * personalization rules, all through the store contract helpers. For thumbnails it decodes a
 * base64 data URL, re-encodes the image as a JPEG of at most 512 pixels a side, finds or creates a
 * "Component Thumbnails" folder under the store's first media root, and uploads under a name not
 * yet used in that folder. For templates it returns the standard-values holder already linked, or
 * reuses or creates a named child and links it through prepared bookkeeping. For rules it parses a
 * component's rules XML, marks rules whose conditions or actions the store's rule element list
 * does not contain, and keeps each session's chosen rule per page and component in
 * session.ActivePersonalizationRules, which RulesActive writes and RulesGet reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using ImageMagick;
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Pipelines;
using Ixrovik.Personalization;
using Ixrovik.Security;
using Ixrovik.Users;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik
{
    // Editor hub: component-thumbnail media library, personalization rule editing, and the
    // standard-values/template authoring path — all on store contracts.
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Warms the store prefetch for the type item, then describes it. Any exception from
        /// DescribeAt is treated as "no type item", so ComponentTypeDisplayName always receives the
        /// component and a possibly null type stub. The prefetch call blocks on its task before the
        /// describe runs.
        /// </summary>
        internal static string TypeHeldComponentThumbnailName(ComponentProviders.ComponentData component, ContentRef type)
        {
            ContentStub typeItem = null;
            if (type != null)
            {
                // No locale is passed to the prefetch when ContentLookupLocales flags the
                // reference as stored as-is. Otherwise the reference's own locale is passed.
                // Coverage is limited to the item itself.
                PersonReadPrefetch.PrefetchAsync(
                    new[]
                    {
                        new ContentPrefetchName(
                            type.ItemId,
                            type.StoreId,
                            type.NativeId,
                            ContentLookupLocales.IsAsStored(type) ? null : type.Locale,
                            ContentPrefetchCoverage.Item)
                    },
                    ContractBrowseTree.Stores,
                    default).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            // The prefetch above sits outside this try, so only failures from DescribeAt are
            // turned into a null type item here.
            try
            {
                typeItem = type == null ? null : ContractBrowseTree.DescribeAt(type);
            }
            catch (Exception)
            {
                typeItem = null;
            }

            return ComponentTypeDisplayName(component, typeItem);
        }

        /// <summary>
        /// The summary is fixed. A null, empty or whitespace-only reason gives null Details rather
        /// than a blank string.
        /// </summary>
        internal static ErrorSummaryResponse ComponentThumbnailMediaFailure(string reason)
        {
            return new ErrorSummaryResponse
            {
                Summary = ComponentThumbnailMediaFailureSummary,
                Details = string.IsNullOrWhiteSpace(reason) ? null : reason,
            };
        }

        /// <summary>
        /// Prepares bookkeeping for a SetThumbnail operation on the target's store, item and
        /// locale. When no persisted version is known, version 0 is passed. A null target throws
        /// before any store call is made.
        /// </summary>
        internal static EditorContractBookkeeping.Prepared PrepareComponentThumbnailWrite(ContentStub target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            return EditorContractBookkeeping.Prepare(
                ContractBrowseTree.Stores,
                target.Reference.StoreId,
                target.Reference.ItemId,
                target.Reference.Locale,
                ContractPublishReads.PersistedVersionOf(target) ?? 0,
                ContentOperation.SetThumbnail,
                ComponentThumbnailPurpose);
        }

        /// <summary>
        /// Returns the template's standard-values holder, or null with a message in error. The
        /// steps run in this order: reject non-templates; return an already linked holder that
        /// describes in the template's locale; require edit rights; prepare the link bookkeeping;
        /// reuse a child with the standard-values name, or create one with create rights; then link
        /// whichever holder was found. Exceptions from the store calls are not caught here.
        /// </summary>
        internal static ContentStub EnsureComponentTemplateStandardValuesItem(ContentStub templateItem, out string error)
        {
            error = null;
            if (templateItem == null || !IsTemplateStub(templateItem))
            {
                error = "Selected component datasource template could not be resolved.";
                return null;
            }

            var store = templateItem.Reference.StoreId;
            var id = templateItem.Reference.ItemId;
            var locale = templateItem.Reference.Locale;

            // A linked defaults reference can exist yet fail to describe in this locale. In that
            // case existing is null and the code goes on to find or create a holder and link it
            // again.
            var existingRef = ContractTypes.DefaultsItemOf(store, id);
            var existing = existingRef == null ? null : ContractBrowseTree.Describe(store, existingRef.ItemId, locale);
            if (existing != null)
            {
                return existing;
            }

            // An already linked holder is returned before this check, so callers without edit
            // rights still get it back. Only the linking path needs edit permission.
            if (!ContractBrowseTree.MayEdit(templateItem.Reference))
            {
                error = "Insufficient permissions to link the component template __Standard Values item.";
                return null;
            }

            // The template's persisted version is captured here, before any child is created, and
            // LinkTypeDefaults later uses this prepared state.
            var prepared = EditorContractBookkeeping.Prepare(
                ContractBrowseTree.Stores, store, id, locale,
                ContractPublishReads.PersistedVersionOf(templateItem) ?? 0,
                ContentOperation.LinkTypeDefaults, ComponentTemplateDefaultsLinkPurpose);

            // A child with the standard-values name that is not yet linked is reused and linked,
            // not duplicated. The name match ignores case.
            var standardValuesChild = ChildStubsOf(templateItem.Reference)
                .FirstOrDefault(child => string.Equals(child.Name, StandardValuesItemName, StringComparison.OrdinalIgnoreCase));
            existing = standardValuesChild == null ? null : ContractBrowseTree.Describe(store, standardValuesChild.Reference.ItemId, locale);

            ContentStub holder = existing;
            if (holder == null)
            {
                if (!ContractBrowseTree.MayCreate(templateItem.Reference))
                {
                    error = "Insufficient permissions to create the component template __Standard Values item.";
                    return null;
                }

                var createdId = CreateComponentTemplateStandardValuesItem(templateItem.Reference);
                // A freshly created holder may have no version in the requested locale, so the
                // describe falls back to a null locale.
                holder = ContractBrowseTree.Describe(store, createdId.ItemId, locale)
                         ?? ContractBrowseTree.Describe(store, createdId.ItemId, null);
            }
            if (holder == null)
            {
                error = "Failed to create the component template __Standard Values item.";
                return null;
            }

            // Runs for both a reused child and a newly created one, so either way the template
            // ends up linked to holder.
            EditorContractBookkeeping.LinkTypeDefaults(prepared, holder.Reference.ItemId, ComponentTemplateDefaultsLinkPurpose);
            return holder;
        }

        /// <summary>
        /// Creates a child directly under the template reference, passing the template's item id
        /// and StandardValuesItemName with no fixed new id. Returns the new item's reference. A
        /// null template throws before any backend is looked up.
        /// </summary>
        internal static ContentRef CreateComponentTemplateStandardValuesItem(ContentRef template)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            return EditorContractMutations.Create(
                EditorContractMutations.BackendFor(ContractBrowseTree.Stores, template.StoreId, "component template defaults holder"),
                template,
                template.ItemId,
                StandardValuesItemName,
                default(Guid?),
                "component template defaults holder");
        }

        /// <summary>
        /// Endpoint checks run in order: authorization (401), license (403), a template id that
        /// parses to a non-empty Guid (400), and a database name that maps to a store (404). Then
        /// the holder is ensured: a null holder gives 409 with the helper's error message, and a
        /// ContentWriteException is mapped by ContentWriteErrorResult.
        /// </summary>
        [HttpPost]
        public ActionResult EnsureTypeDefaults([System.Web.Http.FromBody] EnsureTypeDefaultsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException)
            {
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, "License validation failed");
            }

            Guid templateId;
            // Both an unparseable id and Guid.Empty are rejected. For example
            // "00000000-0000-0000-0000-000000000000" parses but still returns 400.
            if (request?.Item == null || !Guid.TryParse(request.Item.Id, out templateId) || templateId == Guid.Empty)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "The template item is required");
            }

            // The request's database name is mapped to a store id. A null result means no store
            // answers that name.
            var store = Operations.ContractBrowseTree.StoreIdNamed(request.Item.Database);
            if (store == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.NotFound, $"No content store answers '{request.Item.Database}'.");
            }

            try
            {
                var holder = EnsureTemplateDefaults(store, templateId, request.Item.Language, out bool existed, out var error);
                if (holder == null)
                {
                    return ErrorResult(System.Net.HttpStatusCode.Conflict, error ?? "The template's standard values could not be made.");
                }

                // The "D" format gives 32 hex digits in hyphen-separated groups, without braces.
                return JsonResult(new EnsureTypeDefaultsResponse
                {
                    HolderId = holder.Reference.ItemId.ToString("D"),
                    Database = store,
                    Existed = existed,
                });
            }
            catch (ContentWriteException exception)
            {
                return ContentWriteErrorResult(exception);
            }
        }

        /// <summary>
        /// Loads the template in the given locale and rejects it unless it is a template. It
        /// computes existed before delegating to EnsureComponentTemplateStandardValuesItem. existed
        /// is true only when a linked defaults item describes in the template's locale. A
        /// standard-values child that is found but was never linked therefore reports existed
        /// false, even though no new item is created.
        /// </summary>
        internal static ContentStub EnsureTemplateDefaults(string store, Guid templateId, string locale, out bool existed, out string error)
        {
            existed = false;
            error = null;
            var template = ContractBrowseTree.Describe(store, templateId, locale);
            if (template == null || !IsTemplateStub(template))
            {
                error = "The item is not a template of its store.";
                return null;
            }
            var defaults = ContractTypes.DefaultsItemOf(store, templateId);
            existed = defaults != null && ContractBrowseTree.Describe(store, defaults.ItemId, template.Reference.Locale) != null;
            return EnsureComponentTemplateStandardValuesItem(template, out error);
        }

        /// <summary>
        /// Validates in order: non-blank input, a comma after position 0, a "data:" prefix with
        /// ";base64" in the metadata, a supported content type, a non-blank payload, valid base64,
        /// and a decoded size of 1 to ComponentThumbnailMaxImageBytes. For example,
        /// "data:image/png;base64,AAAA" has metadata "data:image/png;base64", content type
        /// "image/png", and payload "AAAA", which decodes to three bytes.
        /// </summary>
        private static bool TryDecodeComponentThumbnailDataUrl(string imageDataUrl, out byte[] imageBytes, out string error)
        {
            imageBytes = null;
            error = null;
            if (string.IsNullOrWhiteSpace(imageDataUrl))
            {
                error = "imageDataUrl is required";
                return false;
            }

            var commaIndex = imageDataUrl.IndexOf(',');
            // IndexOf returns -1 when there is no comma and 0 when the string starts with one.
            // Both cases leave no room for the "data:" metadata.
            if (commaIndex <= 0)
            {
                error = "imageDataUrl must be a base64 data URL";
                return false;
            }

            var metadata = imageDataUrl.Substring(0, commaIndex);
            if (!metadata.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                metadata.IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = "imageDataUrl must be a base64 data URL";
                return false;
            }

            // The content type is the text between "data:" and the first semicolon. For
            // "data:image/jpeg;base64" that is "image/jpeg".
            var contentType = metadata.Substring("data:".Length).Split(';')[0];
            if (!SupportedComponentThumbnailContentTypes.Contains(contentType))
            {
                error = "imageDataUrl must be a PNG, JPEG, or WebP image";
                return false;
            }

            var data = imageDataUrl.Substring(commaIndex + 1);
            if (string.IsNullOrWhiteSpace(data))
            {
                error = "imageDataUrl contains no image data";
                return false;
            }

            // Any decoding exception becomes the invalid-base64 error. A whitespace-only payload
            // was already rejected above.
            try
            {
                imageBytes = Convert.FromBase64String(data);
            }
            catch
            {
                error = "imageDataUrl contains invalid base64";
                return false;
            }

            if (imageBytes.Length == 0)
            {
                error = "imageDataUrl contains no image data";
                return false;
            }

            // The limit applies to the decoded bytes, not the string. The base64 text is about
            // four thirds longer than the bytes it carries.
            if (imageBytes.Length > ComponentThumbnailMaxImageBytes)
            {
                error = "imageDataUrl is too large";
                return false;
            }

            return true;
        }

        /// <summary>
        /// AutoOrient runs before Strip because stripping removes the orientation metadata it
        /// reads. It also runs before measuring, so width and height reflect the upright image. The
        /// longer side is scaled to 512 with the aspect kept: 2000×1000 gives scale 0.256 and
        /// 512×256, and 5000×1 gives a height of 0.1024, which rounds to 0 and is raised to 1.
        /// Alpha is removed onto a white background because JPEG has no alpha channel. The result
        /// is encoded as JPEG at quality 85.
        /// </summary>
        private static byte[] NormalizeComponentThumbnailImage(byte[] imageBytes)
        {
            using (var image = new MagickImage(imageBytes))
            {
                // Zero width or height is treated as an unreadable image and throws instead of
                // dividing by zero below.
                if (image.Width == 0 || image.Height == 0)
                {
                    throw new InvalidOperationException("Image dimensions could not be read.");
                }

                image.AutoOrient();
                image.Strip();

                var maxSize = Math.Max(image.Width, image.Height);
                if (maxSize > 512)
                {
                    var scale = 512.0 / maxSize;
                    var width = (uint)Math.Max(1, Math.Round(image.Width * scale));
                    var height = (uint)Math.Max(1, Math.Round(image.Height * scale));
                    image.Resize(width, height);
                }

                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
                image.Format = MagickFormat.Jpeg;
                image.Quality = 85;
                return image.ToByteArray(MagickFormat.Jpeg);
            }
        }

        /// <summary>
        /// Instance overload that takes the store and language from the context item. A null
        /// context item throws the same exception type as a blank store id.
        /// </summary>
        internal ContentStub GetOrCreateComponentThumbnailFolder(ContentItemDescriptor contextItem)
        {
            if (contextItem == null)
            {
                throw new InvalidOperationException("Context item is required to resolve the media library.");
            }

            return GetOrCreateComponentThumbnailFolder(contextItem.StoreId, contextItem.LanguageName);
        }

        /// <summary>
        /// Resolves the store's first media root id; Guid.Empty means there is none and throws. The
        /// root is described in the given locale or, failing that, with no locale. A child with the
        /// folder name, matched ignoring case, is returned only if it passes IsMediaLibraryFolder;
        /// otherwise this throws rather than creating a second folder. Creation requires create
        /// permission on the root.
        /// </summary>
        internal static ContentStub GetOrCreateComponentThumbnailFolder(string storeId, string locale)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                throw new InvalidOperationException("Context item is required to resolve the media library.");
            }

            var mediaLibraryId = ContractBrowseTree.MediaRootIdsOf(storeId).FirstOrDefault();
            var mediaLibraryRoot = mediaLibraryId == Guid.Empty ? null
                : ContractBrowseTree.Describe(storeId, mediaLibraryId, locale) ?? ContractBrowseTree.Describe(storeId, mediaLibraryId, null);
            if (mediaLibraryRoot == null)
            {
                throw new InvalidOperationException("Media Library root could not be resolved.");
            }
            var existing = ChildStubsOf(mediaLibraryRoot.Reference)
                .FirstOrDefault(child => string.Equals(child.Name, ComponentThumbnailFolderName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!IsMediaLibraryFolder(existing))
                {
                    throw new InvalidOperationException("Component Thumbnails exists but is not a media library folder.");
                }
                return existing;
            }

            if (!ContractBrowseTree.MayCreate(mediaLibraryRoot.Reference))
            {
                throw new UnauthorizedAccessException("Insufficient permissions to create the Component Thumbnails media folder.");
            }

            // The MayCreate check above runs for the caller before these scopes are entered.
            // Creating the folder and describing it both happen inside the scopes, which are
            // disposed in reverse order afterwards.
            using (SystemContentScope.Enter())
            using (new SystemOperationScope())
            {
                var createdRef = CreateComponentThumbnailFolder(mediaLibraryRoot.Reference);
                // The new folder is described with a null locale. If the store cannot describe it,
                // this throws instead of returning null.
                return ContractBrowseTree.Describe(storeId, createdRef.ItemId, null)
                    ?? throw new InvalidOperationException("The Component Thumbnails media folder was created but the store does not describe it.");
            }
        }

        /// <summary>
        /// Looks up the media folder type key on the store's backend before creating anything. When
        /// no key is found, the reported failure text is thrown with "Nothing was written."
        /// appended, since no item exists yet at that point.
        /// </summary>
        internal static ContentRef CreateComponentThumbnailFolder(ContentRef mediaLibraryRoot)
        {
            if (mediaLibraryRoot == null)
            {
                throw new ArgumentNullException(nameof(mediaLibraryRoot));
            }

            var backend = Operations.EditorContractMutations.BackendFor(ContractBrowseTree.Stores, mediaLibraryRoot.StoreId, "Component Thumbnails media folder");
            var folderTypeKey = ContractMediaReads.FolderTypeKeyOf(backend, "Component Thumbnails media folder", out var failure)
                ?? throw new Ixrovik.Content.ContentWriteUnavailableException(failure + " Nothing was written.");
            return Operations.EditorContractMutations.CreateByKey(
                backend, mediaLibraryRoot, folderTypeKey,
                ComponentThumbnailFolderName,
                default(Guid?), "Component Thumbnails media folder");
        }

        /// <summary>
        /// Null returns false. Otherwise the test works by exclusion, so any item type other than
        /// the three media attachment types passes.
        /// </summary>
        private static bool IsMediaLibraryFolder(ContentStub item)
        {
            return item != null
                // A media attachment is an image, file or video item; anything else can hold media.
                && !ContractTypes.IsWellKnown(item.Reference.StoreId, item.Type, ContentWellKnownType.Image)
                && !ContractTypes.IsWellKnown(item.Reference.StoreId, item.Type, ContentWellKnownType.File)
                && !ContractTypes.IsWellKnown(item.Reference.StoreId, item.Type, ContentWellKnownType.Video);
        }

        /// <summary>
        /// Blocks on the upload task. Both the failure text and the media facts are read from the
        /// same outcome, so a caller receives both and can check failure.
        /// </summary>
        private Content.Contracts.ContentMediaFacts CreateComponentThumbnailMediaItem(byte[] imageBytes, ContentStub folder, string displayName, out string failure)
        {
            var outcome = UploadComponentThumbnailAsync(imageBytes, folder, displayName).GetAwaiter().GetResult();
            failure = ContractMediaReads.FailureOf(outcome);
            return ContractMediaReads.FactsOf(outcome);
        }

        /// <summary>
        /// A blank display name falls back to "Component". The proposed name is built from
        /// "&lt;name&gt; thumbnail", for example "Hero thumbnail", and "component-thumbnail" is
        /// used if the proposal comes back blank. The final name is made unique within the folder
        /// before uploading.
        /// </summary>
        internal static Task<MutationOutcome> UploadComponentThumbnailAsync(byte[] imageBytes, ContentStub folder, string displayName)
        {
            if (imageBytes == null)
            {
                throw new ArgumentNullException(nameof(imageBytes));
            }
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = "Component";
            }

            var proposedName = ContractMediaReads.ProposeName(folder.Reference.StoreId, displayName + " thumbnail");
            if (string.IsNullOrWhiteSpace(proposedName))
            {
                proposedName = "component-thumbnail";
            }

            var itemName = GetAvailableComponentThumbnailItemName(folder.Reference, proposedName);
            return UploadThumbnailAsync(imageBytes, folder.Reference, itemName);
        }

        /// <summary>
        /// The stream is a read-only view over the bytes. Because the await sits inside the using
        /// block, the stream is disposed only after the upload completes. The file name gets ".jpg"
        /// and the MIME type is fixed to image/jpeg, with the declared size equal to the byte
        /// count.
        /// </summary>
        private static async Task<MutationOutcome> UploadThumbnailAsync(byte[] imageBytes, ContentRef folder, string itemName)
        {
            using (var stream = new MemoryStream(imageBytes, writable: false))
            {
                return await ContractMediaReads.UploadAsync(new ContentMediaUpload(
                    folder: folder,
                    name: itemName,
                    fileName: itemName + ".jpg",
                    mimeType: "image/jpeg",
                    data: stream,
                    declaredSize: imageBytes.Length)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The folder's children are listed again on every check. The suffix is appended to the
        /// original desired name each time, not stacked. For example, with "hero-thumbnail" and
        /// "hero-thumbnail-2" both taken, the loop returns "hero-thumbnail-3". Names are compared
        /// ignoring case.
        /// </summary>
        private static string GetAvailableComponentThumbnailItemName(ContentRef parentFolder, string desiredName)
        {
            var candidate = desiredName;
            var suffix = 2;
            while (ChildStubsOf(parentFolder)
                .Any(child => string.Equals(child.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = desiredName + "-" + suffix;
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// Returns the item unchanged when it has a version in its own locale. Otherwise it tries
        /// candidate languages in order: its own locale, "en", then each locale the store lists for
        /// the item, each at most once ignoring case. It returns the first language that has a
        /// version and describes. For example, a "de" stub with only an "en" version comes back
        /// described in "en". A null input, or no match, returns null.
        /// </summary>
        internal static ContentStub ResolveEditableComponentThumbnailItem(ContentStub renderingItem)
        {
            if (renderingItem == null)
            {
                return null;
            }

            var storeId = renderingItem.Reference.StoreId;
            var itemId = renderingItem.Reference.ItemId;
            if (HasVersionIn(storeId, itemId, renderingItem.Reference.Locale))
            {
                return renderingItem;
            }

            var seenLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidateLanguages = new List<string>();
            // Null languages are skipped, and the set drops repeats so "EN" from the locale list
            // is not tried after "en".
            void AddCandidateLanguage(string language)
            {
                if (language == null || !seenLanguages.Add(language))
                {
                    return;
                }
                candidateLanguages.Add(language);
            }

            AddCandidateLanguage(renderingItem.Reference.Locale);
            AddCandidateLanguage("en");

            // A null locale list is treated as empty, so only the reference's own locale and "en"
            // are tried.
            foreach (var language in ContractItemReads.LocalesOf(storeId, itemId) ?? Array.Empty<string>())
            {
                AddCandidateLanguage(language);
            }

            foreach (var language in candidateLanguages)
            {
                if (!HasVersionIn(storeId, itemId, language))
                {
                    continue;
                }

                var localized = ContractBrowseTree.Describe(storeId, itemId, language);
                if (localized != null)
                {
                    return localized;
                }
            }

            return null;
        }

        /// <summary>
        /// A null version list counts as zero versions.
        /// </summary>
        private static bool HasVersionIn(string storeId, Guid itemId, string locale)
        {
            return (ContractItemReads.VersionNumbersOf(storeId, itemId, locale)?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Returns the store's rule elements from RulesElementProvider as JSON. It answers 401 when
        /// unauthorized and 400 when no store is given.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> RulesElements(string store)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (string.IsNullOrWhiteSpace(store))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest,
                    "store is required: the content store whose rule definitions are listed");
            }

            List<RuleElementDto> elements = await new RulesElementProvider().GetElementsAsync(store);

            return JsonResult(elements);
        }

        /// <summary>
        /// Resolves the page item, its component provider and the component, answering 404 at each
        /// missing step. The component's rules XML is parsed with the store's rules extension. When
        /// a sessionId is given and a valid session holds an entry under this page and component
        /// key, that stored id becomes ActiveRuleId. The rule set is then marked against the
        /// store's supported elements before being returned.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RulesGet([System.Web.Http.FromBody] GetRenderingRulesRequest request, Guid? sessionId = null)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Request is required");
            }

            var descriptor = ReadStoreTypedContent(request.PageItem);
            if (descriptor == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "Page item not found");
            }

            var provider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(descriptor));
            if (provider == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "No component provider found for page");
            }

            var componentData = provider.GetComponent(request.ComponentId);
            if (componentData == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "Component not found");
            }

            // A component with no rendering definition passes null XML to ClientRulesOf.
            var rulesXml = componentData.RenderingDefinition?.RulesXml;
            var parsed = ClientRulesOf(RulesExtensionOf(descriptor.StoreId), rulesXml);
            // A missing, unknown or invalid session leaves ActiveRuleId as ClientRulesOf set it.
            if (sessionId.HasValue)
            {
                var session = _sessions.GetSessionIfExists(sessionId.Value);
                var key = Personalization.ActivePersonalizationRules.BuildKey(ItemDescriptors.From(descriptor), request.ComponentId);
                if (IsValidSession(session) && !string.IsNullOrWhiteSpace(key) && session.ActivePersonalizationRules.TryGetValue(key, out var activeRuleId))
                {
                    parsed.ActiveRuleId = activeRuleId;
                }
            }

            var supportedElements = await new RulesElementProvider().GetElementsAsync(descriptor.StoreId);
            MarkUnsupportedRuleElements(parsed, supportedElements);

            return JsonResult(parsed);
        }

        /// <summary>
        /// Unlike RulesGet, sessionId is required here, and GetOrAddSession creates a session when
        /// none exists. A session that fails IsValidSession gets SessionRevokedResult before the
        /// page is resolved.
        /// </summary>
        [HttpPost]
        public ActionResult RulesActive([System.Web.Http.FromBody] SetActiveRenderingRuleRequest request, Guid sessionId)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Request is required");
            }

            var session = _sessions.GetOrAddSession(sessionId);
            if (!IsValidSession(session))
            {
                return SessionRevokedResult();
            }

            var descriptor = ReadStoreTypedContent(request?.PageItem);
            if (descriptor == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "Page item not found");
            }

            var provider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(descriptor));
            if (provider == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "No component provider found for page");
            }

            if (provider.GetComponent(request.ComponentId) == null)
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound, "Component not found");
            }

            // The key has the same shape as the one RulesGet looks up, built from the page
            // descriptor and the component id. A blank key is rejected with 400.
            var key = Personalization.ActivePersonalizationRules.BuildKey(ItemDescriptors.From(descriptor), request.ComponentId);
            if (string.IsNullOrWhiteSpace(key))
            {
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, "Component id is required");
            }

            // A rule id that normalizes to null is stored as an empty string, and RulesGet then
            // hands that empty string back as ActiveRuleId. Writing to the same key replaces the
            // earlier choice.
            var normalizedRuleId = Personalization.ActivePersonalizationRules.NormalizeId(request.RuleId) ?? string.Empty;
            session.ActivePersonalizationRules[key] = normalizedRuleId;

            return JsonResult(new SetActiveRenderingRuleResponse
            {
                ActiveRuleId = normalizedRuleId
            });
        }

        /// <summary>
        /// Builds normalized id sets for "condition" and "action" elements, with blank ids dropped.
        /// A rule is flagged when any condition node is unsupported or any action's id is missing
        /// from the action set. For example, an element id "{ABC-1}" and a leaf id "abc-1" both
        /// normalize to "abc-1" and match, while an action with a null id normalizes to "" and is
        /// never in the set. Flags are only ever set to true here, never cleared, and the rule set
        /// is flagged when any rule is.
        /// </summary>
        private static void MarkUnsupportedRuleElements(PersonalizationRuleSetDto parsed, List<RuleElementDto> elements)
        {
            if (parsed == null)
            {
                return;
            }

            var supportedConditionIds = new HashSet<string>(
                (elements ?? new List<RuleElementDto>())
                    .Where(x => string.Equals(x.Kind, "condition", StringComparison.OrdinalIgnoreCase))
                    .Select(x => NormalizeRuleElementId(x.Id))
                    .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);

            var actionIds = new HashSet<string>(
                (elements ?? new List<RuleElementDto>())
                    .Where(x => string.Equals(x.Kind, "action", StringComparison.OrdinalIgnoreCase))
                    .Select(x => NormalizeRuleElementId(x.Id))
                    .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var rule in parsed.Rules ?? new List<PersonalizationRuleDto>())
            {
                var unsupported = ContainsUnsupportedCondition(rule.Conditions, supportedConditionIds)
                    || (rule.Actions ?? new List<PersonalizationActionDto>()).Any(action => !actionIds.Contains(NormalizeRuleElementId(action.DefinitionItemId)));
                if (unsupported)
                {
                    rule.Unsupported = true;
                }
            }

            if (parsed.Rules?.Any(x => x.Unsupported) == true)
            {
                parsed.Unsupported = true;
            }
        }

        /// <summary>
        /// Walks the condition tree recursively. A null node counts as supported. A "leaf" is
        /// supported when its normalized id is in the set, and an "unsupported" node is always
        /// unsupported. Any other kind is supported only if all its children are, so a group with
        /// no children counts as supported.
        /// </summary>
        private static bool ContainsUnsupportedCondition(PersonalizationConditionNodeDto condition, HashSet<string> supportedConditionIds)
        {
            if (condition == null)
            {
                return false;
            }

            if (string.Equals(condition.Kind, "leaf", StringComparison.OrdinalIgnoreCase))
            {
                return !supportedConditionIds.Contains(NormalizeRuleElementId(condition.DefinitionItemId));
            }

            if (string.Equals(condition.Kind, "unsupported", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return (condition.Children ?? new List<PersonalizationConditionNodeDto>())
                .Any(child => ContainsUnsupportedCondition(child, supportedConditionIds));
        }

        /// <summary>
        /// Trims whitespace first, then braces at either end, then lowercases. " {A1} " becomes
        /// "a1", but "{ A1 }" becomes " a1 " because the inner spaces are left once the braces are
        /// removed. Null becomes an empty string.
        /// </summary>
        private static string NormalizeRuleElementId(string id)
        {
            return (id ?? string.Empty).Trim().Trim('{', '}').ToLowerInvariant();
        }
    }
}
