using Newtonsoft.Json;
using Ixrovik.Utils;
using Ixrovik.Utils.Yaml;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Caching;
using System.Web.Mvc;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Workflows;
using System.Net.Mail;
using Ixrovik.Models;
using System.Web;
using Ixrovik.ComponentProviders;
using Ixrovik.Export;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Content;
using Ixrovik.Security;
using Ixrovik.Workflows;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        #region Pages in type trees

        /// <summary>
        /// True when <paramref name="item"/> sits under one of its store's root type places.
        ///
        /// The places are derived once per store from that store's roots (the place is the path they carry) and the
        /// membership test is then a path comparison against them, decided from the item's own path.
        /// </summary>
        private bool IsTemplateTreeItem(ContentItemDescriptor item)
        {
            // A null item, or one without a path or store, is never in a type tree.
            string path = item?.Path;
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(item.StoreId)) return false;

            // Type places are cached per store for the controller's lifetime, keyed ordinally on
            // the store id; roots added to a store later are not picked up until the cache is
            // rebuilt. Trailing slashes are trimmed so "/a/b/" and "/a/b" compare alike.
            IReadOnlyList<string> treePlaces = LazyInitializer.EnsureInitialized(
                ref _typeTreePlaces,
                () => new ConcurrentDictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal))
                .GetOrAdd(item.StoreId, storeId =>
                    (ListingBridge.Wait(ContractBrowseTree.RootsOfAsync(storeId)) ?? Array.Empty<ContentBrowseRoot>())
                        .Where(root => root.Kind == ContentBrowseRootKind.Templates)
                        .Select(root => root.Stub.Place?.TrimEnd('/'))
                        .Where(place => !String.IsNullOrEmpty(place))
                        .ToList());

            // Matches the place itself or anything strictly below it; the appended "/" keeps a
            // sibling such as "/types2" from matching a place "/types".
            return treePlaces.Any(place => path.Equals(place, StringComparison.OrdinalIgnoreCase)
                                        || path.StartsWith(place + "/", StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Work box contents

        /// <summary>
        /// Collects work box descendants on the server in one bounded pass.
        ///
        /// At most 100 pending items are returned, together with the total count of pending items and a flag telling
        /// whether the list was truncated.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> WorkboxDescendants(ItemDescriptor rootItem)
        {
            // Preview users may read the work box as well as authorized editors.
            if (!IsAuthorized() && !PreviewUserHelper.IsPreviewUserLoggedIn())
                return new HttpUnauthorizedResult();

            if (rootItem == null)
            {
                return JsonResult(new WorkboxDescendantsResponse { Items = new List<WorkboxItem>() });
            }

            // The root must pass the review access filter before anything below it is read; an
            // empty filtered list means no access.
            if ((await _reviewAccessService.FilterAuthorizedItems(new[] { rootItem })).Count == 0)
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
            }

            // An unreadable or missing root answers an empty list rather than an error, so the
            // client shows an empty work box.
            var rootContent = ReadStoreContent(rootItem);
            if (rootContent == null || !CanReadContent(rootContent))
            {
                return JsonResult(new WorkboxDescendantsResponse { Items = new List<WorkboxItem>() });
            }

            var workboxItems = new List<WorkboxItem>();
            var totalNonFinalCount = 0;
            // The visitor always returns true, so the walk never stops early; counting continues
            // past the 100-item cap so TotalCount stays exact.
            bool VisitDescendant(ContentItemDescriptor descendant)
            {
                var workboxItem = GetWorkBoxItem(descendant);
                if (workboxItem == null) return true;
                // Only items that could be published and are not yet fully published are pending;
                // items held in a non-final workflow state are not publishable and so are skipped
                // here.
                if (workboxItem.IsPublishable && !workboxItem.IsPublished)
                {
                    totalNonFinalCount++;
                    // The list is capped at 100 while the count keeps growing; with 130 pending
                    // items, 100 are returned, TotalCount is 130 and IsTruncated is true.
                    if (workboxItems.Count < 100)
                        workboxItems.Add(workboxItem);
                }
                return true;
            }
            // The root itself is visited first, so a pending root is counted and listed ahead of
            // its descendants.
            VisitDescendant(rootContent);
            // A source-of-truth store has no workflow to move an item through, so nothing (the root included) is
            // published by an edit - every descendant would read unpublished and flood the work box.
            if (!ContractPublishReads.StatesNoWorkflow(rootContent.StoreId))
            {
                await VisitReadableContentDescendantsAsync(rootContent, VisitDescendant);
            }

            return JsonResult(new WorkboxDescendantsResponse
            {
                Items = workboxItems,
                TotalCount = totalNonFinalCount,
                IsTruncated = totalNonFinalCount > 100
            });
        }

        private WorkboxItem GetWorkBoxItem(ContentItemDescriptor item)
        {
            // The publish states are keyed per target; the item counts as published only when
            // every state reads "published", and an empty state set also reads as published.
            var states = PublishWarningHelper.GetPublishStates(item.StoreId, item.Id, item.LanguageName, item.Version);

            var workboxItem = new WorkboxItem
            {
                Item = DescribeEditorItem(item),
                TemplateId = WorkboxTypeIdOnTheWire(item),
                TemplateName = item.TemplateName,
                IsPublished = states.Values.All(state => state.Code == "published"),
                PublishStatus = states,
                Name = item.Name,
                Path = item.Path,
                Icon = Helper.ResolveItemIconUrl(ContractItemReads.PresentationOf(item)?.Icon)
            };

            // An item without workflow facts stays publishable; only a non-final workflow state
            // clears the flag.
            var isPublishable = true;
            var workflowFacts = WorkboxWorkflowFactsOf(item);
            if (workflowFacts != null)
            {
                workboxItem.WorkflowId = workflowFacts.WorkflowId;
                workboxItem.WorkflowName = workflowFacts.WorkflowName;
                if (!workflowFacts.IsFinal)
                    isPublishable = false;

                // Non-final workflow states mean the item needs review actions instead of a direct publish button.
                IReadOnlyList<WorkflowCommandDescriptor> commands;
                // Facts not served by the item contract come from the loaded workflow, so its
                // commands are read the same way; served facts take the extensions' offered
                // commands.
                if (!workflowFacts.IsServed)
                {
                    commands = WorkflowReads.DescribeLoadedCommands(item, WorkflowCommandScope.State);
                }
                else
                {
                    var offered = ContractItemReads.OfferedWorkflowCommandsOf(_extensions, item);
                    commands = offered;
                }
                workboxItem.WorkflowState = workflowFacts.StateName;
                workboxItem.IsFinalState = workflowFacts.IsFinal;
                // A null command list becomes empty, and hidden commands are never sent to the
                // client.
                workboxItem.WorkflowCommands = (commands ?? Array.Empty<WorkflowCommandDescriptor>())
                    .Where(x => !x.IsHidden)
                    .Select(MapWorkflowCommandDto)
                    .ToList();
            }
            workboxItem.IsPublishable = isPublishable;

            return workboxItem;
        }

        private static WorkboxWorkflowFacts WorkboxWorkflowFactsOf(ContentItemDescriptor item)
        {
            if (item == null) return null;

            // Contract-served workflow state wins over the loaded workflow.
            var workflowState = ContractItemReads.WorkflowOf(item);
            if (workflowState != null)
            {
                // The workflow name is null only when there is no workflow key; with a key, a
                // missing name becomes an empty string so the client can tell the two apart.
                return new WorkboxWorkflowFacts(
                    WorkflowIdOnTheWire(workflowState.WorkflowKey),
                    workflowState.WorkflowKey == null ? null : workflowState.WorkflowName ?? String.Empty,
                    workflowState.StateName ?? String.Empty,
                    workflowState.IsFinal,
                    isServed: true);
            }

            // Any item with a language yields no facts here rather than facts of the wrong
            // language.
            if (!String.IsNullOrWhiteSpace(item.LanguageName))
            {
                // A loaded workflow follows the active language, so it only stands in for items without a language.
                return null;
            }

            var workflow = WorkflowReads.DescribeLoadedWorkflow(item);
            var state = WorkflowReads.DescribeLoadedState(item);
            // Without a loaded state there are no facts; a state without a workflow still yields
            // facts with a null workflow id and name.
            return state == null
                ? null
                : new WorkboxWorkflowFacts(
                    workflow == null ? null : ContentIdFormat.Braced(workflow.Id),
                    workflow?.Name,
                    state.Name,
                    state.IsFinal,
                    isServed: false);
        }

        /// <summary>
        /// The workflow key crosses the wire in the positional braced-hyphenated form the item descriptors carry, so
        /// the work box lines up with the rest of an item pane. A key that is not a GUID has no positional form and passes through verbatim.
        /// </summary>
        private static string WorkflowIdOnTheWire(string workflowKey)
        {
            // A blank key crosses as null, not as an empty string.
            if (String.IsNullOrWhiteSpace(workflowKey)) return null;
            return Guid.TryParse(workflowKey, out Guid id) ? ContentIdFormat.Braced(id) : workflowKey;
        }

        private static string WorkboxTypeIdOnTheWire(ContentItemDescriptor item)
        {
            // An item without a template GUID but with a type key sends the key, braced when it
            // parses as a GUID and verbatim otherwise; only when both are absent is the empty GUID
            // sent braced.
            if (item.TemplateId == Guid.Empty && !String.IsNullOrWhiteSpace(item.TypeKey))
            {
                return WorkflowIdOnTheWire(item.TypeKey);
            }
            return ContentIdFormat.Braced(item.TemplateId);
        }

        private static WorkflowCommandDto MapWorkflowCommandDto(WorkflowCommandDescriptor command)
        {
            return new WorkflowCommandDto { Id = ContentIdFormat.Braced(command.Id), Name = command.Name };
        }

        #endregion
        #region Rich text profiles

        /// <summary>
        /// Returns the toolbar declaration a rich-text profile declares.
        ///
        /// With a context item the profile is first resolved through that item's component provider. Profiles are
        /// ordinary content items, and the vendor profiles ship in the system store, so a profile the caller's store
        /// cannot resolve is looked up there as well. An explicit database narrows the read to that store.
        ///
        /// When no profile resolves, the context item's own field profile is returned; failing that, a missing default
        /// profile answers null and a missing named profile answers 404.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> RichTextProfile(string profile, string contextItemId, string database = null, string language = null, int? version = null, string fieldId = null)
        {
            // Preview users may resolve profiles, matching the work box endpoint.
            if (!IsAuthorized() && !PreviewUserHelper.IsPreviewUserLoggedIn())
                return new HttpUnauthorizedResult();

            IComponentsProvider provider = null;
            ContentRef contextSource = null;
            // The field is a browser editor's address; an absent or malformed one resolves no field state at all.
            if (!Guid.TryParse(fieldId, out var @field)) @field = Guid.Empty;

            if (!String.IsNullOrEmpty(contextItemId))
            {
                // A blank database means no explicit store, and a blank language takes the ambient
                // language; a missing version reads as 0.
                var descriptor = new ItemDescriptor
                {
                    Id = contextItemId,
                    Database = String.IsNullOrWhiteSpace(database) ? null : database,
                    Language = String.IsNullOrWhiteSpace(language)
                        ? AmbientLanguageOrDefault
                        : LanguageNameFormat.Normalize(language),
                    Version = version ?? 0
                };

                // The context item must pass the review access filter before it is read.
                if ((await _reviewAccessService.FilterAuthorizedItems(new[] { descriptor })).Count == 0)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Access denied");
                }

                var context = ReadRichTextContextItem(descriptor);
                if (context == null)
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound);

                provider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(context));
                // The component binding is the context item's own; Id readers resolve a binding through the
                // current-store handle, so only the browse tree holds the context's store into the component set.
                contextSource = ContractBrowseTree.CoordinateAt(
                    context.StoreId,
                    context.Id,
                    String.IsNullOrWhiteSpace(context.LanguageName) ? descriptor.Language : context.LanguageName,
                    0);
            }

            // The name reads inverted: it is true when the caller named a profile, and that case
            // alone makes an unresolved profile a 404.
            var useDefaultProfile = !String.IsNullOrEmpty(profile);
            if (!useDefaultProfile)
            {
                profile = Ixrovik.Hosting.HostSettings.GetSetting("HtmlEditor.DefaultProfile");
            }

            // The first pass honours the explicit database; the second runs inside the system
            // content scope and considers only system-store profiles.
            var resolved = ResolveRichTextProfile(provider, profile, database);

            // A profile that does not resolve by the caller's store might still resolve in the system store, where
            // the vendor profiles live - and a profile on the wire is a reference, not a restriction.
            var resolvedInSystemStore = false;
            if (resolved == null)
            {
                using (SystemContentScope.Enter())
                {
                    resolved = ResolveRichTextProfile(provider, profile, database, systemStoreOnly: true);
                }
                // Remembered so that reading the resolved profile happens in the same system scope
                // that found it.
                resolvedInSystemStore = resolved != null;
            }

            if (resolved == null)
            {
                // Falls back to the context item's own field profile; with no context there is no
                // fallback.
                var fallback = contextSource == null ? null : RichTextProfileOf(contextSource, @field);
                return fallback != null
                    ? JsonResult(fallback)
                    : useDefaultProfile ? (ActionResult)new HttpNotFoundResult() : JsonResult(null);
            }

            if (!resolvedInSystemStore)
            {
                return JsonResult(RichTextProfileOf(resolved, @field));
            }

            // A system-store profile is read inside the system scope, since it was only visible
            // there.
            using (SystemContentScope.Enter())
            {
                return JsonResult(RichTextProfileOf(resolved, @field));
            }
        }

        private Ixrovik.Extensions.RichText.RichTextToolbarProfile RichTextProfileOf(ContentRef source, Guid @field)
        {
            // The item is a source coordinate, so the reader pins its store's own extension - the read never widens
            // into another store's extension with the coordinate attached, and a store without one declines rather than
            // borrowing a sibling's answer.
            try
            {
                // A store without a rich-text extension answers null, not another store's profile.
                return PersonReadRoute.ExtensionFor<Ixrovik.Extensions.RichText.IRichTextProfileExtension>(_extensions, source.StoreId)
                    ?.ProfileOf(source, @field);
            }
            catch (Exception failure) when (!(failure is ObjectDisposedException) && !(failure is OperationCanceledException))
            {
                // Malformed profiles cannot be resolved here; the client falls back to the default profile.
                // One store's failing reader must not turn a page's rich-text fields back into textareas.
                TraceLogResolver.Resolve().Warn<EditorController>(
                    $"The rich-text profile at {source.StoreId}/{source.ItemId} could not be read: {failure.Message}",
                    failure);
                return null;
            }
        }

        private ContentItemDescriptor ReadRichTextContextItem(ItemDescriptor descriptor)
        {
            // An id-addressed context reads through the typed store read; only path-addressed ones
            // go through the store lookup below.
            if (descriptor.TryGetId(out _)) return ReadStoreTypedContent(descriptor);

            // Path-addressed context items are an explicit database's business. Without one, a path is read from the
            // default editable store only, never from another store's tree.
            var storeName = String.IsNullOrWhiteSpace(descriptor.Database)
                ? DefaultEditableStoreId()
                : descriptor.Database;
            var context = storeName == null ? null : ReadNamedStorePath(storeName, descriptor.Id, descriptor.Language);
            // Read access is checked here as well, so an unreadable path answers null just like a
            // missing one.
            return CanReadContent(context) ? context : null;
        }

        private static string DefaultEditableStoreId()
        {
            // The store surface is the supported path here, so its contract answer is authoritative.
            return Ixrovik.Operations.ContractGatedReads.Stores?.Stores?.FirstOrDefault(store => store.IsDefaultEditable)?.Id;
        }

        private ContentItemDescriptor ReadNamedStorePath(string storeName, string path, string language)
        {
            // An unknown store name yields null rather than falling back to another store.
            var store = ContractBrowseTree.StoreIdNamed(storeName);
            if (store == null) return null;

            var stub = String.IsNullOrWhiteSpace(language)
                ? ContractBrowseTree.ResolvePlace(store, path)
                : ContractBrowseTree.ResolvePlace(store, path, language);
            return stub == null
                ? null
                : ReadStoreTypedContent(new ItemDescriptor(stub.ItemId, stub.Locale)
                {
                    Database = stub.StoreId
                });
        }

        private ContentRef ResolveRichTextProfile(IComponentsProvider provider, string profile, string database, bool systemStoreOnly = false)
        {
            ContentRef resolved = null;

            // 1. Component-defined profile, resolved by the coordinate the component names.
            if (provider != null)
            {
                var componentProfile = provider.GetRichTextProfile(profile);
                ContentRef componentCoordinate = null;
                // In the system-only pass a component profile counts only when it names the system
                // profile store.
                if (!systemStoreOnly || String.Equals(componentProfile?.DatabaseName, RichTextSystemProfileStore, StringComparison.OrdinalIgnoreCase))
                {
                    componentCoordinate = ProviderCoordinate(componentProfile);
                }
                // A coordinate is kept only when the browse tree can describe it, so a dangling
                // component reference falls through to the explicit lookup.
                resolved = ContractBrowseTree.DescribeAt(componentCoordinate) == null ? null : componentCoordinate;
            }

            // 2. Explicit profile id/path in the preferred database (editor context), then a fallback in the system
            // "core" store where profiles ship.
            if (resolved == null && !String.IsNullOrWhiteSpace(profile))
            {
                // The explicit database is tried first and skipped in the system-only pass; the
                // system store is always the last resort.
                if (!systemStoreOnly && !String.IsNullOrWhiteSpace(database))
                {
                    resolved = ResolveIdOrPath(database, profile);
                }

                if (resolved == null)
                {
                    resolved = ResolveIdOrPath(RichTextSystemProfileStore, profile);
                }
            }

            // Whatever resolved must also be readable by the caller for its own store, item and
            // locale; a null access answer counts as denied.
            return CanReadSystemStoreContent(resolved) ? resolved : null;
        }

        private static bool CanReadSystemStoreContent(ContentRef item) => item == null
            ? false
            : ContractAccess.MayReadPair(item.StoreId, item.ItemId, item.Locale) == true;

        // Accepts either a GUID or a content path and resolves it through the descriptor surface, so leftover default
        // profiles that live by path (e.g. /readwrite/toolbars/larger) resolve as well as id-based ones.
        private static ContentRef ResolveIdOrPath(string storeName, string idOrPath)
        {
            var store = ContractBrowseTree.StoreIdNamed(storeName);
            if (store == null) return null;

            // Anything that does not parse as a GUID is treated as a path.
            if (!Guid.TryParse(idOrPath, out Guid id))
            {
                return ContractBrowseTree.ResolvePlace(store, idOrPath);
            }

            return ContractBrowseTree.Describe(store, id)?.Reference;
        }

        /// <summary>
        /// The content coordinate a provider reference addresses.
        ///
        /// A kernel item resolves through its own coordinate. A bare reference resolves through its Id in the store its
        /// database names, or in <paramref name="fallbackStore"/> when it names none.
        /// </summary>
        private static ContentRef ProviderCoordinate(ContentItemReference reference, string fallbackStore = null)
        {
            if (reference == null) return null;

            // Native items are described only when the kernel is composed; failing that, the bare
            // Id route below still applies.
            if (reference.NativeItem != null && Ixrovik.Hosting.KernelAvailability.IsComposed)
            {
                var describedItem = DescribeNativeProviderItem(reference);
                if (describedItem != null) return ContractBrowseTree.CoordinateAt(describedItem.StoreId, describedItem.Id, describedItem.LanguageName, describedItem.Version);
            }

            // An empty Id has no coordinate to resolve.
            if (reference.Id == Guid.Empty) return null;

            var storeId = ContractBrowseTree.StoreIdNamed(String.IsNullOrWhiteSpace(reference.DatabaseName) ? fallbackStore : reference.DatabaseName);
            if (String.IsNullOrWhiteSpace(storeId)) return null;

            var locale = String.IsNullOrWhiteSpace(reference.Language) ? null : reference.Language;
            // The version is kept only with a language and only when positive; otherwise 0 stands
            // for no pinned version.
            return ContractBrowseTree.CoordinateAt(storeId, reference.Id, locale, locale != null && reference.Version > 0 ? reference.Version : 0);
        }

        private static ContentStub DescribeProviderContent(ContentItemReference reference, string fallbackStore = null)
        {
            return ContractBrowseTree.DescribeAt(ProviderCoordinate(reference, fallbackStore));
        }

        #endregion
        #region Export

        /// <summary>
        /// Exports one or more items (optionally with subitems) as YAML text for the client to download.
        /// Requires an authorized user and a valid license.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> ExportItems([System.Web.Http.FromBody] ExportItemsRequest request)
        {
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            try
            {
                // A license failure answers 403 rather than 401, since the user is already
                // authorized.
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>("License validation failed: " + ex.Message);
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            if (request == null || request.Items == null || request.Items.Length == 0)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "No items specified for export");
            }

            try
            {
                var maxSizeKB = _ixrovikSettings.GetMaxImportExportSizeKB();
                // Kilobytes are widened to long before multiplying, so large settings do not
                // overflow int.
                var maxSizeBytes = maxSizeKB * 1024L;

                var serializer = new ItemYamlSerializer();
                // Only the exact value "latest" exports a single version; any other or missing
                // option exports every version.
                var singleVersion = request.VersionOption == "latest";
                // Subitems are included unless the request explicitly says false.
                var includeSubitems = request.IncludeSubitems ?? true;
                var tally = new ExportTally();
                // What the serializing store declined to export, collected across the whole selection.
                var refused = new List<string>();

                using (var stringWriter = new StringWriter())
                {
                    foreach (var itemDescriptor in request.Items)
                    {
                        var item = ReadStoreContent(itemDescriptor);
                        // Missing or unreadable selected items are skipped silently, not reported
                        // as refused.
                        if (item == null || !CanReadContent(item))
                            continue;

                        try
                        {
                            if (includeSubitems)
                            {
                                await SerializeTreeWithSizeLimitAsync(item, serializer, stringWriter,
                                    singleVersion, tally, maxSizeBytes, refused, ContractBrowseTree.SubtreeBudgetFor(item.StoreId));
                            }
                            else
                            {
                                SerializeSingleItemWithSizeLimit(item, serializer, stringWriter,
                                    singleVersion, ref tally.Items, maxSizeBytes, refused);
                            }
                        }
                        catch (ContentSubtreeRefusedException failure)
                        {
                            // A refused subtree aborts the whole export with 400; YAML already
                            // written is discarded.
                            return ErrorResult(HttpStatusCode.BadRequest,
                                $"Cannot export with subitems: {failure.Message}");
                        }
                        catch (SizeLimitExceededException)
                        {
                            // Measures the output at the point of failure, which already includes
                            // the item that crossed the limit.
                            var currentSize = System.Text.Encoding.UTF8.GetByteCount(stringWriter.ToString());
                            var currentSizeKB = currentSize / 1024.0;
                            return ErrorResult(HttpStatusCode.BadRequest,
                                $"Export aborted: size limit of {maxSizeKB} KB exceeded (reached {currentSizeKB:F1} KB). Select fewer items and try again.");
                        }
                    }

                    // A selection where every item was skipped, refused or unreadable is an error,
                    // not an empty file.
                    if (tally.Items == 0)
                    {
                        return ErrorResult(HttpStatusCode.BadRequest, "No items found to export");
                    }

                    var result = stringWriter.ToString();
                    return JsonResult(new ExportItemsResult
                    {
                        Yaml = result,
                        ItemCount = tally.Items,
                        Refused = refused.ToArray()
                    });
                }
            }
            catch (SizeLimitExceededException)
            {
                var maxSizeKB = _ixrovikSettings.GetMaxImportExportSizeKB();
                return ErrorResult(HttpStatusCode.BadRequest,
                    $"Export aborted: size limit of {maxSizeKB} KB exceeded. Select fewer items and try again.");
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditorController>("Error exporting items: " + ex.Message, ex);
                return ErrorResult(HttpStatusCode.InternalServerError,
                    "Failed to export items: " + ex.Message);
            }
        }

        private async Task SerializeTreeWithSizeLimitAsync(ContentItemDescriptor item, ItemYamlSerializer serializer, StringWriter stringWriter,
            bool singleVersion, ExportTally tally, long maxSizeBytes, List<string> refused, ContentSubtreeBudget budget)
        {
            // Filtered items are skipped along with their whole subtree, since no children are
            // read for them.
            if (ItemExportTraversal.ShouldSkipContentItem(item, _exportFilters))
                return;

            var exported = serializer.SerializeSingleItem(item, singleVersion);
            if (exported == null)
            {
                // Whatever the store has nothing to export for is named, with its subitems: a store that will not
                // serialize an item cannot serialize anything below it either.
                refused.Add((item.Path ?? item.Id.ToString()) + ": the content store exports nothing for this item; it and its subitems are not in the YAML");
                return;
            }
            refused.AddRange(exported.Refused);
            // Path comes from the engine's own coordinate, so an id-addressed subitem still writes its item path - the
            // path names what the serializer cannot know without a round trip to the store.
            exported.Path = item.Path;
            exported.DatabaseName = item.StoreId;
            // A blank line separates documents, and only from the second written item on.
            if (tally.Items > 0)
            {
                stringWriter.WriteLine();
            }
            exported.WriteYaml(YamlItemDocuments.OpenWriter(stringWriter));
            tally.Items++;
            
            // The limit is checked after writing, so the output can exceed the limit by one item
            // before the export aborts; the whole writer is re-encoded on each item, so the cost
            // grows with output size.
            var currentSize = System.Text.Encoding.UTF8.GetByteCount(stringWriter.ToString());
            if (currentSize > maxSizeBytes)
            {
                throw new SizeLimitExceededException();
            }

            // The children are read after the parent is written, so the YAML is depth-first with
            // each parent ahead of its subitems.
            var children = await ReadableExportChildrenAsync(item, budget);
            foreach (var child in children)
            {
                await SerializeTreeWithSizeLimitAsync(child, serializer, stringWriter,
                    singleVersion, tally, maxSizeBytes, refused, budget);
            }
        }

        /// <summary>
        /// The readable children of an exported item.
        ///
        /// The rows come from the export traversal's filtered child listing under the walk's subtree budget; each row is
        /// read back at its persisted version and kept only when the caller may read it. The whole walk holds the one
        /// budget, which keeps it bounded.
        /// </summary>
        private async Task<List<ContentItemDescriptor>> ReadableExportChildrenAsync(ContentItemDescriptor item, ContentSubtreeBudget budget)
        {
            var children = new List<ContentItemDescriptor>();
            // One budget is shared across the whole recursive walk, so a deep or wide tree is
            // refused rather than traversed without bound.
            foreach (var stub in await ItemExportTraversal.FilteredChildRowsAsync(ContractPublishReads.Describe(item), null, budget))
            {
                // A child without a persisted version is read at version 0.
                var child = ReadStoreContent(new ItemDescriptor(stub.Reference.ItemId, stub.Reference.Locale, ContractPublishReads.PersistedVersionOf(stub) ?? 0)
                {
                    Database = stub.Reference.StoreId
                });
                // Unreadable children are dropped silently, and with them their own subtrees.
                if (child != null && CanReadContent(child))
                    children.Add(child);
            }
            return children;
        }

        private void SerializeSingleItemWithSizeLimit(ContentItemDescriptor item, ItemYamlSerializer serializer, StringWriter stringWriter,
            bool singleVersion, ref int itemCount, long maxSizeBytes, List<string> refused)
        {
            if (ItemExportTraversal.ShouldSkipContentItem(item, _exportFilters))
                return;

            var exported = serializer.SerializeSingleItem(item, singleVersion);
            if (exported == null)
            {
                refused.Add((item.Path ?? item.Id.ToString()) + ": the content store exports nothing for this item; it is not in the YAML");
                return;
            }
            refused.AddRange(exported.Refused);
            // Path comes from the engine's own coordinate, so an id-addressed subitem still writes its item path - the
            // path names what the serializer cannot know without a round trip to the store.
            exported.Path = item.Path;
            exported.DatabaseName = item.StoreId;
            if (itemCount > 0)
            {
                stringWriter.WriteLine();
            }
            exported.WriteYaml(YamlItemDocuments.OpenWriter(stringWriter));
            itemCount++;
            // As in the tree walk, the limit check follows the write, so the item that crosses the
            // limit is counted and written before the throw.
            var currentSize = System.Text.Encoding.UTF8.GetByteCount(stringWriter.ToString());
            if (currentSize > maxSizeBytes)
            {
                throw new SizeLimitExceededException();
            }
        }

        #endregion
    }
}
