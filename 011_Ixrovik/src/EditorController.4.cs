/*
 * Builds the confirmation data shown before an undo or redo of an editor operation, and serves the
 * editor endpoints that delete, move, copy, clone and duplicate content items.
 * GetAffectedItemsAsync picks, by operation type and direction, the items the replay will remove,
 * gives each a store from OperationImpactStores, and widens the set through AddRecordedGraph and
 * the recursive AddDescendantIdsAsync walk. GetAffectedSummaryAsync turns many of the same cases
 * into one sentence, using CountDescendantsAsync and ReadAffectedRootName. The mutating POST
 * actions check authorization first and then the license; copy, clone and duplicate also need a
 * valid session before descriptors are read back through ReadStoreContent and handed to the edit
 * service.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using Ixrovik.Content;
using Ixrovik.Security;

namespace Ixrovik
{
    public partial class EditorController : BaseController
    {
        /// <summary>
        /// Returns as soon as the first matching case is found. An operation no case claims gets
        /// the default: its main item plus any promoted id. Ids that do not parse as Guids are
        /// skipped without an error, so a case can return an empty list.
        /// </summary>
        private async Task<List<AffectedContentItem>> GetAffectedItemsAsync(EditOperation operation, string action)
        {
            var items = new List<AffectedContentItem>();
            // Only "undo", compared case-insensitively, selects undo; any other value, including
            // null, is treated as redo. For example "UNDO" gives undo and null gives redo.
            var isUndo = action?.ToLowerInvariant() == "undo";

            // Get affected items based on operation type
            if (operation is CreateItemOperation createOp && isUndo)
            {
                // Undo of Create: Delete the created item
                if (!string.IsNullOrEmpty(createOp.CreatedItemId))
                {
                    // A created id that is not a Guid leaves the list empty, and the case still
                    // returns at the end of the branch.
                    if (Guid.TryParse(createOp.CreatedItemId, out var id))
                    {
                        // Mirror the exact descriptor the deletion denominates, so the confirmation
                        // surface and the deletion can't disagree.
                        var createdStore = OperationImpactStores.CreatedItemStore(createOp);
                        // The root goes in first without a Contains check; the two helpers that
                        // follow do check Contains, so the root is not listed twice.
                        items.Add(new AffectedContentItem(createdStore, id));
                        // Receipt nodes are added before the live tree walk, so nodes the receipt
                        // recorded still appear even if the walk no longer reaches them.
                        AddRecordedGraph(createdStore, createOp.CreatedGraphReceipt, items);
                        // Returns at once for a null store or a store that lists in pages, leaving
                        // only the root and receipt entries.
                        await AddDescendantIdsAsync(createdStore, id, items);
                    }
                }
                return items;
            }

            if (operation is DeleteItemsOperation deleteOp && !isUndo)
            {
                // Redo of Delete: Items will be deleted again
                if (deleteOp.Items != null)
                {
                    foreach (var item in deleteOp.Items)
                    {
                        // Entries whose Id does not parse are dropped from the list while the loop
                        // goes on with the rest.
                        if (Guid.TryParse(item.Id, out var id))
                        {
                            // The confirmation queries mirror the redo delete (which targets each
                            // descriptor, falling back to the RECORDED store when absent), so the
                            // surface matches what redo will actually remove.
                            var store = OperationImpactStores.TargetStore(item, deleteOp);
                            // Added without a Contains check, so an id that appears twice in
                            // deleteOp.Items is listed twice.
                            items.Add(new AffectedContentItem(store, id));

                            // If the item is still there, its whole descendant tree is removed too.
                            var target = store == null || ContractBrowseTree.ListsInPages(store) ? null : ReadStoreContent(
                                string.IsNullOrWhiteSpace(item.Database) && store != null
                                    ? new ItemDescriptor(id, item.Language, item.Version) { Database = store, Name = item.Name, Path = item.Path }
                                    : item);
                            if (target != null)
                            {
                                // Walks from target.Id, the id of the content as read back, under
                                // the same store used for the root entry.
                                await AddDescendantIdsAsync(store, target.Id, items);
                            }
                        }
                    }

                    // A former root's previously-deleted descendants come back with the root
                    // — include the recorded backup's descendant set so the confirmation surfaces
                    // every item to be revived.
                    foreach (var restore in deleteOp.DescendantBackups ?? new List<ContentRootRestoreRequest>())
                    {
                        // Each backup is attributed to its own recorded StoreId rather than to the
                        // operation's store; null coordinates and empty ids are skipped.
                        var backupStore = restore?.Coordinate?.Item;
                        if (backupStore is null || backupStore.ItemId == Guid.Empty)
                        {
                            continue;
                        }
                        var affected = new AffectedContentItem(backupStore.StoreId, backupStore.ItemId);
                        // Deduplicated through items.Contains, so a backup root already listed as
                        // a delete target is not listed again.
                        if (!items.Contains(affected))
                        {
                            items.Add(affected);
                        }
                    }
                }
                return items;
            }

            if (operation is AddComponentOperation addOp && isUndo)
            {
                // Undo of AddComponent: Remove the added component
                if (!string.IsNullOrEmpty(addOp.ComponentId))
                {
                    if (Guid.TryParse(addOp.ComponentId, out var id))
                    {
                        // Only the single added component is listed; no descendants are walked for
                        // it.
                        items.Add(new AffectedContentItem(OperationImpactStores.OperationStore(addOp), id));
                    }
                }
                return items;
            }

            if (operation is DuplicateComponentsOperation dupOp && isUndo)
            {
                // Undo of Duplicate: Remove the duplicated components
                if (dupOp.ComponentIds != null)
                {
                    // The store is resolved once and shared by every duplicated id, and ids go in
                    // without deduplication; the paste case below follows the same pattern.
                    var dupStore = OperationImpactStores.OperationStore(dupOp);
                    foreach (var id in dupOp.ComponentIds)
                    {
                        if (Guid.TryParse(id, out var cId))
                        {
                            items.Add(new AffectedContentItem(dupStore, cId));
                        }
                    }
                }
                return items;
            }

            if (operation is PasteComponentsOperation pasteOp && isUndo)
            {
                // Undo of Paste: Remove the pasted components
                if (pasteOp.ComponentIds != null)
                {
                    var pasteStore = OperationImpactStores.OperationStore(pasteOp);
                    foreach (var id in pasteOp.ComponentIds)
                    {
                        if (Guid.TryParse(id, out var cId))
                        {
                            items.Add(new AffectedContentItem(pasteStore, cId));
                        }
                    }
                }
                return items;
            }

            // Handled in both directions, unlike most cases. The main item is listed first, then
            // the component set the replay removes.
            if (operation is ConvertComponentOperation convertOp)
            {
                var convertStore = OperationImpactStores.OperationStore(convertOp);
                if (operation.MainItem is not null && Guid.TryParse(operation.MainItem.Id, out var itemId))
                {
                    items.Add(new AffectedContentItem(convertStore, itemId));
                }

                // Undo removes the created replacement component(s) and restores the sources;
                // redo removes the deleted source(s) and restores the created replacements, so
                // show whichever set forward execution removes.
                var affectedComponentIds = isUndo
                    ? convertOp.CreatedItemIds ?? new List<string>()
                    : convertOp.Conversions?.SelectMany(c => c.SourceComponentIds ?? new List<string>())
                          ?? new List<string>();
                foreach (var componentId in affectedComponentIds)
                {
                    // Surrounding braces are trimmed before parsing; null or unparsable ids are
                    // skipped.
                    if (!Guid.TryParse(componentId?.Trim('{', '}'), out var cId))
                    {
                        continue;
                    }

                    // Deduplication here compares Id only, not store, so a component id equal to
                    // the main item's id is not added again.
                    if (items.All(x => x.Id != cId))
                    {
                        items.Add(new AffectedContentItem(convertStore, cId));
                    }
                }
                return items;
            }

            if (operation is LinkComponentOperation linkOp && isUndo)
            {
                // Undo of Link: Remove the link
                if (!string.IsNullOrEmpty(linkOp.ComponentId))
                {
                    if (Guid.TryParse(linkOp.ComponentId, out var id))
                    {
                        items.Add(new AffectedContentItem(OperationImpactStores.OperationStore(linkOp), id));
                    }
                }
                return items;
            }

            if (operation is AddVersionOperation addVersionOp && isUndo)
            {
                // Undo of AddVersion: The item's store recorded at edit time identifies the
                // database whose version is removed.
                items.Add(new AffectedContentItem(OperationImpactStores.TargetStore(addVersionOp), addVersionOp.ItemId));
                return items;
            }

            if (operation is RemoveVersionOperation removeVersionOp && !isUndo)
            {
                // Redo of RemoveVersion: the item's recorded target store identifies the database
                // whose version is removed again.
                items.Add(new AffectedContentItem(OperationImpactStores.TargetStore(removeVersionOp), removeVersionOp.ItemId));
                return items;
            }

            if (operation is CopyItemsOperation copyOp && isUndo)
            {
                // Undo of Copy: Delete the copied items
                if (copyOp.CreatedItemIds != null)
                {
                    // One store covers every copied root, and the receipt is applied before the
                    // loop so its nodes come first.
                    var copyStore = OperationImpactStores.CreatedItemsStore(copyOp);
                    AddRecordedGraph(copyStore, copyOp.CreatedGraphReceipt, items);
                    foreach (var id in copyOp.CreatedItemIds)
                    {
                        // Checked with Contains because the receipt may already hold this root;
                        // each root's subtree is then walked under the same store.
                        var affected = new AffectedContentItem(copyStore, id);
                        if (!items.Contains(affected))
                        {
                            items.Add(affected);
                        }
                        await AddDescendantIdsAsync(copyStore, id, items);
                    }
                }
                return items;
            }

            if (operation is CloneItemsOperation cloneOp && isUndo)
            {
                // Undo of Clone: the clone roots AND each clone's descendants are removed.
                // List each clone root's whole subtree so the confirmation surface
                // (count + named items) matches what undo/redo actually deletes.
                if (cloneOp.CreatedItemIds != null)
                {
                    var cloneStore = OperationImpactStores.CreatedItemsStore(cloneOp);
                    foreach (var id in cloneOp.CreatedItemIds)
                    {
                        // Clone has no receipt step. Roots go in without a Contains check, while
                        // their descendants are deduplicated inside the walk.
                        items.Add(new AffectedContentItem(cloneStore, id));
                        await AddDescendantIdsAsync(cloneStore, id, items);
                    }
                }
                return items;
            }

            // Default: return the main item if available
            if (operation.MainItem is not null && Guid.TryParse(operation.MainItem.Id, out var mainItemId))
            {
                items.Add(new AffectedContentItem(OperationImpactStores.OperationStore(operation), mainItemId));
            }

            // Promoted primary id (e.g. CreateTemplate: the recorded new template's id) — the
            // dialog names the affected item and must name what undo will actually revert.
            if (operation is IPromoteItemId idModel && idModel.ItemId != Guid.Empty)
            {
                var promoted = new AffectedContentItem(OperationImpactStores.TargetStore(operation), idModel.ItemId);
                if (!items.Contains(promoted))
                {
                    items.Add(promoted);
                }
            }

            return items;
        }

        /// <summary>Name of the root a redo/undo operation acts on — exactly what the
        /// <see cref="AffectedContentItem"/> resolution reads — for confirmation summaries.</summary>
        private static string ReadAffectedRootName(string store, Guid itemId)
            => store == null ? null : ContractBrowseTree.Describe(store, itemId)?.Name;

        /// <summary>
        /// Adds the full descendant subtree rooted at <paramref name="rootId"/> by walking
        /// <see cref="ContractBrowseTree.ChildIdsOfAsync"/> child by child. Each child's
        /// frontier is derived from its own id, including items already in <paramref name="items"/>.
        /// </summary>
        private static async Task AddDescendantIdsAsync(string store, Guid rootId, List<AffectedContentItem> items)
        {
            if (store == null || ContractBrowseTree.ListsInPages(store))
            {
                return;
            }
            var children = await ContractBrowseTree.ChildIdsOfAsync(store, rootId, 10000);
            // A null result or null Rows is treated as no children.
            foreach (var childId in children?.Rows ?? Array.Empty<Guid>())
            {
                var affected = new AffectedContentItem(store, childId);
                if (!items.Contains(affected))
                {
                    items.Add(affected);
                }
                await AddDescendantIdsAsync(store, childId, items);
            }
        }
        /// <summary>Adds the item coordinates recorded by a created-graph receipt, attributed to
        /// <paramref name="store"/>.</summary>
        private static void AddRecordedGraph(string store, ContentCreatedGraphReceipt receipt, List<AffectedContentItem> items)
        {
            if (store == null || receipt?.Nodes == null)
            {
                return;
            }
            foreach (var node in receipt.Nodes)
            {
                var item = node?.CreatedCoordinate?.Item;
                if (item is not null && item.ItemId != Guid.Empty)
                {
                    var affected = new AffectedContentItem(store, item.ItemId);
                    if (!items.Contains(affected))
                    {
                        items.Add(affected);
                    }
                }
            }
        }

        /// <summary>
        /// Counts all descendants of an item recursively, child by child
        /// (<see cref="ContractBrowseTree.ChildIdsOfAsync"/>).
        /// </summary>
        private static async Task<int> CountDescendantsAsync(string store, Guid rootId, ContentCreatedGraphReceipt receipt = null)
        {
            // Count the DISTINCT union of the recorded receipt and the walked subtree.
            var items = new List<AffectedContentItem> { new AffectedContentItem(store, rootId) };
            AddRecordedGraph(store, receipt, items);
            await AddDescendantIdsAsync(store, rootId, items);
            return items.Count - 1;
        }

        /// <summary>
        /// Covers fewer cases than GetAffectedItemsAsync: duplicate, paste, link and remove-version
        /// fall through to the generic sentence at the end.
        /// </summary>
        private async Task<string> GetAffectedSummaryAsync(EditOperation operation, string action)
        {
            var isUndo = action?.ToLowerInvariant() == "undo";

            if (operation is CreateItemOperation createOp && isUndo)
            {
                // Falls back to the literal "item" when the operation recorded no name.
                var itemName = createOp.Name ?? "item";
                if (!string.IsNullOrEmpty(createOp.CreatedItemId) &&
                    Guid.TryParse(createOp.CreatedItemId, out var id))
                {
                    var descendantCount = await CountDescendantsAsync(
                        OperationImpactStores.CreatedItemStore(createOp), id, createOp.CreatedGraphReceipt);
                    // Zero descendants, or a created id that cannot be parsed, gives the plain
                    // sentence without a count.
                    if (descendantCount > 0)
                    {
                        return $"This will delete '{itemName}' and {descendantCount} descendant(s)";
                    }
                }
                return $"This will delete '{itemName}'";
            }

            if (operation is DeleteItemsOperation deleteOp && !isUndo)
            {
                var itemsList = deleteOp.Items ?? new List<ItemDescriptor>();
                // The count covers every entry, but names come only from entries that parse and
                // resolve. With 5 items and 2 names the result is "This will delete 5 item(s)
                // again (A, B)".
                var count = itemsList.Count;
                var names = new List<string>();
                foreach (var item in itemsList)
                {
                    if (item is not null && !string.IsNullOrEmpty(item.Id) && Guid.TryParse(item.Id, out var id))
                    {
                        var name = ReadAffectedRootName(OperationImpactStores.TargetStore(item, deleteOp), id);
                        if (name != null)
                        {
                            names.Add(name);
                        }
                    }
                }

                // Exactly one resolved name gives the named form even when count is larger than
                // one.
                if (names.Count == 1)
                {
                    return $"This will delete '{names[0]}' again";
                }
                if (names.Count > 1)
                {
                    // At most three names are shown, with "..." only when more than three
                    // resolved. Five names A to E give "(A, B, C...)".
                    var preview = string.Join(", ", names.Take(3));
                    return $"This will delete {count} item(s) again ({preview}{(names.Count > 3 ? "..." : "")})";
                }

                return $"This will delete {count} item(s) again";
            }

            if (operation is CopyItemsOperation copyOp && isUndo)
            {
                var ids = copyOp.CreatedItemIds ?? new List<Guid>();
                var count = ids.Count;
                // The item is named only when exactly one copy was created and its name resolves;
                // otherwise only the count is given.
                if (count == 1)
                {
                    var name = ReadAffectedRootName(OperationImpactStores.CreatedItemsStore(copyOp), ids[0]);
                    if (name != null)
                    {
                        return $"This will delete '{name}'";
                    }
                }
                return $"This will delete {count} copied item(s)";
            }

            if (operation is CloneItemsOperation cloneOp && isUndo)
            {
                var ids = cloneOp.CreatedItemIds ?? new List<Guid>();
                var count = ids.Count;
                if (count == 1)
                {
                    var name = ReadAffectedRootName(OperationImpactStores.CreatedItemsStore(cloneOp), ids[0]);
                    if (name != null)
                    {
                        return $"This will delete '{name}'";
                    }
                }
                return $"This will delete {count} cloned item(s)";
            }

            if (operation is AddComponentOperation addOp && isUndo)
            {
                // Uses the component id when no name was recorded.
                return $"This will remove the component '{addOp.ComponentName ?? addOp.ComponentId}'";
            }

            if (operation is AddVersionOperation && isUndo)
            {
                return "This will remove the added version";
            }

            if (operation is ConvertComponentOperation convertOp)
            {
                // Both counts default to 0 when their lists are missing. Undo with 2 created and 1
                // source gives "remove the 2 converted components and restore the original"; redo
                // with 3 sources gives "convert 3 components again".
                var createdCount = convertOp.CreatedItemIds?.Count ?? 0;
                var sourceCount = convertOp.Conversions?.Sum(c => c.SourceComponentIds?.Count ?? 0) ?? 0;
                return isUndo
                    ? $"This will remove the {(createdCount == 1 ? "converted component" : $"{createdCount} converted components")} and restore the original{(sourceCount == 1 ? string.Empty : "s")}"
                    : $"This will convert {(sourceCount == 1 ? "the component" : $"{sourceCount} components")} again";
            }

            // Used for every operation and direction not matched above.
            return isUndo
                ? "This will undo the operation"
                : "This will redo the operation";
        }

        /// <summary>
        /// Authorization is checked before the license, so an unauthorized caller gets 401 even
        /// when the license is also invalid.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteItems(ItemDescriptor[] items)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // A license failure surfaces as UnauthorizedAccessException; it is logged and becomes
            // 403, while other exceptions are not caught here.
            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            return JsonResult(_editService.DeleteItems(items, false));
        }

        /// <summary>
        /// Reports, per item, the references affected when the items are deleted; backs the
        /// disclosures of the delete confirmation. <paramref name="limit"/> is passed on to the scan.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> CheckItemReferences(ItemDescriptor[] items, int limit = 0)
        {
            // No license or session check is done here; limit, 0 by default, is passed to the scan
            // unchanged.
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            var references = await _editService.GetItemReferencesAsync(items, limit);
            return JsonResult(references);
        }

        /// <summary>
        /// The notices about follow-on consequences of deleting the given items, shared by the
        /// delete preview and the post-delete undo warning.
        /// </summary>
        [HttpPost]
        public ActionResult DeletionUndoNotices(ItemDescriptor[] items)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Blocks on the async call. ConfigureAwait(false) lets the awaited work finish without
            // returning to the request's synchronization context, which GetResult is holding.
            var notices = Ixrovik.Operations.DeletionUndoNotices.ForAsync(_contentStores, _extensions, items).ConfigureAwait(false).GetAwaiter().GetResult();
            return JsonResult(notices);
        }

        /// <summary>
        /// Reorders items under a target without any session lookup. Failures are reported as 400
        /// responses built from the service's warnings, and success returns a bare 200 with no
        /// body.
        /// </summary>
        [HttpPost]
        public ActionResult MoveItems(MoveOrCopyItemsRequest moveItemsRequest)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // The target must resolve through ReadStoreContent; the descriptor sent to the service
            // is rebuilt from the read content rather than taken from the request.
            var target = ReadStoreContent(moveItemsRequest.Target);
            if (target is null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
            }
            var targetDescriptor = ItemDescriptors.From(target);

            // One unresolvable item fails the whole request before any reorder runs.
            var items = moveItemsRequest.Items.Select(ReadStoreContent).ToList();
            if (items.Any(x => x is null))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Items not found");
            }

            var itemDescriptors = items.Select(ItemDescriptors.From).ToList();
            var warnings = _editService.ReorderItems(targetDescriptor, moveItemsRequest.Index, itemDescriptors);

            if (warnings.Count > 0)
            {
                // Warnings are joined into one message, so ["a", "b"] becomes "a; b".
                return ErrorResult(HttpStatusCode.BadRequest, string.Join("; ", warnings));
            }

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpPost]
        public async Task<ActionResult> CopyItems(Guid sessionId, [System.Web.Http.FromBody] MoveOrCopyItemsRequest moveItemsRequest)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            // The session is looked up or created for the id, then rejected with the revoked
            // result if IsValidSession fails.
            var session = _sessions.GetOrAddSession(sessionId);

            if (!IsValidSession(session))
            {
                return SessionRevokedResult();
            }

            var target = ReadStoreContent(moveItemsRequest.Target);

            if (target is null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
            }

            var items = moveItemsRequest.Items.Select(ReadStoreContent).ToList();

            if (items.Any(x => x is null))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Items not found");
            }

            try
            {
                var itemIds = items.Select(x => x.Id).ToList();
                // An Index below zero is passed on as null. The copied items are returned through
                // DescribeEditorItem.
                var copiedItems = await _editService.CopyContentItemsAsync(itemIds, target.Id, moveItemsRequest.Index >= 0 ? moveItemsRequest.Index : null, session, session.User, ItemDescriptors.From(target), null, null, null, true);
                return JsonResult(copiedItems.Select(DescribeEditorItem));
            }
            catch (Exception ex)
            {
                // Any exception from the copy becomes a 500 carrying the exception's message.
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> CloneItems(Guid sessionId, [System.Web.Http.FromBody] MoveOrCopyItemsRequest moveItemsRequest)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            // Instance setting (ItemCloning.Enabled in the host configuration, defaults on):
            // cloning can be switched off entirely. Checked server-side so it cannot be
            // bypassed by calling the endpoint directly.
            if (!HostSettings.GetBoolSetting("ItemCloning.Enabled", true))
            {
                return ErrorResult(System.Net.HttpStatusCode.Forbidden, "Item cloning is disabled (ItemCloning.Enabled = false in the host configuration).");
            }

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            var session = _sessions.GetOrAddSession(sessionId);

            if (!IsValidSession(session))
            {
                return SessionRevokedResult();
            }

            var target = ReadStoreContent(moveItemsRequest.Target);

            if (target is null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
            }

            var items = moveItemsRequest.Items.Select(ReadStoreContent).ToList();

            if (items.Any(x => x is null))
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Items not found");
            }

            try
            {
                var itemIds = items.Select(x => x.Id).ToList();
                // Mirrors CopyItems: an index below zero becomes null and each clone is described
                // for the response.
                var clonedItems = await _editService.CloneItemsAsync(itemIds, target.Id, moveItemsRequest.Index >= 0 ? moveItemsRequest.Index : null, session, session.User, ItemDescriptors.From(target), null, null, null, true);
                return JsonResult(clonedItems.Select(DescribeEditorItem));
            }
            catch (Exception ex)
            {
                // Any exception from the clone becomes a 500 carrying its message.
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> DuplicateItem(Guid sessionId, [System.Web.Http.FromBody] DuplicateItemsRequest duplicateItemRequest)
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }

            try
            {
                EnsureValidLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                _traceLog.Warn<EditorController>($"License validation failed: {ex.Message}");
                return ErrorResult(HttpStatusCode.Forbidden, "License validation failed");
            }

            var session = _sessions.GetOrAddSession(sessionId);

            if (!IsValidSession(session))
            {
                return SessionRevokedResult();
            }

            // Only one item is duplicated; it must resolve through ReadStoreContent or the request
            // fails with 400.
            var target = ReadStoreContent(duplicateItemRequest.Item);
            if (target is null)
            {
                return ErrorResult(HttpStatusCode.BadRequest, "Target item does not exist");
            }

            try
            {
                // The new name comes from the request, and the single result is described through
                // DescribeEditorItem.
                var duplicatedItem = await _editService.DuplicateItemAsync(target.Id, duplicateItemRequest.Name, session, session.User, ItemDescriptors.From(target));
                return JsonResult(DescribeEditorItem(duplicatedItem));
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }
    }
}
