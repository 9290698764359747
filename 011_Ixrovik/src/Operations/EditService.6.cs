/*
 * Runs one edit operation, either the first time or as a redo, and returns null on success or an
 * error message. DoExecute checks permissions and loads the page, then lets the store handle the
 * operation if it can. Anything the store does not handle goes to a per-type branch that works
 * through the page's components provider. On the first run the branches record undo data: previous
 * parameters, rules, positions, names or original parents. A redo keeps that data. Each branch
 * fills in the operation's Title, Description and Focus from the component paths and names. Helper
 * methods below carry out the conversion, link, rename, duplicate and paste steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.ComponentConversion;
using Ixrovik.Content;
using Ixrovik.Models;
using Ixrovik.Security;
namespace Ixrovik.Operations {
    public partial class EditService {

        /// <summary>
        /// Order matters: the conditional path, then page loading and permission refusal, then the
        /// store attempt, then the provider switch. Errors come back as strings. A missing main
        /// item or component throws instead. Snapshots taken when isRedo is false are kept on the
        /// operation, so a redo replays the first execution's undo data rather than overwriting it.
        /// </summary>
        private async Task<string> DoExecute(EditOperation operation, bool isRedo, ContentSubject executionAccount = null) {
            // Operations carrying a conditional expectation take the conditional path.
            if (HasConditionalExpectation(operation)) {
                // Refuse before executing when the account may not write.
                var refusal = PageComponentWriteRefusal(operation, null, executionAccount)
                              ?? SharedFolderCreateRefusal(operation, null, executionAccount);
                // Because of the ?? chain, the shared-folder check only runs when the page-write
                // check raised no refusal. No page item is loaded yet, so both checks receive
                // null.
                if (refusal != null) {
                    return refusal;
                }

                // The main item path is stamped on the operation before the conditional execution
                // runs.
                StampMainItemPath(operation, executionAccount);
                return await ExecuteConditionalOperationAsync(operation, executionAccount, false, isRedo);
            }

            // The stopwatch exists only for add-component operations. For every other type, both
            // the operation and the stopwatch passed to the final trace call are null.
            var profileAddComponentOperation = operation as AddComponentOperation;
            var totalStopwatch = profileAddComponentOperation != null ? Stopwatch.StartNew() : null;
            // Page-component operations must have their page loaded and permission-checked before
            // any store work. Other operations load the page only after the store declines them.
            var requiresPageItem = IsPageComponentOperation(operation);
            ContentItemDescriptor pageItem = null;

            if (requiresPageItem) {
                if (operation.MainItem == null) {
                    throw new Exception("Operation without main item");
                }

                // Load the page, falling back to the page replayed by a redo.
                pageItem = LoadOperationPage(operation, executionAccount, profileAddComponentOperation)
                           ?? StoreReplayedRedoPage(operation, isRedo, executionAccount);
                // The message repeats the id, language and version from MainItem so the caller can
                // tell which page was missing.
                if (pageItem == null) {
                    return $"Page item not found (ID: {operation.MainItem?.Id}, Language: {operation.MainItem?.Language}, Version: {operation.MainItem?.Version}). The item may have been deleted.";
                }

                // Refuse before any store work when the account may not write the
                // page or create in the target shared folder.
                var writePageRefusal = PageComponentWriteRefusal(operation, pageItem, executionAccount)
                                       ?? SharedFolderCreateRefusal(operation, pageItem, executionAccount);
                // Nothing has been written yet, so returning the refusal here leaves the store
                // untouched.
                if (writePageRefusal != null) {
                    return writePageRefusal;
                }
            }

            // Operations handled on the store return here; the rest run through
            // the provider below.
            var contractResult = await ExecuteOnStoreAsync(operation, isRedo, executionAccount);
            // A handled result ends execution with its Error, where null means success. MainItem
            // is not rebound to the page on this path.
            if (contractResult.Handled) {
                return contractResult.Error;
            }

            // Operations that are not page operations reach this point without the earlier
            // main-item check.
            if (operation.MainItem == null) {
                throw new Exception("Operation without main item");
            }

            // Non-page operations load the page without the redo fallback, so pageItem may stay
            // null here.
            if (!requiresPageItem) {
                pageItem = LoadOperationPage(operation, executionAccount, profileAddComponentOperation);
            }

            // Ensure MainItem matches the loaded page so that subsequent
            // provider-based operations load the correct item.
            if (pageItem != null) {
                // Rebinding keeps MainItem and MainItemPath equal to the page that was actually
                // loaded, which may be the page replayed by a redo.
                operation.MainItem = ItemDescriptors.From(pageItem);
                operation.MainItemPath = DisplayPathOf(pageItem);
            }

            switch (operation) {
                case EditFieldOperation editFieldOperation: {
                    var error = ExecuteEditFieldOperation(editFieldOperation);
                    if (!string.IsNullOrEmpty(error)) {
                        return error;
                    }

                    // Update description if the edited item is a component datasource
                    if (pageItem != null && editFieldOperation.ItemId != pageItem.Id) {
                        var provider = _componentsProviderFactory
                            .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                        var component = FindComponentByDatasourceId(editFieldOperation.ItemId, provider);
                        if (component != null) {
                            editFieldOperation.Description = BuildComponentPath(component, provider);
                        }
                    }

                    break;
                }

                case UpdateRenderingParametersOperation updateRenderingParametersOperation: {
                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    var componentToUpdate = componentsProvider.GetComponent(updateRenderingParametersOperation.ComponentId);
                    if (componentToUpdate == null) {
                        throw new Exception("Could not find component with id " + updateRenderingParametersOperation.ComponentId);
                    }

                    // Capture previous parameters for undo on first execution.
                    // On redo the snapshot from the first execution is preserved.
                    if (!isRedo) {
                        // Only keys being set are snapshotted. A key the component did not have is
                        // recorded as null, and lookups ignore case. Example: current "a=1" and
                        // new {A:2, B:3} give PreviousParameters {A:1, B:null}.
                        var currentParams = ParseRenderingParameters(componentToUpdate.RenderingDefinition?.Parameters);
                        updateRenderingParametersOperation.PreviousParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var key in (updateRenderingParametersOperation.Parameters?.Keys)
                                            ?? Enumerable.Empty<string>()) {
                            updateRenderingParametersOperation.PreviousParameters[key] =
                                currentParams.TryGetValue(key, out var currentValue) ? currentValue : null;
                        }
                    }

                    // A null parameter set is sent as an empty dictionary rather than null.
                    var renderingParameters = await componentsProvider.UpdateRenderingParameters(
                        updateRenderingParametersOperation.ComponentId,
                        updateRenderingParametersOperation.Parameters ?? new Dictionary<string, string>());
                    // A component named Hero gives "Update rendering parameters for Hero". A blank
                    // name leaves the bare prefix.
                    updateRenderingParametersOperation.Title =
                        "Update rendering parameters" + (!string.IsNullOrWhiteSpace(componentToUpdate.Name)
                            ? " for " + componentToUpdate.Name
                            : string.Empty);
                    // The path comes from the component the provider returned, falling back to the
                    // one read before the update.
                    updateRenderingParametersOperation.Description =
                        BuildComponentPath(renderingParameters ?? componentToUpdate, componentsProvider);
                    updateRenderingParametersOperation.Focus = updateRenderingParametersOperation.ComponentId;

                    break;
                }

                case UpdateRenderingRulesOperation updateRenderingRulesOperation: {
                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    var componentToUpdate = componentsProvider.GetComponent(updateRenderingRulesOperation.ComponentId);
                    if (componentToUpdate == null) {
                        throw new Exception("Could not find component with id " + updateRenderingRulesOperation.ComponentId);
                    }

                    // Capture previous rules XML for undo on first execution.
                    // On redo the snapshot from the first execution is preserved.
                    if (!isRedo) {
                        // The snapshot may be null when the component has no rendering definition
                        // or no rules.
                        updateRenderingRulesOperation.PreviousRulesXml = componentToUpdate.RenderingDefinition?.RulesXml;
                    }

                    // RulesJson is passed as it stands. The previous state was captured as XML
                    // from the rendering definition.
                    var renderingRules = await componentsProvider.UpdateRenderingRules(
                        updateRenderingRulesOperation.ComponentId,
                        updateRenderingRulesOperation.RulesJson);
                    updateRenderingRulesOperation.Title =
                        "Update personalization" + (!string.IsNullOrWhiteSpace(componentToUpdate.Name)
                            ? " for " + componentToUpdate.Name
                            : string.Empty);
                    updateRenderingRulesOperation.Description =
                        BuildComponentPath(renderingRules ?? componentToUpdate, componentsProvider);
                    updateRenderingRulesOperation.Focus = updateRenderingRulesOperation.ComponentId;

                    break;
                }

                case AddComponentOperation addComponentOperation: {
                    // Each step is timed separately and traced with the provider type name,
                    // alongside the total traced at the end.
                    var providerStopwatch = Stopwatch.StartNew();
                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    TraceAddComponentProfile(addComponentOperation, "resolve-components-provider", providerStopwatch,
                        $"provider={componentsProvider?.GetType().Name}");
                    var executeAddStopwatch = Stopwatch.StartNew();
                    await ExecuteAddComponentOperation(addComponentOperation, componentsProvider);
                    TraceAddComponentProfile(addComponentOperation, "execute-add-component-operation", executeAddStopwatch);

                    break;
                }

                case DuplicateComponentsOperation duplicateComponentsOperation:
                    // The duplicate helper resolves its own provider from MainItem instead of
                    // using pageItem.
                    await ExecuteDuplicateComponentsOperation(duplicateComponentsOperation);
                    break;

                case PasteComponentsOperation pasteComponentsOperation: {
                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    // A paste error returns at once. Copies already made by the helper are not
                    // recorded on the operation.
                    var pasteError = await ExecutePasteComponentsOperation(
                        pasteComponentsOperation, pageItem, componentsProvider);
                    if (pasteError != null) {
                        return pasteError;
                    }

                    break;
                }

                case LinkComponentOperation linkComponentOperation: {
                    // The contract dispatcher gets the first attempt. If it handles the link
                    // without an error, the provider link below is skipped entirely.
                    var contractLink = await TryLinkIntoSlotFieldAsync(linkComponentOperation, pageItem);
                    if (contractLink.Handled) {
                        if (contractLink.Error != null) {
                            return contractLink.Error;
                        }
                        break;
                    }

                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    await ExecuteLinkComponentOperation(linkComponentOperation, componentsProvider);
                    break;
                }

                case MoveComponentsOperation moveItemOperation: {
                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    // The position list is recreated only on the first run. On a redo it is
                    // neither reset nor appended to, so it keeps one entry per id from the first
                    // execution.
                    if (!isRedo) {
                        moveItemOperation.PreviousComponentPositions = new List<string>();
                    }

                    string oldSubpath = null;
                    string newSubpath = null;

                    foreach (var componentId in moveItemOperation.ComponentIds) {
                        var componentToMove = componentsProvider.GetComponent(componentId);
                        // The "from" path is taken from the first component found, before that
                        // component is moved.
                        if (componentToMove != null && oldSubpath == null) {
                            oldSubpath = BuildComponentPath(componentToMove, componentsProvider);
                        }
                        // MoveComponent returns the component's previous position, which is kept
                        // for undo. Components are moved one after another to the same placeholder
                        // index.
                        var previousComponentPosition = await componentsProvider.MoveComponent(
                            componentId,
                            moveItemOperation.PlaceholderKey,
                            moveItemOperation.PlaceholderIndex
                        );
                        if (!isRedo) {
                            moveItemOperation.PreviousComponentPositions.Add(previousComponentPosition);
                        }
                    }

                    // The "to" path is read after all moves, from the first id in the list.
                    var firstMovedId = moveItemOperation.ComponentIds?.FirstOrDefault();
                    if (firstMovedId != null) {
                        var movedComponent = componentsProvider.GetComponent(firstMovedId);
                        if (movedComponent != null) {
                            newSubpath = BuildComponentPath(movedComponent, componentsProvider);
                        }
                    }

                    // Old "Main/Hero" and new "Footer/Hero" give "From: Main/Hero To:
                    // Footer/Hero". If the paths are equal, or only one is known, that single path
                    // is used.
                    if (!string.IsNullOrEmpty(oldSubpath) && !string.IsNullOrEmpty(newSubpath)
                        && oldSubpath != newSubpath) {
                        moveItemOperation.Description = "From: " + oldSubpath + " To: " + newSubpath;
                    } else if (!string.IsNullOrEmpty(newSubpath)) {
                        moveItemOperation.Description = newSubpath;
                    } else if (!string.IsNullOrEmpty(oldSubpath)) {
                        moveItemOperation.Description = oldSubpath;
                    }

                    moveItemOperation.Focus = firstMovedId;

                    // Set title if not specified
                    if (string.IsNullOrEmpty(moveItemOperation.Title)) {
                        var movedNames = moveItemOperation.ComponentIds
                            .Select(id => componentsProvider.GetComponent(id)?.Name)
                            .Where(n => !string.IsNullOrEmpty(n))
                            .ToList();
                        moveItemOperation.Title = movedNames.Count > 0
                            ? "Move " + string.Join(", ", movedNames)
                            : "Move component";
                    }

                    break;
                }

                case RemoveComponentsOperation removeComponentsOperation: {
                    var componentsProvider = _componentsProviderFactory
                        .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    // RestoreData is rebuilt on every run, redo included, and keyed by component
                    // id. A repeated id in ComponentIds makes Add throw.
                    removeComponentsOperation.RestoreData = new Dictionary<string, RestoreComponentData>();
                    var deletedItemNames = new List<string>();
                    string firstSubpath = null;

                    foreach (var id in removeComponentsOperation.ComponentIds) {
                        var component = componentsProvider.GetComponent(id);
                        // A missing id throws partway through. Components earlier in the list have
                        // already been deleted by then.
                        if (component == null) throw new Exception("Could not find component with id " + id);

                        deletedItemNames.Add(component.Name);
                        if (firstSubpath == null) firstSubpath = BuildComponentPath(component, componentsProvider);

                        // DeleteSharedDatasources is passed through, and the returned restore data
                        // is what undo uses to recreate the component.
                        var restoreComponentData = await componentsProvider.DeleteComponent(
                            id, removeComponentsOperation.DeleteSharedDatasources);
                        removeComponentsOperation.RestoreData.Add(id, restoreComponentData);
                    }

                    // Names are joined with a comma and no space, for example "Delete
                    // Hero,Teaser".
                    removeComponentsOperation.Title = "Delete " + string.Join(",", deletedItemNames);
                    removeComponentsOperation.Description = firstSubpath;
                    break;
                }

                case SynchronizeComponentsOperation:
                    // Sync-only operation: no datasource content needs to change.
                    break;

                case CopyItemsOperation copyItemsOperation: {
                    var copyError = await ExecuteCopyItemsOperationAsync(copyItemsOperation, isRedo);
                    if (copyError.success) return copyError.message;
                    break;
                }

                case CloneItemsOperation cloneItemsOperation: {
                    var cloneError = await ExecuteCloneItemsOperationAsync(cloneItemsOperation, isRedo);
                    if (cloneError.success) return cloneError.message;
                    break;
                }

                case ImportItemsOperation importItemsOperation: {
                    if (ExecuteImportItemsOperation(importItemsOperation, isRedo, out var importError)) return importError;
                    break;
                }

                case PublishItemOperation publishItemOperation:
                    // Publishing returns directly, so it skips the final profile trace. A redo is
                    // refused before anything is published.
                    if (isRedo) {
                        return "Redo is not supported for publish operations.";
                    }
                    return await ExecutePublishAsync(publishItemOperation, null);

                case ConvertToSharedOperation convertToSharedOperation: {
                    var componentsProvider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    await ExecuteConvertToSharedOperation(convertToSharedOperation, componentsProvider, isRedo);
                    break;
                }

                case RenameComponentOperation renameComponentOperation: {
                    var componentsProvider = _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
                    var renameError = await ExecuteRenameComponentOperation(renameComponentOperation, componentsProvider, isRedo);
                    if (renameError != null) {
                        return renameError;
                    }
                    break;
                }

                case ConvertComponentOperation convertComponentOperation: {
                    // No progress callback is given and the conversion cannot be cancelled from
                    // this path.
                    var convertError = await ExecuteConvertComponentOperation(
                        convertComponentOperation, pageItem, isRedo, null,
                        System.Threading.CancellationToken.None, executionAccount);
                    if (convertError != null) {
                        return convertError;
                    }
                    break;
                }
            }

            // This point is reached only when the matching branch did not return early.
            TraceAddComponentProfile(profileAddComponentOperation, "do-execute-total", totalStopwatch);
            return null;
        }

        /// <summary>
        /// Executes a component-level conversion. Returns an error when no conversion
        /// executor is available on this host.
        /// </summary>
        private async Task<string> ExecuteConvertComponentOperation(
            ConvertComponentOperation operation,
            ContentItemDescriptor pageItem,
            bool isRedo,
            Action<int, string> progress,
            System.Threading.CancellationToken cancellationToken,
            ContentSubject executionAccount) {
            // The checks run in order: executor availability, page presence, then page-write
            // permission. Each returns a message instead of throwing.
            if (_conversionExecutor == null) {
                return "Component conversion is not available on this host.";
            }

            if (pageItem == null) {
                return "Page item not found.";
            }

            // Conversion needs write access to the page.
            var conversionRefusal = PageComponentWriteRefusal(operation, pageItem, executionAccount);
            if (conversionRefusal != null) return conversionRefusal;

            var componentsProvider = _componentsProviderFactory
                .GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(pageItem));
            // The executor's result is returned unchanged, with null meaning success.
            return await _conversionExecutor.ExecuteAsync(
                operation, pageItem, componentsProvider, isRedo, progress, cancellationToken);
        }

        /// <summary>
        /// Converts a component's datasource to a shared item in TargetFolderId. A missing
        /// component or datasource throws. On the first run the original parent, item id and name
        /// are recorded before the conversion changes them. A redo keeps those first values. The
        /// title prefers the converted component's name and falls back to the name read before
        /// conversion.
        /// </summary>
        protected async Task ExecuteConvertToSharedOperation(ConvertToSharedOperation operation,
            IComponentsProvider componentsProvider, bool isRedo) {
            var component = componentsProvider.GetComponent(operation.ComponentId);
            if (component == null) throw new Exception($"Component with ID {operation.ComponentId} not found.");
            if (component.DataSourceItem == null)
                throw new Exception($"Component {operation.ComponentId} has no datasource item to convert.");

            // Store information for undo before making changes
            if (!isRedo) {
                operation.OriginalParentId = component.DataSourceItem.ParentId;
                operation.DatasourceItemId = component.DataSourceItem.Id;
                operation.OriginalDatasourceName = component.DataSourceItem.Name;
            }

            // Convert the datasource to shared
            var convertedComponent = await componentsProvider.ConvertToShared(operation.ComponentId, operation.TargetFolderId);

            // Update operation information
            operation.Title = "Convert to shared: " + (convertedComponent?.Name ?? component.Name);
            operation.Description = "Moved datasource to shared location";
        }

        /// <summary>
        /// Lets the contract dispatcher link the page into the slot field of the
        /// target page. Not handled when there is no dispatcher, no page, no linked
        /// item or the linked item id is not a GUID.
        /// </summary>
        private async Task<ContractDispatchResult> TryLinkIntoSlotFieldAsync(
            LinkComponentOperation operation,
            ContentItemDescriptor pageItem) {
            var dispatcher = ContractDispatcher;
            if (dispatcher == null || pageItem == null || operation?.LinkedComponentItem == null) {
                return ContractDispatchResult.NotHandled;
            }

            if (!Guid.TryParse(operation.LinkedComponentItem.Id, out var linkedPageId)) {
                return ContractDispatchResult.NotHandled;
            }

            // The coordinate addresses the current page by store, id, language and version. The
            // linked page is passed as its parsed GUID together with its database.
            var coordinate = new ContentEditCoordinate(
                new ContentItemAddress(pageItem.StoreId, pageItem.Id),
                pageItem.LanguageName,
                pageItem.Version);

            return await dispatcher.TryDispatchLinkAsync(
                coordinate,
                operation,
                linkedPageId,
                operation.LinkedComponentItem.Database);
        }

        /// <summary>
        /// Resolves the linked item and throws if it no longer exists. The provider then places a
        /// linked component at the placeholder key and index. The new component's id is written
        /// back to the operation, together with the title, path description and focus. The method
        /// always returns null.
        /// </summary>
        protected async Task<ComponentData> ExecuteLinkComponentOperation(LinkComponentOperation linkComponentOperation,
            IComponentsProvider componentsProvider) {
            var pageContentItem = GetContentItem(linkComponentOperation.LinkedComponentItem);
            if (pageContentItem == null) {
                throw new Exception("Could not find component with id " + linkComponentOperation.LinkedComponentItem.Id);
            }

            var component = await componentsProvider.LinkComponent(
                  ContentItemReferences.ToLoadedContentItemReference(pageContentItem),
                  linkComponentOperation.PlaceholderKey,
                  linkComponentOperation.PlaceholderIndex);
            linkComponentOperation.ComponentId = component.Id;
            linkComponentOperation.Title = "Add linked component " + component.Name;
            linkComponentOperation.Description = BuildComponentPath(component, componentsProvider);
            linkComponentOperation.Focus = component.Id;
            return null;
        }

        /// <summary>
        /// Notifies readers that a renamed item changed (websocket "item-changed"
        /// broadcast to everyone with read access to the item). Failures are traced
        /// and swallowed.
        /// </summary>
        private void BroadcastRenamedItemChanged(ContentItemDescriptor item) {
            try {
                // The descriptor is built from the loaded item. The same descriptor serves as the
                // payload item and as the item whose readers receive the broadcast.
                var descriptor = ItemDescriptors.From(item);
                Ixrovik.Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
                    "item-changed",
                    new ItemChangedPayload {
                        Item = descriptor,
                        Action = "update",
                        Changes = new ItemChangedDetails {
                            Children = false,
                            Properties = true
                        }
                    },
                    descriptor);
            } catch (Exception ex) {
                _traceLog.Error<EditService>($"Error broadcasting item rename for {item?.Id}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Broadcasts a property-only "update" for a component's datasource reference. Null
        /// references and empty GUIDs are skipped. StoreId becomes the descriptor's Database.
        /// Failures are logged and not rethrown.
        /// </summary>
        private void BroadcastRenamedComponentItem(ContentItemReference item) {
            if (item == null || item.Id == Guid.Empty) return;

            try {
                var descriptor = new ItemDescriptor(item.Id, item.Language, item.Version) { Database = item.StoreId };
                Ixrovik.Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
                    "item-changed",
                    new ItemChangedPayload {
                        Item = descriptor,
                        Action = "update",
                        Changes = new ItemChangedDetails {
                            Children = false,
                            Properties = true
                        }
                    },
                    descriptor);
            } catch (Exception ex) {
                _traceLog.Error<EditService>($"Error broadcasting component rename for {item.Id}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Renames the datasource item of the component <see cref="RenameComponentOperation.ComponentId"/>.
        /// Records the previous name for undo on the first execution. The rename is
        /// refused unless the account may rename the item. On success the renamed
        /// item is broadcast as changed to everyone allowed to read it.
        /// </summary>
        /// <returns>An error message, or <c>null</c> on success.</returns>
        protected async Task<string> ExecuteRenameComponentOperation(RenameComponentOperation operation,
            IComponentsProvider componentsProvider, bool isRedo) {
            // A blank or whitespace-only name is rejected before any lookup or permission check.
            if (string.IsNullOrWhiteSpace(operation.NewName)) {
                return "The new component name cannot be empty.";
            }

            var component = componentsProvider.GetComponent(operation.ComponentId);
            if (component == null) {
                return $"Component with ID {operation.ComponentId} not found.";
            }

            var datasourceItem = component.DataSourceItem;
            if (datasourceItem == null || datasourceItem.Id == Guid.Empty) {
                return $"Component {component.Name} has no datasource item to rename.";
            }

            // Only an explicit true permits the rename. Any other result refuses it, with a
            // message naming the item path, or its name when there is no path.
            if (ContractAccess.MayRename(
                    datasourceItem.StoreId, datasourceItem.Id, datasourceItem.Language) != true) {
                return $"You do not have permission to rename '{datasourceItem.Path ?? datasourceItem.Name}'.";
            }

            // The old name and item id are captured only on the first run, so a redo keeps the
            // name from before the original rename.
            if (!isRedo) {
                operation.OldName = datasourceItem.Name;
                operation.ItemId = datasourceItem.Id;
            }

            // Generic contract path first; when it does not handle the rename,
            // the provider rename below.
            var dispatch = await (ContractDispatcher?.TryRenameComponentContentAsync(
                operation, new ContentEditCoordinate(
                    new ContentItemAddress(datasourceItem.StoreId, datasourceItem.Id),
                    datasourceItem.Language,
                    datasourceItem.Version))
                ?? Task<ContractDispatchResult>.FromResult(ContractDispatchResult.NotHandled));
            if (dispatch.Handled) {
                if (dispatch.Error != null) {
                    return dispatch.Error;
                }
                // On the contract path the title uses the trimmed new name. The in-memory
                // datasource reference is renamed to match before it is broadcast.
                operation.Title = "Rename component " + operation.OldName + " to " + operation.NewName.Trim();
                operation.Description = BuildComponentPath(component, componentsProvider);
                operation.Focus = operation.ComponentId;
                datasourceItem.Name = operation.NewName.Trim();
                BroadcastRenamedComponentItem(datasourceItem);
                return null;
            }

            ComponentData renamedComponent;
            // Provider exceptions become the returned error message. The untrimmed NewName is
            // handed to the provider.
            try {
                renamedComponent = await componentsProvider.RenameComponent(operation.ComponentId, operation.NewName);
            } catch (Exception ex) {
                return ex.Message;
            }

            // The persisted name is read from the renamed component's datasource reference.
            var renamedItem = renamedComponent?.DataSourceItem;
            // If the provider returns no datasource reference, the trimmed requested name stands
            // in for the persisted one in the title.
            var persistedName = renamedItem?.Name ?? operation.NewName.Trim();
            operation.Title = "Rename component " + operation.OldName + " to " + persistedName;
            operation.Description = BuildComponentPath(renamedComponent ?? component, componentsProvider);
            operation.Focus = operation.ComponentId;

            // The broadcast falls back to the datasource reference read before the rename.
            BroadcastRenamedComponentItem(renamedItem ?? datasourceItem);
            return null;
        }

        /// <summary>
        /// Duplicates exactly one component and places the copy directly after its original. More
        /// than one source id throws, and an empty list fails on the index. A source that is not
        /// found is logged and the method returns without setting title, focus or ids. IdMap is
        /// reused from the operation when present, so a redo can pass the same map back to the
        /// provider.
        /// </summary>
        private async Task ExecuteDuplicateComponentsOperation(DuplicateComponentsOperation duplicateComponentsOperation) {
            var newComponents = new List<ComponentData>();
            if (duplicateComponentsOperation.SourceComponentIds.Count > 1) {
                throw new Exception("Multiple components duplication is not supported");
            }

            var componentId = duplicateComponentsOperation.SourceComponentIds[0];
            var pageContentItem = GetContentItem(duplicateComponentsOperation.MainItem);
            var componentsProvider = _componentsProviderFactory.GetProviderForPage(
                ContentItemReferences.ToLoadedContentItemReference(pageContentItem));
            var componentData = componentsProvider.GetComponent(componentId);
            if(componentData == null) {
                _traceLog.Error<EditService>($"Could not duplicate component {componentId} (not found).");
                return;
            }

            var idMap = duplicateComponentsOperation.IdMap ?? new Dictionary<string, string>();
            // The placement placeholder is resolved before duplication, while the original is
            // still the only one at its position.
            var placementPlaceholder = ResolveComponentPlacementPlaceholder(
                componentsProvider,
                componentId,
                componentData.Placeholder);
            var newComponent = await componentsProvider.DuplicateComponent(componentId, idMap);

            if (newComponent != null && !string.IsNullOrWhiteSpace(placementPlaceholder)) {
                var siblings = componentsProvider.GetComponents(placementPlaceholder)
                               ?? new List<ComponentData>();
                var originalIndex = siblings.FindIndex(sibling =>
                    ComponentIdsEqual(sibling?.Id, componentId));
                var copyIndex = siblings.FindIndex(sibling =>
                    ComponentIdsEqual(sibling?.Id, newComponent.Id));
                // If the copy is not right after the original, it is moved there. Example:
                // original at index 2 and copy at index 5 moves the copy to index 3. The component
                // is then re-read to get its new placement.
                if (originalIndex >= 0 && copyIndex >= 0 && copyIndex != originalIndex + 1) {
                    var targetIndex = originalIndex + 1;
                    await componentsProvider.MoveComponent(newComponent.Id, placementPlaceholder, targetIndex);
                    newComponent = componentsProvider.GetComponent(newComponent.Id) ?? newComponent;
                }
            }

            // The list only ever holds the single new component. It is used to build the title.
            newComponents.Add(newComponent);
            duplicateComponentsOperation.Focus = newComponent.Id;

            duplicateComponentsOperation.Title = "Duplicate " + string.Join(", ", newComponents.Select(x => x.Name));
            duplicateComponentsOperation.Description = BuildComponentPath(newComponent, componentsProvider);
            // ComponentIds is replaced with the copy's id alone.
            duplicateComponentsOperation.ComponentIds = new List<string> { newComponent.Id };
        }

        /// <summary>
        /// Creates the copies of the components recorded on a <see cref="PasteComponentsOperation"/>
        /// at the target placeholder, preserving their relative order.
        /// </summary>
        /// <returns>An error message, or <c>null</c> on success.</returns>
        private async Task<string> ExecutePasteComponentsOperation(
            PasteComponentsOperation operation,
            ContentItemDescriptor targetPageItem,
            IComponentsProvider targetProvider) {
            // The preconditions return messages instead of throwing: at least one source id, a
            // target placeholder key and a target provider.
            if (operation.SourceComponentIds == null || operation.SourceComponentIds.Count == 0) {
                return "Nothing to paste.";
            }

            if (string.IsNullOrWhiteSpace(operation.PlaceholderKey)) {
                return "A target placeholder is required to paste components.";
            }

            if (targetProvider == null) {
                return "No component provider is available for the target page.";
            }

            // With no source page recorded, the paste is treated as coming from the target page
            // itself.
            var sourcePageLocator = operation.SourcePageItem ?? operation.MainItem;
            // samePage compares locators by id and language, ignoring case, and by version.
            // samePageByItem compares loaded item ids only, so another language or version of the
            // same item uses its own provider yet still takes the duplicate-and-move branch.
            var samePage = ItemDescriptorsEqual(sourcePageLocator, operation.MainItem);
            var sourcePageItem = samePage ? targetPageItem : GetContentItem(sourcePageLocator);
            if (sourcePageItem == null) {
                return "The page the components were copied from no longer exists.";
            }

            var samePageByItem = sourcePageItem.Id == targetPageItem.Id;

            var sourceProvider = samePage
                ? targetProvider
                : _componentsProviderFactory.GetProviderForPage(
                    ContentItemReferences.ToLoadedContentItemReference(sourcePageItem));

            if (sourceProvider == null) {
                return "No component provider is available for the source page.";
            }

            // A target provider that implements the copy port copies each
            // component in one step.
            var copyProvider = ComponentCopySupport.GetCopyProvider(targetProvider);

            // One id map is shared by every copy in this paste.
            var idMap = operation.IdMap ?? new Dictionary<string, string>();
            var created = new List<ComponentData>();
            var missing = new List<string>();

            for (var index = 0; index < operation.SourceComponentIds.Count; index++) {
                var sourceComponentId = operation.SourceComponentIds[index];
                var sourceComponent = sourceProvider.GetComponent(sourceComponentId);
                if (sourceComponent == null) {
                    missing.Add(sourceComponentId);
                    continue;
                }

                // Copies are inserted right after the recorded index so the
                // pasted components keep their relative order.
                var targetIndex = operation.PlaceholderIndex < 0
                    ? -1
                    : operation.PlaceholderIndex + created.Count;

                ComponentData copy;
                if (copyProvider != null) {
                    copy = await copyProvider.CopyComponentFrom(
                        sourceProvider,
                        sourceComponent,
                        operation.PlaceholderKey,
                        targetIndex,
                        idMap);
                }
                else if (samePageByItem) {
                    // On the same item without a copy provider, the component is duplicated and
                    // then moved into the target placeholder, then re-read for its final
                    // placement.
                    copy = await targetProvider.DuplicateComponent(sourceComponentId, idMap);
                    if (copy != null) {
                        await targetProvider.MoveComponent(copy.Id, operation.PlaceholderKey, targetIndex);
                        copy = targetProvider.GetComponent(copy.Id) ?? copy;
                    }
                }
                else {
                    // Cross-page paste when the target provider is not a copy provider.
                    var (transferredCopy, transferError) = await PasteItemBackedComponentAsync(
                        sourceComponent,
                        operation,
                        targetProvider,
                        idMap,
                        targetIndex);
                    // A transfer error ends the whole paste at once. Copies made in earlier
                    // iterations remain but are not recorded on the operation.
                    if (transferError != null) {
                        return transferError;
                    }

                    copy = transferredCopy;
                }

                if (copy != null) {
                    created.Add(copy);
                }
            }

            // The message tells apart "every source was missing" from "sources existed but no copy
            // was produced".
            if (created.Count == 0) {
                return missing.Count > 0
                    ? "The copied components no longer exist on their source page."
                    : "No components could be pasted.";
            }

            // ComponentIds, Focus and Title follow creation order, and the description uses the
            // first copy's path.
            operation.ComponentIds = created.Select(x => x.Id).ToList();
            operation.Focus = created[0].Id;
            operation.Title = "Paste " + string.Join(", ", created.Select(x => x.Name));
            operation.Description = BuildComponentPath(created[0], targetProvider);
            // With one skipped source the description ends with "(1 copied component(s) no longer
            // exist and were skipped)".
            if (missing.Count > 0) {
                operation.Description = $"{operation.Description} ({missing.Count} copied component(s) no longer exist and were skipped)";
            }

            return null;
        }

        /// <summary>
        /// Two nulls count as equal, and one null against a value does not. Otherwise the id and
        /// language are compared ignoring case, and the version exactly.
        /// </summary>
        private static bool ItemDescriptorsEqual(ItemDescriptor left, ItemDescriptor right) {
            if (left == null || right == null) {
                return ReferenceEquals(left, right);
            }

            return string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(left.Language, right.Language, StringComparison.OrdinalIgnoreCase)
                   && left.Version == right.Version;
        }
    }
}
