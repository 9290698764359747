/*
 * Serves editor requests about one page's components: listing them, insertion options for a parent
 * item, where a shared component may be created, and assigning a component thumbnail. Each public
 * action checks IsAuthorized before any read. The read actions open an EditorContentReadOperation,
 * and the page and every datasource are read through it until it is disposed. The component list
 * is built from a flat provider list or a recursive placeholder walk, deduplicated by id, and
 * components whose datasource cannot be read are dropped. A thumbnail write tries the type-held
 * route first and otherwise writes to the rendering item or the datasource template's standard
 * values; each path validates, creates the media item, then assigns it.
 */
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Media;
using Ixrovik.InsertOptions;
using Ixrovik.Models;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Responds 401 before any read, 404 when the page cannot be read, and an empty JSON array
        /// (not 404) when the page has no component provider.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> PageComponents([FromBody] Models.GetPageComponentsRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Only Sitecore-owned items carry page components (the markup path's
            // ambient source of truth); native-plane pages render through
            // native-owned contract calls and have none here.
            await using EditorContentReadOperation operation = await OpenContentReadOperationAsync();
            // A missing body passes a null PageItem to ReadItem, and any null result becomes 404.
            ContentItemDescriptor pageItem = EditorContentReadRequests.ReadItem(operation, request?.PageItem);
            if (pageItem == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // The provider is looked up on the operation's own components source, so component
            // reads share the same operation as the page read.
            IComponentsProvider provider = operation.Components.GetProviderForPage(pageItem.ToLoadedContentItemReference());
            if (provider == null)
            {
                return JsonResult(new List<PageComponentDto>());
            }

            List<ComponentData> components = new();
            // One set serves both collection paths, and ids compare case-insensitively, so "A1"
            // and "a1" count as one component; the first one met is kept and list order is
            // preserved.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            // Only a null flat list falls back to the placeholder walk; a provider without the
            // flat-list interface also yields null, but a non-null empty list returns no
            // components and does not walk.
            List<ComponentData> pageComponents = (provider as IPageComponentCollectionProvider)?.GetPageComponents();
            if (pageComponents != null)
            {
                foreach (ComponentData component in pageComponents)
                {
                    // Null components and components with empty ids are skipped rather than
                    // failing the request.
                    if (component != null && !string.IsNullOrEmpty(component.Id) && seen.Add(component.Id))
                    {
                        components.Add(component);
                    }
                }
            }
            else
            {
                // A null root placeholder list is treated as empty, giving an empty result.
                foreach (string placeholderKey in provider.GetRootPlaceholders() ?? new List<string>())
                {
                    CollectPageComponents(provider, placeholderKey, components, seen);
                }
            }

            // Editor reads: mutation-grade authorization for a component's
            // datasource template item (mutations re-check at the boundary).
            var rows = components
                .Select(component =>
                {
                    // Components without a datasource keep a null authority; those with one are
                    // read through the same operation with editor-grade authorization.
                    ContentItemDescriptor authority = component.DataSourceItem == null ? null : ReadAuthorizedComponentDataSource(operation, component.DataSourceItem);
                    // The filter that follows keeps components without a datasource and drops
                    // those whose datasource read came back null, so the editor never receives a
                    // component whose datasource it cannot read.
                    return new { Component = component, VersionedDataSourceItem = authority };
                })
                .Where(row => row.Component.DataSourceItem == null || row.VersionedDataSourceItem != null)
                .ToList();

            // UniqueId and ComponentId are null when the component has no rendering definition;
            // the authorized datasource is mapped back to an ItemDescriptor for the client.
            return JsonResult(rows.Select(row => new PageComponentDto
            {
                Id = row.Component.Id,
                UniqueId = row.Component.RenderingDefinition?.UniqueId,
                ComponentId = row.Component.RenderingDefinition?.ItemID,
                Placeholder = row.Component.Placeholder,
                Type = row.Component.Type,
                Name = row.Component.Name,
                RegisteredMethodName = row.Component.RegisteredMethodName,
                RenderingItem = row.Component.RenderingItem,
                DataSourceItem = row.Component.DataSourceItem,
                VersionedDataSourceItem = DescribeEditorItem(row.VersionedDataSourceItem),
                PageTemplateRendering = row.Component.RenderingDefinition,
                IsPartialDesign = row.Component.IsPartialDesign,
                Metadata = row.Component.Metadata
            }).ToList());
        }

        /// <summary>
        /// Delegates to ItemDescriptors.From with no extra handling.
        /// </summary>
        private static ItemDescriptor DescribeEditorItem(ContentItemDescriptor item)
        {
            return ItemDescriptors.From(item);
        }

        /// <summary>
        /// Throws InvalidOperationException when no read-operation source is set for the request;
        /// the open uses CancellationToken.None, and callers dispose the result with await using.
        /// </summary>
        private Task<EditorContentReadOperation> OpenContentReadOperationAsync()
        {
            return (_readOperations ?? throw new InvalidOperationException("Interactive content reads require an owned request read operation.")).OpenAsync(CancellationToken.None);
        }

        /// <summary>Adds the editable contract overlay to a bridge model read. Fail-open: without a backend, scope, or coordinates nothing changes (ADR 040/042, S6.10).</summary>
        private async Task ApplyContractOverlayAsync(Content.Editor.EditorItemModel model, ContentItemDescriptor item)
        {
            // A null model or item leaves the model unchanged.
            if (model == null || item == null)
            {
                return;
            }

            // Every failure inside is logged as a warning and swallowed, so the model keeps the
            // values the non-contract read produced.
            try
            {
                // Missing stores or route bindings end the method silently; changes and extensions
                // may be null and are passed on unchanged.
                IServiceProvider provider = ServiceLocator.ServiceProvider;
                IContentStores registered = provider?.GetService(typeof(IContentStores)) as IContentStores;
                if (registered == null)
                {
                    return;
                }

                IContentStores stores = PersonReadRoute.ScopeAware(registered);
                ContractRouteBindings bindings = provider.GetService(typeof(ContractRouteBindings)) as ContractRouteBindings;
                if (bindings == null)
                {
                    return;
                }

                IContentChanges changes = provider.GetService(typeof(IContentChanges)) as IContentChanges;
                // The edit coordinate is built from store id, item id, language and version; a
                // null reference means the store has no contract backend.
                ContentRef reference = ContractCoordinates.ToReference(stores, new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version));
                if (reference == null)
                {
                    // TryAdd succeeds only for a key not yet present, so each unregistered store
                    // is logged once rather than on every read.
                    if (ContractRoutesSeen.TryAdd("unregistered:" + item.StoreId, true))
                    {
                        _traceLog.Info(
                            "[W12] Editable read route Legacy: no contract backend is registered for " + item.StoreId + ".");
                    }

                    return;
                }

                IContentExtensions extensions = provider.GetService(typeof(IContentExtensions)) as IContentExtensions;
                ContractEditableOverlay overlay = new(
                    stores,
                    new ContractEditDispatcher(stores, bindings, changes, extensions: extensions));

                // The decision's string form is the log key, so each distinct decision is logged
                // once, together with the first reference that produced it.
                EditingRouteDecision decision = await overlay.ApplyAsync(model, reference);
                if (ContractRoutesSeen.TryAdd(decision.ToString(), true))
                {
                    _traceLog.Info(
                        "[W12] Editable read route " + decision + ". First seen at " + reference + ".");
                }
            }
            catch (Exception ex)
            {
                _traceLog.Warn<EditorController>(
                    "The contract overlay did not apply; the item keeps the old path. " + ex.Message);
            }
        }

        // W13-S4: contract datasources resolve through the contract descriptor,
        // mapped only at this boundary for the bridged result.
        internal static ContentItemDescriptor ReadAuthorizedComponentDataSource(
            EditorContentReadOperation operation,
            Ixrovik.ComponentProviders.ContentItemReference reference)
        {
            // A null datasource reference yields null, which PageComponents treats as unreadable.
            if (reference == null)
            {
                return null;
            }

            // The reference is turned into an ItemDescriptor so the datasource goes through the
            // same ReadItem path, with the same authorization, as the page.
            ItemDescriptor coordinate = new ItemDescriptor
            {
                Id = reference.Id.ToString(),
                Database = reference.StoreId,
                Language = reference.Language,
                Version = reference.Version
            };
            return EditorContentReadRequests.ReadItem(operation, coordinate);
        }

        /// <summary>
        /// Depth-first: each new component is added before the components of its nested
        /// placeholders, so a parent always precedes its children. The shared seen set stops a
        /// component reached twice from being added or descended into again, which also ends any
        /// placeholder chain that leads back to an ancestor. Null lists count as empty.
        /// </summary>
        private static void CollectPageComponents(IComponentsProvider provider, string placeholderKey, List<ComponentData> components, HashSet<string> seen)
        {
            foreach (ComponentData component in provider.GetComponents(placeholderKey) ?? new List<ComponentData>())
            {
                if (component == null || string.IsNullOrEmpty(component.Id) || !seen.Add(component.Id))
                {
                    continue;
                }

                components.Add(component);

                foreach (string nestedPlaceholderKey in provider.GetPlaceholders(component.Id) ?? new List<string>())
                {
                    CollectPageComponents(provider, nestedPlaceholderKey, components, seen);
                }
            }
        }

        /// <summary>
        /// Responds 401 first; readable parents get their options, unreadable ones go through the
        /// fallback below.
        /// </summary>
        [HttpPost]
        public ActionResult InsertOptions([FromBody] ItemDescriptor itemDescriptor)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            ContentItemDescriptor item = ReadStoreTypedContent(itemDescriptor);
            if (item == null)
            {
                return InsertOptionsForUnreadableParent(itemDescriptor);
            }

            // A readable parent without Create rights gets an empty list with success status, not
            // 403.
            if (!CanContent(item, ContentAccessRight.Create))
            {
                return JsonResult(new List<InsertOptionDto>());
            }

            return JsonResult(_insertOptionsService.GetOptions(item));
        }

        private ActionResult InsertOptionsForUnreadableParent(ItemDescriptor itemDescriptor)
        {
            // The fallback needs a parseable, non-empty id; otherwise the response is 404.
            if (itemDescriptor == null || !itemDescriptor.TryGetId(out Guid parentId) || parentId == Guid.Empty)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            string storeId = itemDescriptor.Database;
            // A blank store id is 404, and so is any descriptor ReadSelected returns an item for;
            // only descriptors it finds nothing for reach the store-and-id lookup.
            if (string.IsNullOrWhiteSpace(storeId)
                || ContractServiceReads.ReadSelected(itemDescriptor) != null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            // A native parent can still be a valid insertion target whose
            // current language version is empty; permissions remain fail-closed.
            List<Ixrovik.InsertOptions.InsertOptionDto> options = _insertOptionsService.GetOptions(storeId, parentId);
            // No options from the store-and-id lookup is reported as 404 rather than as an empty
            // list.
            if (options.Count == 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            return JsonResult(options);
        }

        /// <summary>
        /// Uses the same read sequence as PageComponents, but a missing page or provider is 404
        /// with a message instead of an empty list.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetSharedComponentTarget([FromBody] GetSharedComponentTargetRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            await using EditorContentReadOperation operation = await OpenContentReadOperationAsync();
            ContentItemDescriptor pageItem = EditorContentReadRequests.ReadItem(operation, request?.PageItem);
            if (pageItem == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Page item not found");
            }

            IComponentsProvider provider = operation.Components.GetProviderForPage(pageItem.ToLoadedContentItemReference());
            if (provider == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, "No component provider found for page");
            }

            // A null target means the provider does not support shared components for this id;
            // that is a success response with Supported false, which the client can tell apart
            // from an error.
            SharedComponentTargetInfo target = provider.GetSharedComponentTarget(request.ComponentId);
            if (target == null)
            {
                return JsonResult(new GetSharedComponentTargetResponse
                {
                    Supported = false
                });
            }

            return JsonResult(new GetSharedComponentTargetResponse
            {
                Supported = true,
                RootFolderId = target.RootFolderId,
                RootFolderPath = target.RootFolderPath,
                AllowUserSelection = target.AllowUserSelection
            });
        }

        /// <summary>
        /// Cheap body checks run first, in order body, pageItem, componentId, then size, each
        /// answering 400 with its own message before any content read.
        /// </summary>
        [HttpPost]
        public ActionResult CreateComponentThumbnail([FromBody] CreateComponentThumbnailRequest request)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            if (request == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Request body is required");
            }

            if (request.PageItem == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "pageItem is required");
            }

            if (string.IsNullOrWhiteSpace(request.ComponentId))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "componentId is required");
            }

            // Both dimensions must be at least 1; zero or negative values are rejected.
            if (request.ImageWidth <= 0 || request.ImageHeight <= 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "imageWidth and imageHeight must be greater than zero");
            }

            // The page is read through the gated read, and the provider comes from the factory
            // using the plain content reference rather than from a read operation.
            ContentItemDescriptor pageItem = ReadGatedContent(request.PageItem);
            if (pageItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Page item not found");
            }

            IComponentsProvider provider = _componentsProviderFactory.GetProviderForPage(pageItem.ToContentItemReference());
            if (provider == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "No component provider found for page");
            }

            ComponentData component = provider.GetComponent(request.ComponentId);
            if (component == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Component not found");
            }

            // Native-held component types carry their thumbnail on the datasource
            // template's standard values; decide the route from the DataSourceItem
            // alone, before any Sitecore read, so native pages never reach the bridge.
            EditorContractBookkeeping.Prepared typeHeldThumbnailWrite;
            try
            {
                // The type-held route is decided from the component's datasource before any legacy
                // read; a ContentWriteException while preparing it becomes 400.
                typeHeldThumbnailWrite = PrepareTypeHeldComponentThumbnail(component, pageItem);
            }
            catch (ContentWriteException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (typeHeldThumbnailWrite != null)
            {
                // A non-null prepared write means the type-held route performs the whole write and
                // produces the response.
                return CreateTypeHeldComponentThumbnail(request, pageItem, component, typeHeldThumbnailWrite);
            }

            ComponentThumbnailTarget target;
            try
            {
                // Legacy target: the rendering item if present, otherwise the datasource
                // template's standard values. Read-only maps to 403, revision conflict to 409,
                // other write errors to 400.
                target = ResolveComponentThumbnailTarget(component, out string targetError);
                if (target == null)
                {
                    return ErrorResult(
                        HttpStatusCode.BadRequest,
                        targetError ?? "Selected component does not have a thumbnail target");
                }
            }
            catch (ContentReadOnlyException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (ContentRevisionConflictException ex)
            {
                return ErrorResult(HttpStatusCode.Conflict, ex.Message);
            }
            catch (ContentWriteException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            ContentStub targetItem = target.Item;
            // The target must declare the thumbnail field, it must have the Medium (image) shape
            // for the target's store, and it must be shared, because one thumbnail serves every
            // language.
            ContentTypeFieldView field = DeclaredFieldOf(targetItem, WellKnownSystemFields.ItemThumbnail);
            if (field == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, target.Label + " does not have a __Thumbnail field");
            }

            if (StoreMediaFields.ShapeOf(targetItem.Reference.StoreId, StoreMediaFields.FactsOf(field)) != MediaFieldShape.Medium)
            {
                return ErrorResult(HttpStatusCode.BadRequest, target.Label + " __Thumbnail field is not an image field");
            }

            if (!field.IsShared)
            {
                return ErrorResult(HttpStatusCode.BadRequest, target.Label + " __Thumbnail field must be shared before a global component thumbnail can be assigned");
            }

            // A null result means no language version of the target can be edited.
            ContentStub thumbnailWriteItem = ResolveEditableComponentThumbnailItem(targetItem);
            if (thumbnailWriteItem == null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, target.Label + " has no editable language version");
            }

            // Edit rights are checked before the write is prepared and before the image is decoded
            // or any media item is created.
            if (!ContractBrowseTree.MayEdit(thumbnailWriteItem.Reference))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Insufficient permissions to update the " + target.Label.ToLowerInvariant() + " thumbnail");
            }

            EditorContractBookkeeping.Prepared thumbnailWrite;
            try
            {
                thumbnailWrite = PrepareComponentThumbnailWrite(thumbnailWriteItem);
            }
            catch (ContentReadOnlyException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (ContentWriteException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            // The data URL is decoded only after every target check has passed; the decoder's
            // message is returned as the 400 body.
            if (!TryDecodeComponentThumbnailDataUrl(request.ImageDataUrl, out byte[] imageBytes, out string dataUrlError))
            {
                return ErrorResult(HttpStatusCode.BadRequest, dataUrlError);
            }

            byte[] jpegBytes;
            try
            {
                // Any failure while normalizing the image to JPEG bytes is reported as 400
                // "Invalid image data" followed by the exception message.
                jpegBytes = NormalizeComponentThumbnailImage(imageBytes);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid image data: " + ex.Message);
            }

            ContentStub mediaFolder;
            try
            {
                // The media folder is resolved from the page; UnauthorizedAccessException maps to
                // 403 and any other failure to 400.
                mediaFolder = this.GetOrCreateComponentThumbnailFolder(pageItem);
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            // Create rights are checked on the resolved folder itself, separately from the edit
            // check on the thumbnail target.
            if (!ContractBrowseTree.MayCreate(mediaFolder.Reference))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Insufficient permissions to create component thumbnails in the configured media folder");
            }

            ContentMediaFacts thumbnailFacts;
            string mediaError;
            try
            {
                // Failure comes back either as an exception (logged, 500) or as null facts with an
                // error message; null facts with a null message still end in 500 below, but
                // without a log entry.
                thumbnailFacts = CreateComponentThumbnailMediaItem(jpegBytes, mediaFolder, target.DisplayName, out mediaError);
                if (thumbnailFacts == null && mediaError != null)
                {
                    _traceLog.Error<EditorController>("Failed to create component thumbnail media item: " + mediaError);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditorController>(
                    "Failed to create component thumbnail media item: " + ex.Message, ex);
                return ErrorResult(
                    HttpStatusCode.InternalServerError,
                    ComponentThumbnailMediaFailure(ex.Message));
            }

            if (thumbnailFacts == null)
            {
                return ErrorResult(
                    HttpStatusCode.InternalServerError,
                    ComponentThumbnailMediaFailure(mediaError));
            }

            try
            {
                // The new media item is assigned to the prepared write under the target's display
                // name; a revision conflict is 409, and any other failure is logged and returned
                // as 500.
                EditorContractBookkeeping.SetThumbnail(thumbnailWrite, thumbnailFacts.Reference, target.DisplayName, ComponentThumbnailPurpose);
            }
            catch (ContentRevisionConflictException ex)
            {
                return ErrorResult(HttpStatusCode.Conflict, ex.Message);
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditorController>(
                    "Failed to assign component thumbnail field: " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, "Failed to assign component thumbnail field: " + ex.Message);
            }

            // ThumbnailUrl points at the item that received the thumbnail, bounded to
            // ComponentThumbnailMaxDimension in both directions; RenderingItemId is set only when
            // the target was a rendering item.
            ContentRef thumbnailTo = thumbnailWriteItem.Reference;
            return JsonResult(new CreateComponentThumbnailResponse
            {
                Success = true,
                MediaItemId = thumbnailFacts.Reference.ItemId.ToString(),
                MediaItemPath = ContractBrowseTree.DescribeAt(thumbnailFacts.Reference)?.Place,
                ThumbnailUrl = Helper.GetItemThumbnailUrl(
                    thumbnailTo,
                    ComponentThumbnailMaxDimension,
                    ComponentThumbnailMaxDimension),
                RenderingItemId = target.RenderingItem?.Reference.ItemId.ToString()
            });
        }

        /// <summary>
        /// The native-plane route predicate for component thumbnails: prepared
        /// with the editor's verbs when the datasource template's store is
        /// native, null when the legacy definition path holds the write
        /// or no component type can be resolved.
        /// </summary>
        internal static EditorContractBookkeeping.Prepared PrepareTypeHeldComponentThumbnail(ComponentData component, ContentItemDescriptor page)
        {
            // A missing datasource or page means this route does not apply, and the legacy path
            // runs.
            Ixrovik.ComponentProviders.ContentItemReference dataSource = component?.DataSourceItem;
            if (dataSource == null || page == null)
            {
                return null;
            }

            // The type id is the datasource's TemplateId, or the rendering item's id when
            // TemplateId is empty; for example, an empty TemplateId and a rendering item with a
            // non-empty id select that id, and if both are empty the result is null.
            Guid typeId = dataSource.TemplateId != Guid.Empty ? dataSource.TemplateId : component.RenderingItem?.Id ?? Guid.Empty;
            if (typeId == Guid.Empty)
            {
                return null;
            }

            // A blank datasource store or language falls back to the page's store or language.
            string storeId = string.IsNullOrWhiteSpace(dataSource.StoreId) ? page.StoreId : dataSource.StoreId;
            string language = string.IsNullOrWhiteSpace(dataSource.Language) ? page.LanguageName : dataSource.Language;
            return EditorContractBookkeeping.PrepareTypeHeldThumbnail(ContractBrowseTree.Stores, storeId, typeId, language);
        }

        /// <summary>
        /// The write for shared contract component types: the thumbnail's
        /// media item is created in the configured media folder or uploaded
        /// into the type's store, then assigned to the type's thumbnail.
        /// </summary>
        private ActionResult CreateTypeHeldComponentThumbnail(
            CreateComponentThumbnailRequest request,
            ContentItemDescriptor pageItem,
            ComponentData component,
            EditorContractBookkeeping.Prepared thumbnailWrite)
        {
            // Edit rights on the type's write target are checked before decoding, so a refused
            // request creates no media item.
            if (!ContractBrowseTree.MayEdit(thumbnailWrite.Target))
            {
                return ErrorResult(HttpStatusCode.Forbidden, "Insufficient permissions to update the component type thumbnail");
            }

            if (!TryDecodeComponentThumbnailDataUrl(request.ImageDataUrl, out byte[] imageBytes, out string dataUrlError))
            {
                return ErrorResult(HttpStatusCode.BadRequest, dataUrlError);
            }

            byte[] jpegBytes;
            try
            {
                jpegBytes = NormalizeComponentThumbnailImage(imageBytes);
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Invalid image data: " + ex.Message);
            }

            // The target's store decides below whether media goes into the configured folder or is
            // uploaded into that store.
            string name = TypeHeldComponentThumbnailName(component, thumbnailWrite.Target);
            string storeId = thumbnailWrite.Target.StoreId;

            ContentMediaFacts facts;
            string mediaError;
            try
            {
                // Both branches name the media item with ComponentTypeMediaName, so a type named
                // "Hero" gives "Hero component".
                if (ContractMediaReads.KeepsMediaInFolders(storeId))
                {
                    ContentStub folder = this.GetOrCreateComponentThumbnailFolder(pageItem);
                    if (!ContractBrowseTree.MayCreate(folder.Reference))
                    {
                        return ErrorResult(HttpStatusCode.Forbidden, "Insufficient permissions to create component thumbnails in the configured media folder");
                    }

                    facts = CreateComponentThumbnailMediaItem(jpegBytes, folder, ComponentTypeMediaName(name), out mediaError);
                }
                else
                {
                    // The action is synchronous, so the upload is awaited with
                    // GetAwaiter().GetResult(), which rethrows the original exception instead of
                    // an AggregateException and so reaches the catch blocks below.
                    MutationOutcome uploaded = UploadComponentThumbnailIntoStoreAsync(jpegBytes, storeId, thumbnailWrite.Target.Locale, ComponentTypeMediaName(name)).GetAwaiter().GetResult();
                    // Both the failure message and the facts are read from the same outcome; null
                    // facts with a message is logged just below.
                    mediaError = ContractMediaReads.FailureOf(uploaded);
                    facts = ContractMediaReads.FactsOf(uploaded);
                }

                if (facts == null && mediaError != null)
                {
                    _traceLog.Error<EditorController>("Failed to create component thumbnail media item: " + mediaError);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditorController>("Failed to create component thumbnail media item: " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.InternalServerError, ComponentThumbnailMediaFailure(ex.Message));
            }

            if (facts == null)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ComponentThumbnailMediaFailure(mediaError));
            }

            try
            {
                // The type name, not the media name, is passed to SetThumbnail. Conflict,
                // read-only and write errors map to 409, 403 and 400; any other exception is not
                // caught here.
                EditorContractBookkeeping.SetThumbnail(thumbnailWrite, facts.Reference, name, ComponentThumbnailPurpose);
            }
            catch (ContentRevisionConflictException ex)
            {
                return ErrorResult(HttpStatusCode.Conflict, ex.Message);
            }
            catch (ContentReadOnlyException ex)
            {
                return ErrorResult(HttpStatusCode.Forbidden, ex.Message);
            }
            catch (ContentWriteException ex)
            {
                return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
            }

            // The preview address returned with the media facts is preferred, and one is computed
            // at the maximum thumbnail size only when it is null. RenderingItemId stays null
            // because no rendering item is involved.
            return JsonResult(new CreateComponentThumbnailResponse
            {
                Success = true,
                MediaItemId = facts.Reference.ItemId.ToString(),
                MediaItemPath = ContractBrowseTree.DescribeAt(facts.Reference)?.Place,
                ThumbnailUrl = facts.PreviewAddress ?? ContractMediaReads.PreviewAddressOf(
                    facts.Reference,
                    new ContentMediaPreviewOptions(ComponentThumbnailMaxDimension, ComponentThumbnailMaxDimension)),
                RenderingItemId = null
            });
        }

        /// <summary>
        /// Creates the component thumbnail through the editor verb's store
        /// path: uploaded into the type's store as a JPEG at a proposed
        /// "{component} thumbnail" name.
        /// </summary>
        internal static async Task<MutationOutcome> UploadComponentThumbnailIntoStoreAsync(byte[] imageBytes, string storeId, string locale, string displayName)
        {
            // Null bytes throw; the data and type routes always pass normalized JPEG bytes.
            if (imageBytes == null)
            {
                throw new ArgumentNullException(nameof(imageBytes));
            }

            // The proposal is "<display name> thumbnail", for example "Hero component thumbnail",
            // or "Component thumbnail" for a blank name; if the store proposes a blank name,
            // "component-thumbnail" is used.
            string name = ContractMediaReads.ProposeName(storeId, (string.IsNullOrWhiteSpace(displayName) ? "Component" : displayName) + " thumbnail");
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "component-thumbnail";
            }

            using System.IO.MemoryStream data = new(imageBytes, writable: false);
            // The read-only stream wraps the bytes with an explicit length and is disposed after
            // the upload completes. The content is labeled image/jpeg with a ".jpg" file name
            // whatever its bytes are. ConfigureAwait(false) keeps the continuation off the
            // captured context, which a caller blocking on GetResult may be holding.
            return await ContractMediaReads.UploadAsync(ContentMediaUpload.Into(
                    storeId,
                    locale,
                    name,
                    name + ".jpg",
                    "image/jpeg",
                    data,
                    imageBytes.Length,
                    null,
                    false)).ConfigureAwait(false);
        }

        /// <summary>
        /// The rendering item takes precedence; only without one is the datasource template's
        /// standard values item used. The error is set only when null is returned.
        /// </summary>
        private ComponentThumbnailTarget ResolveComponentThumbnailTarget(ComponentData component, out string error)
        {
            error = null;

            if (component?.RenderingItem != null)
            {
                ContentStub renderingItem = DescribeProviderContent(component.RenderingItem, null);
                return new ComponentThumbnailTarget
                {
                    Item = renderingItem,
                    DisplayName = GetComponentThumbnailDisplayName(component, renderingItem),
                    RenderingItem = renderingItem,
                    Label = "Rendering item"
                };
            }

            ContentStub datasourceItem = DescribeProviderContent(component?.DataSourceItem, null);
            if (datasourceItem == null)
            {
                error = "Selected component does not have a rendering item or datasource item. Content-part thumbnails are stored on the datasource template standard values.";
                return null;
            }

            // An empty TemplateId, a template that cannot be described, or an item that is not a
            // template all give the "could not be resolved" error.
            ContentStub componentTemplateItem = component.DataSourceItem.TemplateId == Guid.Empty
                ? null
                : ContractBrowseTree.Describe(datasourceItem.Reference.StoreId, component.DataSourceItem.TemplateId, datasourceItem.Reference.Locale);
            if (componentTemplateItem == null || !IsTemplateStub(componentTemplateItem))
            {
                error = "Selected component datasource template could not be resolved.";
                return null;
            }

            // The standard values item is obtained through
            // EnsureComponentTemplateStandardValuesItem; its own error message is used when
            // present, otherwise a generic one.
            ContentStub standardValuesItem = EnsureComponentTemplateStandardValuesItem(componentTemplateItem, out string standardValuesError);
            if (standardValuesItem == null)
            {
                error = standardValuesError ?? "Selected component template does not have a __Standard Values item.";
                return null;
            }

            return new ComponentThumbnailTarget
            {
                Item = standardValuesItem,
                DisplayName = ComponentTypeDisplayName(component, componentTemplateItem),
                RenderingItem = null,
                Label = "Component template standard values item"
            };
        }

        private static bool IsTemplateStub(ContentStub item)
        {
            // A null stub is never a template; otherwise the check is against the well-known Type
            // kind for the stub's store.
            return item != null && ContractTypes.IsWellKnown(item.Reference.StoreId, item.Type, ContentWellKnownType.Type);
        }

        /// <summary>
        /// Tries the component name, then the fallback item's display name, then its name, skipping
        /// any that is blank or equal to StandardValuesItemName; the chosen name is trimmed, and
        /// "Component" is used when none qualifies. For example, a blank component name, a display
        /// name equal to StandardValuesItemName and a name "Hero" yield "Hero".
        /// </summary>
        private static string GetComponentThumbnailDisplayName(ComponentData component, ContentStub fallbackItem)
        {
            string name = component?.Name;
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, StandardValuesItemName, StringComparison.OrdinalIgnoreCase))
            {
                name = fallbackItem?.DisplayName;
            }

            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, StandardValuesItemName, StringComparison.OrdinalIgnoreCase))
            {
                name = fallbackItem?.Name;
            }

            return string.IsNullOrWhiteSpace(name) ? "Component" : name.Trim();
        }

        /// <summary>
        /// Candidates are tried in order: type display name, type name, component type, datasource
        /// template name. The first non-blank one whose trimmed form is not StandardValuesItemName
        /// is returned trimmed, and "Component" is returned when none qualifies.
        /// </summary>
        internal static string ComponentTypeDisplayName(ComponentData component, ContentStub typeItem)
        {
            foreach (string candidate in new[] { typeItem?.DisplayName, typeItem?.Name, component?.Type, component?.DataSourceItem?.TemplateName })
            {
                if (!string.IsNullOrWhiteSpace(candidate) && !string.Equals(candidate.Trim(), StandardValuesItemName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate.Trim();
                }
            }

            return "Component";
        }

        /// <summary>
        /// The thumbnail media item's name for a type-held component: the type
        /// name with a "component" suffix ("Welcome component"). Names already
        /// ending in "component" read unchanged.
        /// </summary>
        internal static string ComponentTypeMediaName(string typeName)
        {
            // The suffix test is a case-insensitive EndsWith without word boundaries: "Hero" gives
            // "Hero component", while "Hero Component" and "Subcomponent" stay as they are. A
            // blank name gives "Component", which already ends with the suffix.
            string name = string.IsNullOrWhiteSpace(typeName) ? "Component" : typeName.Trim();
            return name.EndsWith("component", StringComparison.OrdinalIgnoreCase) ? name : name + " component";
        }
    }
}
