/*
 * Runs, stores, broadcasts, undoes and redoes edit operations against items in the master
 * database. Execute stamps user, session and date on an operation, then either hands a
 * long-running operation to the background executor or runs DoExecute inside a
 * TrackEditOperationDisabler scope. DoExecute dispatches on the operation's runtime type to a
 * handler that changes the content and writes Title, Description, Focus and its undo data (old
 * values, serialized items, original parents, created IDs) back onto the same operation object.
 * The operation is then persisted through EditOperationSqlStore and sent over websockets. Undo,
 * Redo and their background variants reload the stored operation and reverse or re-run it,
 * reporting progress for large item operations. The public *Async helpers build an operation, call
 * Execute and turn error strings into exceptions. Field locks are kept in the same store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Agents;
using Ixrovik.ComponentProviders;
using Ixrovik.Export;
using Ixrovik.Models;
using Ixrovik.Utils;
using Ixrovik.Utils.Yaml;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Common;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Exceptions;
using Sitecore.Globalization;
using Sitecore.SecurityModel;
using Sitecore.Sites;
using Sitecore.Web.UI.HtmlControls.Data;
using Sitecore.Workflows;
using Version = Sitecore.Data.Version;
using YamlItem = Sitecore.Data.Serialization.Yaml.ObjectModel.YamlItem;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Per-operation state lives on the EditOperation objects, not in this class: the readonly
    /// fields hold only dependencies. The handlers mutate the operation passed to them, and the
    /// store persists that object, so undo data is only available later if it was written onto the
    /// operation before it was stored. Many handlers are protected virtual, so a subclass can
    /// replace one operation type's behaviour while keeping the dispatch in DoExecute and the
    /// reversal in Undo.
    /// </summary>
    public class EditService
    {
        /// <summary>
        /// Session registry used by field locking to find the requesting session and to check
        /// whether the session holding a lock is still connected; it also supplies GetUser and the
        /// session broadcast after a lock attempt.
        /// </summary>
        private readonly EditSessions _editSessions;
        /// <summary>
        /// Persists EditOperation records (add, update, fetch by id) and field locks. Undo, Redo
        /// and the background variants read the operation back from here, so values written onto an
        /// operation after it was stored are lost unless a later UpdateEditOperation call saves
        /// them.
        /// </summary>
        private readonly EditOperationSqlStore _store;
        /// <summary>
        /// Resolved once when the service is constructed. The three GetItem overloads and many
        /// direct lookups read from it, while the branch lookup in ExecuteCreateItemOperation calls
        /// Database.GetDatabase itself and Lock, Unlock and BroadcastEditOp go through
        /// Helper.GetItem.
        /// </summary>
        private readonly Database _db = Database.GetDatabase("master");
        /// <summary>
        /// Builds the component provider for a page item. Component operations and their undo
        /// request a provider from the page item at the time of the call instead of keeping one
        /// between calls.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        /// <summary>
        /// Used by ExecuteFieldAction to start an agent run, poll its execution state and close it
        /// again.
        /// </summary>
        private readonly AgentOrchestrator _agentOrchestrator;
        /// <summary>
        /// Receives errors, warnings and traces. Background failures, per-item copy and move errors
        /// and import problems are logged here in addition to being returned or recorded as
        /// messages.
        /// </summary>
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Filters consulted when serializing items before a delete, when counting descendants for
        /// copy progress and when copying large trees item by item. In the counting and
        /// item-by-item copy code, an item for which a filter's ShouldSkipItem returns true is left
        /// out together with its subtree.
        /// </summary>
        private readonly IEnumerable<IItemExportFilter> _exportFilters;
        /// <summary>
        /// May be null. Execute, UndoInBackground and RedoInBackground check it and use the
        /// synchronous paths when it is missing.
        /// </summary>
        private readonly LongRunningOperationExecutor _longRunningExecutor;
        /// <summary>
        /// Link database query service behind GetItemReferences.
        /// </summary>
        private readonly LinkDatabaseQueryService _linkDatabaseQueryService;

        public EditService(EditSessions editSessions, EditOperationSqlStore store,
            ComponentsProviderFactory componentsProviderFactory,
            AgentOrchestrator agentOrchestrator,
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            IEnumerable<IItemExportFilter> exportFilters,
            LongRunningOperationExecutor longRunningExecutor,
            LinkDatabaseQueryService linkDatabaseQueryService)
        {
            _editSessions = editSessions;
            _store = store;
            _componentsProviderFactory = componentsProviderFactory;
            _agentOrchestrator = agentOrchestrator;
            _traceLog = traceLog;
            _ixrovikSettings = ixrovikSettings;
            // A null filter list becomes an empty sequence, so the filter .Any calls in the count
            // and copy helpers need no null checks. The other dependencies are stored as passed,
            // so a null executor stays null and selects the synchronous paths.
            _exportFilters = exportFilters ?? Enumerable.Empty<IItemExportFilter>();
            _longRunningExecutor = longRunningExecutor;
            _linkDatabaseQueryService = linkDatabaseQueryService;
        }

        /// <summary>
        /// Returns whatever the store reports; Undo and Redo treat a null result as "Operation not
        /// found".
        /// </summary>
        public EditOperation GetEditOperation(string id)
        {
            return _store.GetEditOperation(id);
        }

        /// <summary>
        /// Returns null on success or the handler's error string; a missing user or main item
        /// throws instead. isRedo re-runs a stored operation, keeping its original date and the
        /// undo data captured on the first run; persist controls whether the store is read and
        /// written; runInBackground lets long-running operations go to the executor and return at
        /// once.
        /// </summary>
        public async Task<string> Execute(EditOperation operation, EditSession session, bool isRedo = false, bool persist = true, bool runInBackground = false)
        {
            // An operation without a user takes the user of the passed session. The fallback to
            // the ambient session happens further down, so it does not feed this assignment.
            if (operation.User == null)
            {
                operation.User = session?.User;
            }
            else if (operation.User.AgentId == null && session?.User?.AgentId != null)
            {
                // Copy the agent info from the session so the version/audit data is attributed to the agent.
                operation.User.AgentId = session.User.AgentId;
                // Ai mirrors whether the copied AgentId is non-empty. Example: a session agent id
                // of "" is non-null, so it is copied, but Ai stays false.
                operation.User.Ai = !string.IsNullOrEmpty(session.User.AgentId);
            }

            // After the fallback, a missing user is an exception rather than an error string, so
            // callers see a thrown failure.
            if (operation.User == null)
                throw new Exception("User is null");

            // Looked up before anything runs. For field edits a stored record with the same Id is
            // updated instead of added; for other types a stored record means the operation is not
            // executed again unless this is a redo. With persist false the lookup is skipped and
            // the operation counts as new.
            EditOperation existingOp = persist ? _store.GetEditOperation(operation.Id) : null;

            // Without a passed session, the ambient edit session from EditSessionContextSwitcher
            // is used. Its SessionId is stamped on the operation, and Undo and Redo later compare
            // it with the caller's session.
            session = session ?? EditSessionContextSwitcher.CurrentValue;
            operation.SessionId = session.SessionId;
            // Only set Date on initial execution, not on redo
            // For redo, the Date is preserved from the original execution
            if (!isRedo)
                operation.Date = DateTime.UtcNow;

            // Check if this operation should be executed in the background
            if (runInBackground && operation.IsLongRunning && _longRunningExecutor != null && !isRedo)
            {
                // The background path needs the caller's request, an operation reporting
                // IsLongRunning, an executor and a non-redo call. It returns null right after
                // enqueueing, so nothing below runs: this method writes nothing to the store and
                // broadcasts nothing for that path.
                return ExecuteInBackground(operation, session, isRedo);
            }

            // Field edits execute even when a record with the same Id is already stored, so one
            // operation id can be applied again; other types run only when new or on redo.
            if (operation is EditFieldOperation editFieldOperation)
            {
                string error;
                // The handler runs inside a TrackEditOperationDisabler scope;
                // ExecuteEditFieldOperation opens a nested one of its own. The scope ends before
                // the status, persistence and broadcast steps below.
                using (new TrackEditOperationDisabler())
                {
                    error = await DoExecute(operation, isRedo);
                }
                // A handler error returns before status, persistence and broadcast, so a failed
                // field edit leaves no stored record and sends no websocket message.
                if (error != null)
                    return error;

                // Status and CanUndo are set before storing, so the persisted record shows a
                // completed, undoable edit; BroadcastEditOp later recomputes CanUndo before
                // sending.
                editFieldOperation.ExecutionStatus = "completed";
                editFieldOperation.CanUndo = true;

                if (persist)
                {
                    if (existingOp != null)
                    {
                        // Re-executing a stored field edit copies the new Value, user and date
                        // onto the stored record and clears its undo state, but keeps the stored
                        // OldValue. Example: the same id first sets A→B, then B→C; the record
                        // holds Value C and OldValue A, so undo returns the field to A.
                        if (existingOp is EditFieldOperation editOp)
                        {
                            editOp.Value = editFieldOperation.Value;
                        }
                        existingOp.User = editFieldOperation.User;
                        existingOp.Date = editFieldOperation.Date;
                        existingOp.Undone = false;
                        existingOp.UndoDate = null;
                        _store.UpdateEditOperation(existingOp);
                    }
                    else
                        _store.AddEditOperation(editFieldOperation);
                }
                // The in-memory operation is broadcast rather than the stored record, so listeners
                // receive this call's OldValue and Value.
                BroadcastEditOp(editFieldOperation);
            }
            else
            {
                // A non-field operation that is already stored and not being redone is not
                // executed; the block is skipped and the operation is re-broadcast below. With
                // persist false, existingOp is null and the operation executes.
                if (existingOp == null || isRedo)
                {
                    string error;
                    using (new TrackEditOperationDisabler())
                    {
                        error = await DoExecute(operation, isRedo);
                    }
                    if (error != null)
                        return error;

                    operation.ExecutionStatus = "completed";
                    // SupportsUndo reports publish operations as not undoable. This value is
                    // stored, while BroadcastEditOp recomputes CanUndo from UndoSupported before
                    // sending.
                    operation.CanUndo = SupportsUndo(operation);

                    // On redo existingOp is set, so no second record is added; Redo writes the
                    // updated record itself after Execute returns.
                    if (existingOp == null && persist)
                        _store.AddEditOperation(operation);
                }


                // Reached after a fresh execution and also when a stored operation was skipped, so
                // a repeated call for a stored operation re-sends it without changing content.
                BroadcastEditOp(operation);
            }

            // null means success; the *Async helpers treat a non-empty string as failure and
            // throw.
            return null;
        }

        /// <summary>
        /// PublishItemOperation is the one type reported as not undoable. Undo's switch has no case
        /// for it, so its default branch returns without changing the operation.
        /// </summary>
        private static bool SupportsUndo(EditOperation operation)
        {
            return !(operation is PublishItemOperation);
        }

        /// <summary>
        /// Enqueues an operation for background execution
        /// </summary>
        private string ExecuteInBackground(EditOperation operation, EditSession session, bool isRedo)
        {
            // Save the current CanUndo before backgrounding
            var preservedCanUndo = operation.CanUndo;

            // The executor receives a callback that restores the CanUndo value captured at enqueue
            // time, runs the progress-aware handler under TrackEditOperationDisabler and returns
            // its error string. When the callback runs and what is done with its result are up to
            // the executor.
            _longRunningExecutor.EnqueueOperation(
                operation,
                session,
                async (context) =>
                {
                    // The operation object is shared with the caller, so CanUndo is reset to its
                    // enqueue-time value before the handler runs; the copy, move and import
                    // progress handlers then set it again from their results.
                    operation.CanUndo = preservedCanUndo;
                    try
                    {
                        using (new TrackEditOperationDisabler())
                        {
                            return await DoExecuteWithProgress(operation, isRedo, context);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions, including OperationCanceledException rethrown by the
                        // progress handlers, are logged and returned as their message text, so the
                        // executor receives a string instead of an exception.
                        _traceLog.Error<EditService>($"Error executing long-running operation {operation.Id}: {ex.Message}", ex);
                        return ex.Message;
                    }
                }
            );

            // null here means "accepted for background execution", not that the work has finished
            // or succeeded.
            return null; // No error, accepted
        }

        /// <summary>
        /// Executes the actual operation logic with progress reporting for long-running operations
        /// </summary>
        private async Task<string> DoExecuteWithProgress(EditOperation operation, bool isRedo, LongRunningOperationContext context)
        {
            // Mirrors the start of DoExecute: an operation without a main item throws before any
            // content is changed.
            if (operation.MainItem == null)
                throw new Exception("Operation without main item");

            // When the main item resolves, its descriptor is rebuilt from the loaded item and its
            // current path recorded, so broadcasts and undo work from the item as it now exists;
            // an unresolved main item keeps the original descriptor.
            var pageItem = GetItem(operation.MainItem);
            if (pageItem != null)
            {
                operation.MainItem = new ItemDescriptor(pageItem);
                operation.MainItemPath = pageItem.Paths.Path;
            }

            // Handle long-running operations with progress reporting
            switch (operation)
            {
                // Delete, import, copy and move have progress-aware variants; create and publish
                // are handled inline; other types fall through to DoExecute at the end.
                case DeleteItemsOperation deleteItemsOperation:
                    return ExecuteDeleteItemsOperationWithProgress(deleteItemsOperation, isRedo, context);

                case ImportItemsOperation importItemsOperation:
                    return ExecuteImportItemsOperationWithProgress(importItemsOperation, isRedo, context);

                case CopyItemsOperation copyItemsOperation:
                    return ExecuteCopyItemsOperationWithProgress(copyItemsOperation, isRedo, context);

                case MoveItemsOperation moveItemsOperation:
                    return ExecuteMoveItemsOperationWithProgress(moveItemsOperation, isRedo, context);

                case CreateItemOperation createItemOperation:
                    // Same convention as in DoExecute: the create helper returns true on failure
                    // and passes the message through the out variable.
                    if (ExecuteCreateItemOperation(createItemOperation, isRedo, out var createError))
                        return createError;
                    return null;

                case PublishItemOperation publishItemOperation:
                    // Redo of a publish is refused with a message. Otherwise the context is passed
                    // so the publish can report progress, whereas DoExecute passes null.
                    if (isRedo)
                        return "Redo is not supported for publish operations.";
                    return PublishItemService.ExecutePublish(publishItemOperation, context);
            }

            // For non-long-running operations, fall through to standard execution
            return await DoExecute(operation, isRedo);
        }

        /// <summary>
        /// Recomputes the undo flags and sends the operation over websockets. Execute, Undo and the
        /// background completion helpers call it after the operation's state has changed, so
        /// listeners see the final flags.
        /// </summary>
        private void BroadcastEditOp(EditOperation operation)
        {
            UndoSupportHelper.PopulateUndoSupport(operation);

            // CanUndo is rederived here and overrides the value set by Execute. Example: an undone
            // operation, or one whose ExecutionStatus is "executing", is sent with CanUndo false
            // even when UndoSupported is true.
            operation.CanUndo = !operation.Undone && operation.UndoSupported && operation.ExecutionStatus != "executing";

            var mainItem = Helper.GetItem(operation.MainItem);
            // Operations attributed to an AI or agent go to every user with read access to the
            // main item; operations by people go to users on the same page.
            if ((operation.User?.Ai ?? false) || !string.IsNullOrEmpty(operation.User?.AgentId))
            {
                Websockets.BroadcastMessageToEveryoneWithReadAccessToItem("edit-operation", operation, mainItem);
            }
            else
            {
                Websockets.BroadcastMessageToUsersOnPage("edit-operation", operation, mainItem);
            }
        }

        /// <summary>
        /// Synchronous dispatcher. It refreshes the main item, checks that component operations
        /// still have their page, then runs the handler for the runtime type. Handlers return an
        /// error string, throw, or fill in Title, Description, Focus and undo data on the
        /// operation. Types without a case fall through and return null, which Execute treats as
        /// success.
        /// </summary>
        private async Task<string> DoExecute(EditOperation operation, bool isRedo)
        {
            if (operation.MainItem == null)
                throw new Exception("Operation without main item");

            // For types that create items or versions, this refresh sees the state before the
            // handler runs; the create and add-version handlers replace MainItem afterwards with
            // the new item.
            var pageItem = GetItem(operation.MainItem);
            if (pageItem != null)
            {
                operation.MainItem = new ItemDescriptor(pageItem);
                operation.MainItemPath = pageItem.Paths.Path;
            }

            // The provider starts as null and each component case builds it with ??, so operations
            // that never touch components never build one.
            IComponentsProvider provider = null;
            // These types are executed through a provider built from the page item, so a missing
            // page is reported before the switch. DuplicateComponentsOperation resolves the page
            // again inside its own handler.
            var requiresPageItem = operation is AddComponentOperation
                || operation is LinkComponentOperation
                || operation is MoveComponentsOperation
                || operation is RemoveComponentsOperation
                || operation is DuplicateComponentsOperation
                || operation is ConvertToSharedOperation
                || operation is UpdateRenderingParametersOperation;

            // Returned as an error string, not thrown, so Execute reports it to the caller without
            // storing or broadcasting the operation.
            if (requiresPageItem && pageItem == null)
            {
                return $"Page item not found (ID: {operation.MainItem?.Id}, Language: {operation.MainItem?.Language}, Version: {operation.MainItem?.Version}). The item may have been deleted.";
            }
            switch (operation)
            {
                case RenameItemOperation renameItemOperation:
                    // Item-level helpers return true on failure and pass the message through the
                    // out variable, which DoExecute returns as its error.
                    if (ExecuteRenameOperation(renameItemOperation, out var duplicateName))
                        return duplicateName;
                    break;
                case ChangeTemplateOperation changeTemplateOperation:
                    if (ExecuteChangeTemplateOperation(changeTemplateOperation, out var changeError))
                        return changeError;
                    break;
                case EditFieldOperation editFieldOperation:
                    // An empty string counts as success, like null.
                    string editFieldError = ExecuteEditFieldOperation(editFieldOperation);
                    if (!string.IsNullOrEmpty(editFieldError))
                        return editFieldError;
                    // If edited item is a component (not the page itself), add component location info
                    if (pageItem != null && editFieldOperation.ItemId != pageItem.ID.Guid)
                    {
                        // provider is still null here, so it is built from the page item before
                        // searching for the component whose datasource is the edited item.
                        provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                        var component = FindComponentByDatasourceId(editFieldOperation.ItemId, provider);
                        // When the edited item is the datasource of a component on the page,
                        // Description becomes that component's breadcrumb path; otherwise
                        // Description keeps its previous value.
                        if (component != null)
                        {
                            editFieldOperation.Description = BuildComponentPath(component, provider);
                        }
                    }
                    break;

                case UpdateRenderingParametersOperation updateRenderingParametersOperation:
                    provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                    // A missing component throws here, unlike the missing-page check above, which
                    // returns a message.
                    var componentToUpdate = provider.GetComponent(updateRenderingParametersOperation.ComponentId);
                    if (componentToUpdate == null)
                        throw new Exception($"Could not find component with id {updateRenderingParametersOperation.ComponentId}");

                    // Previous values are captured on the first run only, so on redo
                    // PreviousParameters still holds the values from before the first change,
                    // which Undo writes back.
                    if (!isRedo)
                    {
                        var currentParameters = ParseRenderingParameters(componentToUpdate.RenderingDefinition?.Parameters);
                        updateRenderingParametersOperation.PreviousParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        // Only keys present in the new Parameters are captured, and a key missing
                        // from the current parameters maps to null. Example: current
                        // "color=blue&size=2" and new {color: red, mode: x} give
                        // PreviousParameters {color: blue, mode: null}; size is not recorded.
                        foreach (var parameterName in updateRenderingParametersOperation.Parameters?.Keys ?? Enumerable.Empty<string>())
                        {
                            updateRenderingParametersOperation.PreviousParameters[parameterName] =
                                currentParameters.TryGetValue(parameterName, out var currentValue) ? currentValue : null;
                        }
                    }

                    // A null Parameters dictionary is sent as empty. The component returned by the
                    // provider is preferred for the description, falling back to the one read
                    // before the update.
                    var updatedComponent = await provider.UpdateRenderingParameters(
                        updateRenderingParametersOperation.ComponentId,
                        updateRenderingParametersOperation.Parameters ?? new Dictionary<string, string>());

                    // " for <name>" is appended when the component has a non-blank name, e.g.
                    // "Update rendering parameters for Hero"; otherwise the title stops after
                    // "parameters".
                    updateRenderingParametersOperation.Title =
                        $"Update rendering parameters{(string.IsNullOrWhiteSpace(componentToUpdate.Name) ? string.Empty : $" for {componentToUpdate.Name}")}";
                    updateRenderingParametersOperation.Description = BuildComponentPath(updatedComponent ?? componentToUpdate, provider);
                    updateRenderingParametersOperation.Focus = updateRenderingParametersOperation.ComponentId;
                    break;

                case AddComponentOperation addComponentOperation:
                    provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                    await ExecuteAddComponentOperation(addComponentOperation, provider);
                    break;

                case DuplicateComponentsOperation duplicateComponentsOperation:
                    await ExecuteDuplicateComponentsOperation(duplicateComponentsOperation);
                    break;

                case LinkComponentOperation linkComponentOperation:
                    provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                    await ExecuteLinkComponentOperation(linkComponentOperation, provider);
                    break;

                case MoveComponentsOperation moveItemOperation:
                    provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                    // The list is reset on the first run only. On redo the first-run list is kept
                    // because Undo pairs its entries with ComponentIds by index, and a redo's
                    // positions would describe the state after undo instead of before the first
                    // move.
                    if (!isRedo)
                        moveItemOperation.PreviousComponentPositions = new List<string>();

                    string oldSubpath = null;
                    string newSubpath = null;

                    // Components are moved in ComponentIds order, each to the same placeholder key
                    // and index.
                    foreach (string componentId in moveItemOperation.ComponentIds)
                    {
                        // Capture old path before moving (use first component for breadcrumb)
                        var component = provider.GetComponent(componentId);
                        // The "before" breadcrumb comes from the first id that resolves before it
                        // is moved.
                        if (component != null && oldSubpath == null)
                        {
                            oldSubpath = BuildComponentPath(component, provider);
                        }

                        // MoveComponent returns the component's previous position. Undo splits
                        // that string on ':' into placeholder key and index, so the provider's
                        // format is what undo depends on.
                        string prevPosition = await provider.MoveComponent(componentId, moveItemOperation.PlaceholderKey, moveItemOperation.PlaceholderIndex);
                        // On redo the returned positions are discarded and the first-run positions
                        // stay in place.
                        if (!isRedo) moveItemOperation.PreviousComponentPositions.Add(prevPosition);
                    }

                    // Build description showing old → new path
                    var firstComponentId = moveItemOperation.ComponentIds.FirstOrDefault();
                    // The "after" breadcrumb is read from the first id once all moves are done.
                    if (firstComponentId != null)
                    {
                        var movedComponent = provider.GetComponent(firstComponentId);
                        if (movedComponent != null)
                        {
                            newSubpath = BuildComponentPath(movedComponent, provider);
                        }
                    }

                    // Example: "/Main/Hero" before and "/Sidebar/Hero" after gives "From:
                    // /Main/Hero To: /Sidebar/Hero". Equal paths give just the new path; if
                    // neither resolved, Description keeps its previous value.
                    if (!string.IsNullOrEmpty(oldSubpath) && !string.IsNullOrEmpty(newSubpath) && oldSubpath != newSubpath)
                    {
                        moveItemOperation.Description = $"From: {oldSubpath} To: {newSubpath}";
                    }
                    else if (!string.IsNullOrEmpty(newSubpath))
                    {
                        moveItemOperation.Description = newSubpath;
                    }
                    else if (!string.IsNullOrEmpty(oldSubpath))
                    {
                        moveItemOperation.Description = oldSubpath;
                    }

                    // Focus points the UI at the first moved component, or null when ComponentIds
                    // is empty.
                    moveItemOperation.Focus = firstComponentId;

                    // A caller-supplied title is kept. Otherwise the non-empty names of components
                    // that resolve after the move are joined, e.g. "Move Hero, Teaser", with "Move
                    // component" when none resolve.
                    if (string.IsNullOrEmpty(moveItemOperation.Title))
                    {
                        var movedNames = moveItemOperation.ComponentIds
                            .Select(id => provider.GetComponent(id)?.Name)
                            .Where(n => !string.IsNullOrEmpty(n))
                            .ToList();
                        moveItemOperation.Title = movedNames.Count > 0 ? "Move " + string.Join(", ", movedNames) : "Move component";
                    }
                    break;

                case RemoveComponentsOperation removeComponentsOperation:
                    provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                    // RestoreData is rebuilt on every run, including redo, so it holds the restore
                    // data from the latest deletion of each component, which is what Undo needs.
                    removeComponentsOperation.RestoreData = new Dictionary<string, RestoreComponentData>();
                    var deletedItemNames = new System.Collections.Generic.List<string>();
                    string firstSubpath = null;
                    foreach (var id in removeComponentsOperation.ComponentIds)
                    {
                        var component = provider.GetComponent(id);
                        // A missing id throws out of DoExecute; components already deleted earlier
                        // in this loop are not restored by this code.
                        if (component == null)
                            throw new Exception($"Could not find component with id {id}");
                        deletedItemNames.Add(component.Name);

                        // Capture subpath for first component
                        if (firstSubpath == null)
                        {
                            firstSubpath = BuildComponentPath(component, provider);
                        }

                        // DeleteComponent returns the data needed to rebuild the component; Undo
                        // passes it back to RestoreComponent, looked up by component id.
                        var restoreData = await provider.DeleteComponent(id);
                        removeComponentsOperation.RestoreData.Add(id, restoreData);
                    }
                    // Names are joined with a comma and no space, e.g. "Delete Hero,Teaser";
                    // Description is the first component's breadcrumb path.
                    removeComponentsOperation.Title = $"Delete {string.Join(",", deletedItemNames)}";
                    removeComponentsOperation.Description = firstSubpath;
                    break;

                // Synchronize operations change nothing here and reach the normal success path.
                case SynchronizeComponentsOperation _:
                    break;

                case CreateItemOperation createItemOperation:
                    if (ExecuteCreateItemOperation(createItemOperation, isRedo, out var createError))
                        return createError;
                    break;

                case DeleteItemsOperation deleteItemsOperation:
                    // In this synchronous path, all resolvable items are deleted in one call
                    // without progress reporting.
                    if (ExecuteDeleteItemsOperation(deleteItemsOperation, isRedo, out var deleteError))
                        return deleteError;
                    break;

                case AddVersionOperation addVersionOperation:
                    if (ExecuteAddVersionOperation(addVersionOperation, isRedo, out var addVersionError))
                        return addVersionError;
                    break;
                case RemoveVersionOperation removeVersionOperation:
                    if (ExecuteRemoveVersionOperation(removeVersionOperation, isRedo, out var removeVersionError))
                        return removeVersionError;
                    break;

                case MoveItemsOperation moveItemsOperation:
                    if (ExecuteMoveItemsOperation(moveItemsOperation, isRedo, out var moveError))
                        return moveError;
                    break;

                case CopyItemsOperation copyItemsOperation:
                    if (ExecuteCopyItemsOperation(copyItemsOperation, isRedo, out var copyError))
                        return copyError;
                    break;

                case ImportItemsOperation importItemsOperation:
                    if (ExecuteImportItemsOperation(importItemsOperation, isRedo, out var importError))
                        return importError;
                    break;

                case PublishItemOperation publishItemOperation:
                    // Redo of a publish is refused; otherwise the publish result string is
                    // returned directly, skipping the final return, and becomes Execute's result.
                    if (isRedo)
                        return "Redo is not supported for publish operations.";
                    return PublishItemService.ExecutePublish(publishItemOperation, null);
                case ConvertToSharedOperation convertToSharedOperation:
                    provider = provider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                    // isRedo is passed so the original parent recorded on the first run is kept
                    // for undo.
                    await ExecuteConvertToSharedOperation(convertToSharedOperation, provider, isRedo);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Moves a component's datasource item to a shared location through the provider. A missing
        /// component or datasource throws. Undo moves the datasource back under OriginalParentId,
        /// so both ids are recorded before ConvertToShared changes the parent.
        /// </summary>
        protected async Task ExecuteConvertToSharedOperation(
            ConvertToSharedOperation operation,
            IComponentsProvider componentsProvider,
            bool isRedo)
        {
            var component = componentsProvider.GetComponent(operation.ComponentId);
            if (component == null)
                throw new Exception($"Component with ID {operation.ComponentId} not found.");

            if (component.DataSourceItem == null)
                throw new Exception($"Component {operation.ComponentId} has no datasource item to convert.");

            // Store the original parent ID for undo (before conversion)
            if (!isRedo)
            {
                // Recorded on the first run only; on redo the values from the first run stay,
                // which point at the parent the datasource had before any conversion.
                operation.OriginalParentId = component.DataSourceItem.ParentID.Guid;
                operation.DatasourceItemId = component.DataSourceItem.ID.Guid;
            }

            // TargetFolderId is passed through as given; choosing the destination when it is empty
            // is left to the provider.
            var convertedComponent = await componentsProvider.ConvertToShared(operation.ComponentId, operation.TargetFolderId);

            // The title prefers the converted component's name and falls back to the name read
            // before conversion.
            operation.Title = $"Convert to shared: {convertedComponent?.Name ?? component.Name}";
            operation.Description = "Moved datasource to shared location";
        }

        /// <summary>
        /// Adds a component that reuses an existing item at the given placeholder and index. The
        /// item is loaded by descriptor and must exist. The new component's id is written to
        /// ComponentId so Undo can delete it; the method returns null.
        /// </summary>
        protected async Task<ComponentData> ExecuteLinkComponentOperation(LinkComponentOperation linkComponentOperation,
            IComponentsProvider componentsProvider)
        {
            var component = GetItem(linkComponentOperation.LinkedComponentItem);
            if (component == null)
                throw new Exception($"Could not find component with id {linkComponentOperation.LinkedComponentItem.Id}");

            var linkComponent = await componentsProvider.LinkComponent(component,
                linkComponentOperation.PlaceholderKey, linkComponentOperation.PlaceholderIndex);

            linkComponentOperation.ComponentId = linkComponent.Id;
            linkComponentOperation.Title = "Add linked component " + linkComponent.Name;
            linkComponentOperation.Description = BuildComponentPath(linkComponent, componentsProvider);
            linkComponentOperation.Focus = linkComponent.Id;

            return null;
        }

        /// <summary>
        /// Renames the item given by ItemId, read in the main item's language and version. Returns
        /// true on failure with the message in duplicateName, which carries any error text, not
        /// just name clashes.
        /// </summary>
        protected virtual bool ExecuteRenameOperation(RenameItemOperation renameItemOperation, out string duplicateName)
        {
            var item = GetItem(renameItemOperation, renameItemOperation.ItemId);
            duplicateName = null;

            if (item == null)
            {
                duplicateName = "Item not found";
                return true;
            }

            // Stored before the rename is attempted, so Undo can set the name back.
            renameItemOperation.OldName = item.Name;

            try
            {
                // The edit context validates the new name; a clash surfaces as
                // DuplicateItemNameException and becomes "Duplicate name", while other failures
                // return their own message.
                using (new SmartEditContext(item, true, validateName: true))
                {
                    item.Name = renameItemOperation.NewName;
                }
            }
            catch (DuplicateItemNameException)
            {
                duplicateName = "Duplicate name";
                return true;
            }
            catch (Exception e)
            {
                duplicateName = e.Message;
                return true;
            }

            // Title, Description and Focus are set only after a successful rename, since both
            // catch blocks return first.
            renameItemOperation.Title = $"Rename {renameItemOperation.OldName} to {renameItemOperation.NewName}";
            renameItemOperation.Description = item.Paths.Path;
            renameItemOperation.Focus = item.ID.Guid.ToString(); // Focus is for UI

            return false;
        }

        protected virtual bool ExecuteChangeTemplateOperation(ChangeTemplateOperation changeTemplateOperation, out string error)
        {
            // The whole body runs in a try, so parse failures and template change exceptions come
            // back as the error message.
            error = null;

            try
            {
                var item = GetItem(changeTemplateOperation, changeTemplateOperation.ItemId);
                if (item == null)
                {
                    error = "Item not found";
                    return true;
                }

                // OldTemplateId is recorded before the new template is validated; Undo restores it
                // when it is set and the template still exists.
                changeTemplateOperation.OldTemplateId = item.TemplateID.Guid;

                var newTemplateItem = _db.GetItem(ID.Parse(changeTemplateOperation.NewTemplateId));
                // NewTemplateId must name an item whose own template is the template-definition
                // template (TemplateIDs.Template); a missing item or any other kind of item gives
                // "Invalid template".
                if (newTemplateItem == null || newTemplateItem.TemplateID != TemplateIDs.Template)
                {
                    error = "Invalid template";
                    return true;
                }

                using (new SmartEditContext(item, true, validateName: true))
                {
                    // ChangeTemplate runs inside the edit context for the item, like the rename
                    // and field edits.
                    item.ChangeTemplate(new TemplateItem(newTemplateItem));
                }

                changeTemplateOperation.Title = $"Change template to {newTemplateItem.Name}";
                changeTemplateOperation.Description = item.Paths.Path;
                changeTemplateOperation.Focus = item.ID.Guid.ToString();
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Duplicates one component. The provider comes from the page resolved here, since this
        /// case is dispatched without the shared provider. More than one source id throws; an empty
        /// SourceComponentIds list fails at index 0.
        /// </summary>
        private async Task ExecuteDuplicateComponentsOperation(DuplicateComponentsOperation duplicateComponentsOperation)
        {
            var newComponents = new List<ComponentData>();

            if (duplicateComponentsOperation.SourceComponentIds.Count > 1)
                throw new Exception("Multiple components duplication is not supported");

            var componentId = duplicateComponentsOperation.SourceComponentIds[0];
            var pageItem = GetItem(duplicateComponentsOperation.MainItem);

            var componentsProvider = _componentsProviderFactory.GetProviderForPageItem(pageItem);
            var component = componentsProvider.GetComponent(componentId);
            // A missing source component is logged and the method returns normally, so DoExecute
            // reports success with no title, focus or ComponentIds set.
            if (component == null)
            {
                _traceLog.Error<EditService>($"Could not duplicate component {componentId} (not found).");
                return;
            }

            // The operation's IdMap, or a new empty map when it is null, is handed to
            // DuplicateComponent.
            var idMap = duplicateComponentsOperation.IdMap ?? new Dictionary<string, string>();

            var copy = await componentsProvider.DuplicateComponent(componentId, idMap);

            newComponents.Add(copy);
            duplicateComponentsOperation.Focus = copy.Id;

            duplicateComponentsOperation.Title = "Duplicate " + string.Join(", ", newComponents.Select(x => x.Name));
            duplicateComponentsOperation.Description = BuildComponentPath(copy, componentsProvider);
            // ComponentIds is replaced by the copy's id; Undo deletes the components listed here.
            duplicateComponentsOperation.ComponentIds = new List<string> { copy.Id };
        }

        /// <summary>
        /// Gets an item.
        /// </summary>
        /// <param name="descriptor">The descriptor.</param>
        public Item GetItem(ItemDescriptor descriptor)
        {
            // Parses id, language and version from the descriptor and reads from master.
            // Unparsable input throws from the Parse calls; a missing item or version gives null.
            return _db.GetItem(ID.Parse(descriptor.Id), Language.Parse(descriptor.Language), Version.Parse(descriptor.Version));
        }

        private Item GetItem(EditOperation editOperation, Guid itemId)
        {
            // Reads itemId in the language and version number of the operation's main item, so a
            // related item is read with the page's version number even when it is a different
            // item.
            return _db.GetItem(ID.Parse(itemId), Language.Parse(editOperation.MainItem.Language),
                Version.Parse(editOperation.MainItem.Version));
        }

        /// <summary>
        /// Gets an item.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="promptLanguage">The language reported by the prompt (can be different from the current language if it comes from a different prompt).</param>
        /// <param name="promptVersion">The version reported by the prompt (can be different from the current language if it comes from a different prompt).</param>
        public Item GetItem(Guid itemId, string promptLanguage, int promptVersion)
        {
            // Same lookup with an explicit id, language name and version number.
            return _db.GetItem(ID.Parse(itemId), Language.Parse(promptLanguage), Version.Parse(promptVersion));
        }

        /// <summary>
        /// Builds a component path from the component and its ancestors (e.g. "/Parent/Child/Grandchild").
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="provider">The components provider to use for retrieving parent components.</param>
        /// <returns>The component path, or null if component is null.</returns>
        private string BuildComponentPath(ComponentData component, IComponentsProvider provider)
        {
            if (component == null)
                return null;

            var pathParts = new List<string> { component.Name };
            var current = component;

            // Walk up the parent chain, collecting names
            while ((current = provider.GetParentComponent(current.Id)) != null)
            {
                // Names are prepended while walking up, so the root-most ancestor comes first.
                // Example: Hero inside Column inside Row collects ["Row", "Column", "Hero"] and
                // returns "/Row/Column/Hero".
                pathParts.Insert(0, current.Name);
            }

            return "/" + string.Join("/", pathParts);
        }

        /// <summary>
        /// Finds a component by its datasource item ID by searching through the component tree.
        /// </summary>
        /// <param name="itemId">The item ID to find.</param>
        /// <param name="provider">The components provider to use for retrieving components.</param>
        /// <returns>The matching component, or null if not found.</returns>
        private ComponentData FindComponentByDatasourceId(Guid itemId, IComponentsProvider provider)
        {
            // Get root placeholders and traverse the tree to find the component
            var visitedPlaceholders = new HashSet<string>();
            // Breadth-first search over placeholder keys; the visited set keeps a key that is
            // reachable from several components from being searched twice.
            var placeholdersToExplore = new Queue<string>();

            // Start with root placeholders
            foreach (var rootPlaceholder in provider.GetRootPlaceholders())
            {
                placeholdersToExplore.Enqueue(rootPlaceholder);
            }

            // Breadth-first search through the component tree
            while (placeholdersToExplore.Count > 0)
            {
                var placeholderKey = placeholdersToExplore.Dequeue();
                // Checked again after dequeue because the same key can be queued more than once
                // before its first visit.
                if (visitedPlaceholders.Contains(placeholderKey))
                    continue;

                visitedPlaceholders.Add(placeholderKey);

                // Get all components in this placeholder
                var components = provider.GetComponents(placeholderKey);
                // The first component in breadth-first order whose datasource ID equals itemId is
                // returned; components without a datasource item never match because the ?.
                // comparison yields null.
                foreach (var component in components)
                {
                    // Check if this component's datasource matches
                    if (component.DataSourceItem?.ID.Guid == itemId)
                    {
                        return component;
                    }

                    // Explore this component's child placeholders
                    var childPlaceholders = provider.GetPlaceholders(component.Id);
                    foreach (var childPlaceholder in childPlaceholders)
                    {
                        if (!visitedPlaceholders.Contains(childPlaceholder))
                        {
                            placeholdersToExplore.Enqueue(childPlaceholder);
                        }
                    }
                }
            }

            // null when no placeholder on the page holds a matching component.
            return null;
        }

        /// <summary>
        /// Creates a component through the provider with the requested placeholder, index, type, id
        /// and name. A null result throws. The provider's actual id and name then overwrite the
        /// requested ones, so Undo deletes the component that was really created.
        /// </summary>
        public virtual async Task ExecuteAddComponentOperation(AddComponentOperation insertComponentOperation, IComponentsProvider componentsProvider)
        {
            var component = await componentsProvider.CreateComponent(
                insertComponentOperation.PlaceholderKey,
                insertComponentOperation.PlaceholderIndex,
                insertComponentOperation.ComponentTypeId,
                insertComponentOperation.ComponentId,
                insertComponentOperation.ComponentName);

            if (component == null)
                throw new Exception($"Newly created component with id {insertComponentOperation.ComponentId} was not found.");

            insertComponentOperation.ComponentId = component.Id;
            insertComponentOperation.Title = "Create " + component.Name;
            insertComponentOperation.Description = BuildComponentPath(component, componentsProvider);
            insertComponentOperation.Focus = component.Id;
            insertComponentOperation.ComponentName = component.Name;
        }

        /// <summary>
        /// Validates and writes one field. Returns null on success or a descriptive message,
        /// including for missing items, versions and fields, instead of throwing. The item is
        /// ItemId read in the main item's language and version.
        /// </summary>
        protected virtual string ExecuteEditFieldOperation(EditFieldOperation editOperation)
        {
            if (editOperation == null)
                return "Edit operation is null";

            if (editOperation.MainItem == null)
                return "Operation without main item";

            Item item;
            try
            {
                // The lookup runs inside try so that parse failures from the descriptor become a
                // message instead of an exception.
                item = GetItem(new ItemDescriptor(editOperation.ItemId,
                    editOperation.MainItem.Language, editOperation.MainItem.Version));
            }
            catch (Exception e)
            {
                return e.Message;
            }

            if (item == null)
                return $"Item not found (ID: {editOperation.ItemId}, Language: {editOperation.MainItem.Language}, Version: {editOperation.MainItem.Version}). The item or version may not exist.";

            // An item with no version in this language is refused with a message asking to create
            // a version first.
            if (item.Versions.Count == 0)
                return $"Cannot edit fields on '{item.Paths.FullPath}' (ID: {item.ID}) in language '{item.Language.Name}' because it has no versions. Create a version first.";

            // FieldId wins over FieldName; Guid.Empty in FieldId means the name is used.
            var fieldId = editOperation.FieldId != Guid.Empty ? new ID(editOperation.FieldId) : ID.Null;
            if (fieldId == ID.Null && string.IsNullOrWhiteSpace(editOperation.FieldName))
                return "FieldId/FieldName missing";

            editOperation.ItemName = item.Name;

            // The field is looked up by ID or by name through the item's field collection; a null
            // result becomes a message naming the identifier that was used.
            var field = fieldId != ID.Null ? item.Fields[fieldId] : item.Fields[editOperation.FieldName];
            if (field == null)
            {
                return fieldId != ID.Null
                    ? $"Field not found (FieldId: {fieldId}) on item '{item.Paths.FullPath}'."
                    : $"Field not found (FieldName: '{editOperation.FieldName}') on item '{item.Paths.FullPath}'.";
            }

            // Fields with these two type keys are refused before any value is read or written.
            if (field.TypeKey == "embedded items " || field.TypeKey == "content parts")
                return "Editing embedded items / content parts not supported.";

            // The canonical name, type and current value are stored before writing, so Undo can
            // write OldValue back. On redo OldValue is the value present at that time.
            editOperation.FieldName = field.Name;
            editOperation.OldValue = field.Value;
            editOperation.Title = $"Edit {item.Name}.{editOperation.FieldName}";
            editOperation.FieldType = field.TypeKey;
            // Focus takes the form "itemGuid:fieldGuid" so the UI can point at the field on that
            // item.
            editOperation.Focus = item.ID.Guid + ":" + field.ID.Guid;

            using (new TrackEditOperationDisabler())
            {
                using (new SmartEditContext(item, true, validateName: true))
                {
                    // A null Value resets the field through Field.Reset; any other value,
                    // including an empty string, is written as is.
                    if (editOperation.Value == null)
                        field.Reset();
                    else
                        item[field.ID] = editOperation.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates an item under ParentId by branch, by explicit ID or by template. Returns true on
        /// failure with a message; exceptions are caught into the message. On success the new
        /// item's id, title, path, focus and a new MainItem are written onto the operation.
        /// </summary>
        protected virtual bool ExecuteCreateItemOperation(CreateItemOperation createItemOperation, bool isRedo, out string error)
        {
            error = null;

            try
            {
                // The parent is read in the main item's language with version number 0.
                var parentDescriptor = new ItemDescriptor(createItemOperation.ParentId, createItemOperation.MainItem.Language, 0);
                var parent = GetItem(parentDescriptor);
                if (parent == null)
                {
                    error = "Parent item not found";
                    return true;
                }

                Item newItem;
                // A non-empty BranchId takes priority; the explicit-ID path runs when ItemId is
                // set; otherwise the item is added with TemplateId.
                if (createItemOperation.BranchId.HasValue && createItemOperation.BranchId.Value != Guid.Empty)
                {
                    var branchId = ID.Parse(createItemOperation.BranchId.Value);
                    // The branch item is read from master through Database.GetDatabase rather than
                    // _db; a missing branch gives an error.
                    var branchTemplate = Database.GetDatabase("master")?.GetItem(branchId);
                    if (branchTemplate == null)
                    {
                        error = "Branch template not found";
                        return true;
                    }

                    var branch = new BranchItem(branchTemplate);
                    newItem = ItemManager.AddFromTemplate(createItemOperation.Name, branch.ID, parent);
                }
                else if (createItemOperation.ItemId != Guid.Empty)
                {
                    // On redo ItemId already holds the id from the first run, so without a branch
                    // the item is recreated under that same id.
                    var newItemId = ID.Parse(createItemOperation.ItemId);
                    var templateId = new TemplateID(ID.Parse(createItemOperation.TemplateId));
                    // The explicit-ID creation passes SecurityCheck.Enable, so the current user's
                    // rights are checked.
                    newItem = ItemManager.CreateItem(createItemOperation.Name, parent, templateId, newItemId, SecurityCheck.Enable);
                }
                else
                {
                    newItem = parent.Add(createItemOperation.Name, new TemplateID(ID.Parse(createItemOperation.TemplateId)));
                }

                if (newItem == null)
                {
                    error = "Failed to create item";
                    return true;
                }

                // A new item without a version in this language gets one, so a later field edit on
                // it passes the version check in ExecuteEditFieldOperation.
                if (newItem.Versions.Count == 0)
                {
                    newItem = newItem.Versions.AddVersion();
                }

                // ItemId lets CreateItemAsync fetch the new item; the CreatedItemId string is what
                // Undo reads to recycle it.
                createItemOperation.ItemId = newItem.ID.Guid;
                createItemOperation.CreatedItemId = newItem.ID.Guid.ToString();
                createItemOperation.Title = "Create " + newItem.Name;
                createItemOperation.Description = newItem.Paths.Path;
                createItemOperation.Focus = newItem.ID.Guid.ToString();
                // MainItem switches to the new item, so the broadcast and Undo's page lookup refer
                // to the created item.
                createItemOperation.MainItem = new ItemDescriptor(newItem);
                createItemOperation.MainItemPath = newItem.Paths.Path;
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        protected virtual bool ExecuteDeleteItemsOperation(DeleteItemsOperation deleteItemsOperation, bool isRedo, out string error)
        {
            // Deletes the resolvable items, recycling them or deleting them hard. On the first
            // run, when CanUndo is set, the items are serialized to YAML first; Undo feeds that
            // YAML to DeserializeItems. Exceptions become the error message.
            error = null;

            try
            {
                var verb = deleteItemsOperation.HardDelete ? "Hard delete" : "Delete";
                var existingItems = new List<Item>();
                // Descriptors that no longer resolve are left out of the serialization and of the
                // title and description.
                foreach (var descriptor in deleteItemsOperation.Items ?? new List<ItemDescriptor>())
                {
                    var item = GetItem(descriptor);
                    if (item != null)
                    {
                        existingItems.Add(item);
                    }
                }

                // Serialize the items before deleting them so the delete can be undone
                if (!isRedo && deleteItemsOperation.CanUndo)
                {
                    // The serializer receives the items, true and the export filters; its output
                    // replaces SerializedItems. On redo the YAML from the first run is kept.
                    if (existingItems.Count > 0)
                    {
                        var serializer = new ItemYamlSerializer();
                        deleteItemsOperation.SerializedItems = serializer.SerializeItems(existingItems, true, _exportFilters);
                    }
                }

                // DeleteItems resolves each descriptor again and returns those it deleted; that
                // count picks the title form.
                var deleted = DeleteItems(deleteItemsOperation.Items.ToArray(), deleteItemsOperation.HardDelete);
                var deletedCount = deleted.Count;

                // Example: one deleted item "News" gives "Delete News" with its path; seven give
                // "Delete 7 items" and a description such as "A, B, C, D, E (+2 more)".
                if (deletedCount == 1)
                {
                    var first = existingItems.FirstOrDefault();
                    // When one item was deleted but none resolved earlier, the title falls back to
                    // "Delete 1 item" and Description is null.
                    deleteItemsOperation.Title = first != null ? $"{verb} {first.Name}" : $"{verb} 1 item";
                    deleteItemsOperation.Description = first?.Paths?.Path;
                }
                else
                {
                    deleteItemsOperation.Title = $"{verb} {deletedCount} items";
                    deleteItemsOperation.Description = SummarizeList(existingItems.Select(x => x.Name), 5);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports 0 while preparing, 10 while serializing, 15 to 95 while deleting and 100 at the
        /// end. Per-item failures are collected and returned joined by "; ", so a partial failure
        /// returns an error string although some items are gone. Cancellation propagates; other
        /// exceptions become the message.
        /// </summary>
        protected virtual string ExecuteDeleteItemsOperationWithProgress(DeleteItemsOperation deleteItemsOperation, bool isRedo, LongRunningOperationContext context)
        {
            try
            {
                var descriptors = deleteItemsOperation.Items ?? new List<ItemDescriptor>();
                var totalItems = descriptors.Count;
                var progressVerb = deleteItemsOperation.HardDelete ? "Permanently deleting" : "Deleting";
                var titleVerb = deleteItemsOperation.HardDelete ? "Hard delete" : "Delete";
                var preparingText = deleteItemsOperation.HardDelete ? "Preparing to permanently delete" : "Preparing to delete";

                // An empty, non-null list is an error here, whereas the synchronous version
                // succeeds with "Delete 0 items".
                if (totalItems == 0)
                    return "No items to delete";

                context.ReportProgress(0, $"{preparingText} {totalItems} item(s)...", 0, totalItems);

                var existingItems = new List<Item>();
                for (int i = 0; i < descriptors.Count; i++)
                {
                    // Cancellation is checked before each descriptor in both loops.
                    context.ThrowIfCancellationRequested();
                    var item = GetItem(descriptors[i]);
                    if (item != null)
                    {
                        existingItems.Add(item);
                    }
                }

                _traceLog.Info<EditService>($"Delete operation {deleteItemsOperation.Id}: CanUndo={deleteItemsOperation.CanUndo}, isRedo={isRedo}, existingItems={existingItems.Count}");

                // Same serialization rule as the synchronous path; on redo the YAML from the first
                // run is kept so a later undo restores the original items.
                if (!isRedo && deleteItemsOperation.CanUndo)
                {
                    context.ReportProgress(10, "Serializing items for undo...", 0, totalItems);
                    if (existingItems.Count > 0)
                    {
                        var serializer = new ItemYamlSerializer();
                        deleteItemsOperation.SerializedItems = serializer.SerializeItems(existingItems, true, _exportFilters);
                        _traceLog.Info<EditService>($"Delete operation {deleteItemsOperation.Id}: Serialized {existingItems.Count} items, SerializedItems length={deleteItemsOperation.SerializedItems?.Length ?? 0}");
                    }
                }
                else
                {
                    _traceLog.Info<EditService>($"Delete operation {deleteItemsOperation.Id}: Skipping serialization (isRedo={isRedo}, CanUndo={deleteItemsOperation.CanUndo})");
                }

                var deletedCount = 0;
                var errors = new List<string>();

                // Each descriptor is resolved again, so an item that disappeared after the first
                // pass is skipped without an error.
                for (int i = 0; i < descriptors.Count; i++)
                {
                    context.ThrowIfCancellationRequested();
                    var item = GetItem(descriptors[i]);
                    if (item == null)
                        continue;

                    // Example: 4 items, third iteration (i = 2) gives (3/4 × 80) + 15 = 75; the
                    // last item reports 95.
                    var progress = (int)((i + 1) / (double)totalItems * 80) + 15;
                    context.ReportProgress(progress, $"{progressVerb} '{item.Name}'...", i + 1, totalItems);

                    try
                    {
                        DeleteItem(item, deleteItemsOperation.HardDelete);
                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        // A failing item is recorded and the loop continues with the next
                        // descriptor.
                        errors.Add($"Failed to delete '{item.Name}': {ex.Message}");
                    }
                }

                if (deletedCount == 1)
                {
                    var first = existingItems.FirstOrDefault();
                    deleteItemsOperation.Title = first != null ? $"{titleVerb} {first.Name}" : $"{titleVerb} 1 item";
                    deleteItemsOperation.Description = first?.Paths?.Path;
                }
                else
                {
                    deleteItemsOperation.Title = $"{titleVerb} {deletedCount} items";
                    deleteItemsOperation.Description = SummarizeList(existingItems.Select(x => x.Name), 5);
                }

                // titleVerb + "d" yields "Deleted" or "Hard deleted" in the final message.
                context.ReportProgress(100, $"{titleVerb}d {deletedCount} item(s)", deletedCount, totalItems);

                return errors.Count > 0 ? string.Join("; ", errors) : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Moves items under TargetParentId and optionally reorders them to TargetIndex. Per-item
        /// problems are collected; the method fails when nothing moved and at least one error
        /// occurred. Undo uses OriginalParentIds to move items back.
        /// </summary>
        protected virtual bool ExecuteMoveItemsOperation(MoveItemsOperation moveItemsOperation, bool isRedo, out string error)
        {
            error = null;

            try
            {
                if (moveItemsOperation.ItemIds == null || moveItemsOperation.ItemIds.Count == 0)
                {
                    error = "At least one item ID is required";
                    return true;
                }

                // The target is read with version 0 in the main item's language, or "en" when the
                // operation has no main item.
                var targetParentDescriptor = new ItemDescriptor(moveItemsOperation.TargetParentId, moveItemsOperation.MainItem?.Language ?? "en", 0);
                var targetParent = GetItem(targetParentDescriptor);
                if (targetParent == null)
                {
                    error = "Target parent item not found";
                    return true;
                }

                var movedItems = new List<Item>();
                var errors = new List<string>();

                if (!isRedo)
                {
                    // Original parents are recorded on the first run only; on redo the first-run
                    // map is kept, so undo keeps pointing at the parents from before the first
                    // move.
                    moveItemsOperation.OriginalParentIds = new Dictionary<Guid, Guid>();
                }

                foreach (var itemId in moveItemsOperation.ItemIds)
                {
                    // Items are read by ID only, without a language or version.
                    var item = _db.GetItem(ID.Parse(itemId));
                    if (item == null)
                    {
                        errors.Add($"Item not found: {itemId}");
                        continue;
                    }

                    if (!isRedo)
                    {
                        // The parent is recorded before the checks below, so items that fail later
                        // still get an entry; Undo skips items already under their recorded
                        // parent.
                        moveItemsOperation.OriginalParentIds[itemId] = item.ParentID.Guid;
                    }

                    // Items already under the target are not moved; they join movedItems for
                    // reordering when TargetIndex is set, and a repeated id is added once.
                    if (item.ParentID == targetParent.ID)
                    {
                        // Already under the target parent - only reorder
                        if (moveItemsOperation.TargetIndex.HasValue && movedItems.All(x => x.ID != item.ID))
                        {
                            movedItems.Add(item);
                        }
                    }
                    else if (IsDescendant(targetParent, item))
                    {
                        errors.Add($"Cannot move item '{item.Name}' to one of its own descendants");
                    }
                    else
                    {
                        // A child of the target with the same name blocks the move for that item.
                        var existing = targetParent.Children[item.Name];
                        if (existing != null)
                        {
                            errors.Add($"An item with the name '{item.Name}' already exists under the target parent");
                        }
                        else
                        {
                            try
                            {
                                item.MoveTo(targetParent);
                                movedItems.Add(item);
                            }
                            catch (Exception ex)
                            {
                                _traceLog.Error<EditService>($"Error moving item {item.ID}: {ex.Message}", ex);
                                errors.Add($"Failed to move item '{item.Name}': {ex.Message}");
                            }
                        }
                    }
                }

                // When nothing moved and there were no errors, e.g. the items already sit under
                // the target and no index was given, the operation succeeds as "Move 0 items".
                if (movedItems.Count == 0 && errors.Count > 0)
                {
                    error = "Failed to move any items. Errors: " + string.Join("; ", errors);
                    return true;
                }

                // ReorderItems places movedItems at TargetIndex and rewrites the sort order of the
                // target's children.
                if (moveItemsOperation.TargetIndex.HasValue && movedItems.Count > 0)
                {
                    ReorderItems(targetParent, moveItemsOperation.TargetIndex.Value, movedItems);
                }

                var movedCount = movedItems.Count;
                // Example: one item "Logo" to "Media" gives "Move Logo to 'Media'"; with two
                // errors the title becomes "Move Logo to 'Media' (2 error(s))".
                if (movedCount == 1)
                {
                    moveItemsOperation.Title = $"Move {movedItems[0].Name} to '{targetParent.Name}'";
                }
                else
                {
                    moveItemsOperation.Title = $"Move {movedCount} items to '{targetParent.Name}'";
                }

                var descriptionLines = new List<string> { "To: " + targetParent.Paths.Path };
                var itemSummary = SummarizeList(movedItems.Select(x => x.Name), 5);
                if (!string.IsNullOrEmpty(itemSummary))
                {
                    descriptionLines.Add("Items: " + itemSummary);
                }

                if (errors.Count > 0)
                {
                    moveItemsOperation.Title += $" ({errors.Count} error(s))";
                    var errorSummary = SummarizeList(errors, 3);
                    if (!string.IsNullOrEmpty(errorSummary))
                    {
                        descriptionLines.Add("Errors: " + errorSummary);
                    }
                }

                // Lines "To: <path>", "Items: ..." with up to five names and "Errors: ..." with up
                // to three messages, joined by newlines.
                moveItemsOperation.Description = string.Join("\n", descriptionLines);
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rules as ExecuteMoveItemsOperation with progress: 5 while preparing, 10 to 90 per
        /// item, 100 at the end. Partial errors do not produce a returned error here either;
        /// CanUndo is set from whether anything moved. Cancellation propagates; other exceptions
        /// become the message.
        /// </summary>
        protected virtual string ExecuteMoveItemsOperationWithProgress(MoveItemsOperation moveItemsOperation, bool isRedo, LongRunningOperationContext context)
        {
            try
            {
                if (moveItemsOperation.ItemIds == null || moveItemsOperation.ItemIds.Count == 0)
                    return "At least one item ID is required";

                var totalItems = moveItemsOperation.ItemIds.Count;
                context.ReportProgress(5, $"Preparing to move {totalItems} item(s)...", 0, totalItems);

                var targetParentDescriptor = new ItemDescriptor(moveItemsOperation.TargetParentId, moveItemsOperation.MainItem?.Language ?? "en", 0);
                var targetParent = GetItem(targetParentDescriptor);
                if (targetParent == null)
                    return "Target parent item not found";

                var movedItems = new List<Item>();
                var errors = new List<string>();

                if (!isRedo)
                {
                    moveItemsOperation.OriginalParentIds = new Dictionary<Guid, Guid>();
                }

                for (int i = 0; i < moveItemsOperation.ItemIds.Count; i++)
                {
                    context.ThrowIfCancellationRequested();

                    var itemId = moveItemsOperation.ItemIds[i];
                    // Example: 5 items, i = 0 gives (1/5 × 80) + 10 = 26; the last item reports
                    // 90.
                    var progress = (int)((i + 1) / (double)totalItems * 80) + 10;

                    var item = _db.GetItem(ID.Parse(itemId));
                    if (item == null)
                    {
                        errors.Add($"Item not found: {itemId}");
                        continue;
                    }

                    if (!isRedo)
                    {
                        moveItemsOperation.OriginalParentIds[itemId] = item.ParentID.Guid;
                    }

                    if (item.ParentID == targetParent.ID)
                    {
                        // Already under the target parent - only reorder
                        if (moveItemsOperation.TargetIndex.HasValue && movedItems.All(x => x.ID != item.ID))
                        {
                            movedItems.Add(item);
                            context.ReportProgress(progress, $"Reordering '{item.Name}'...", i + 1, totalItems);
                        }
                        // Items already under the target skip the descendant and name checks and
                        // report "Reordering" instead of "Moving".
                        continue;
                    }

                    context.ReportProgress(progress, $"Moving '{item.Name}'...", i + 1, totalItems);

                    if (IsDescendant(targetParent, item))
                    {
                        errors.Add($"Cannot move item '{item.Name}' to one of its own descendants");
                        continue;
                    }

                    var existing = targetParent.Children[item.Name];
                    if (existing != null)
                    {
                        errors.Add($"An item with the name '{item.Name}' already exists under the target parent");
                        continue;
                    }

                    try
                    {
                        item.MoveTo(targetParent);
                        movedItems.Add(item);
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<EditService>($"Error moving item {item.ID}: {ex.Message}", ex);
                        errors.Add($"Failed to move item '{item.Name}': {ex.Message}");
                    }
                }

                if (movedItems.Count == 0 && errors.Count > 0)
                    return "Failed to move any items. Errors: " + string.Join("; ", errors);

                if (moveItemsOperation.TargetIndex.HasValue && movedItems.Count > 0)
                {
                    ReorderItems(targetParent, moveItemsOperation.TargetIndex.Value, movedItems);
                }

                var movedCount = movedItems.Count;
                if (movedCount == 1)
                {
                    moveItemsOperation.Title = $"Move {movedItems[0].Name} to '{targetParent.Name}'";
                }
                else
                {
                    moveItemsOperation.Title = $"Move {movedCount} items to '{targetParent.Name}'";
                }

                var descriptionLines = new List<string> { "To: " + targetParent.Paths.Path };
                var itemSummary = SummarizeList(movedItems.Select(x => x.Name), 5);
                if (!string.IsNullOrEmpty(itemSummary))
                {
                    descriptionLines.Add("Items: " + itemSummary);
                }

                if (errors.Count > 0)
                {
                    moveItemsOperation.Title += $" ({errors.Count} error(s))";
                    var errorSummary = SummarizeList(errors, 3);
                    if (!string.IsNullOrEmpty(errorSummary))
                    {
                        descriptionLines.Add("Errors: " + errorSummary);
                    }
                }

                moveItemsOperation.Description = string.Join("\n", descriptionLines);
                // CanUndo is false when nothing moved, so the UI offers no undo for an empty move.
                moveItemsOperation.CanUndo = movedItems.Count > 0;

                context.ReportProgress(100, $"Moved {movedCount} item(s)", movedCount, totalItems);

                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Two phases: counting (0 to 5%) and copying (10 to 95%). Copies get new IDs and unique
        /// names; with CopyChildren their subtrees are copied and references inside the copy are
        /// redirected. Created IDs, including partial copies after a failure, go to CreatedItemIds,
        /// which undo recycles.
        /// </summary>
        protected virtual string ExecuteCopyItemsOperationWithProgress(CopyItemsOperation copyItemsOperation, bool isRedo, LongRunningOperationContext context)
        {
            try
            {
                if (copyItemsOperation.SourceItemIds == null || copyItemsOperation.SourceItemIds.Count == 0)
                    return "At least one source item ID is required";

                context.ReportProgress(0, "Counting items to copy...", 0, copyItemsOperation.SourceItemIds.Count);

                // Target and sources are read by ID only, without language or version.
                var targetParent = _db.GetItem(ID.Parse(copyItemsOperation.TargetParentId));
                if (targetParent == null)
                    return "Target parent item not found";

                var sourceItems = new List<Item>();
                var totalDescendants = 0;
                var sourceCount = copyItemsOperation.SourceItemIds.Count;
                var copyChildren = copyItemsOperation.CopyChildren;
                // Counts are cached per source by ID string so the copy loop does not walk each
                // tree again.
                var descendantCounts = new Dictionary<string, int>();

                // Count the items to copy for progress estimation
                for (int i = 0; i < sourceCount; i++)
                {
                    context.ThrowIfCancellationRequested();

                    var sourceItem = _db.GetItem(ID.Parse(copyItemsOperation.SourceItemIds[i]));
                    // Missing sources are skipped silently, so they do not appear in the error
                    // list, whereas the synchronous version reports them.
                    if (sourceItem == null)
                        continue;

                    sourceItems.Add(sourceItem);
                    // Without CopyChildren descendants are not counted and count as 0.
                    var descendants = copyChildren ? CountDescendantsWithFilter(sourceItem) : 0;
                    descendantCounts[sourceItem.ID.ToString()] = descendants;
                    totalDescendants += descendants;

                    // Example: 4 sources, i = 1 gives (2/4 × 5) = 2 percent.
                    var countProgress = (int)((i + 1) / (double)sourceCount * 5);
                    context.ReportProgress(countProgress, $"Counting items... ({i + 1}/{sourceCount}, found {totalDescendants} children)", i + 1, sourceCount);
                }

                var itemCount = sourceItems.Count;
                // totalWithChildren appears in the progress text; progress counters use the number
                // of source items.
                var totalWithChildren = itemCount + totalDescendants;
                context.ReportProgress(5, $"Copying {itemCount} item(s) ({totalWithChildren} total including children)...", 0, itemCount);

                var createdItems = new List<Item>();
                var errors = new List<string>();

                for (int i = 0; i < sourceItems.Count; i++)
                {
                    context.ThrowIfCancellationRequested();

                    var sourceItem = sourceItems[i];
                    var childCount = descendantCounts.TryGetValue(sourceItem.ID.ToString(), out var counted)
                        ? counted
                        : CountDescendantsWithFilter(sourceItem);

                    // Example: 4 sources, i = 1: start (1/4 × 85) + 10 = 31 and end (2/4 × 85) +
                    // 10 = 52; a single source spans 10 to 95.
                    var startProgress = itemCount == 1 ? 10 : (int)(i / (double)itemCount * 85) + 10;
                    // More than 50 counted children adds "(please wait)" to the message.
                    var message = childCount > 50
                        ? $"Copying '{sourceItem.Name}' with {childCount} children (please wait)..."
                        : $"Copying '{sourceItem.Name}' ({childCount} children)...";
                    context.ReportProgress(startProgress, message, i + 1, itemCount);

                    // A target at or below the source is refused for that source.
                    if (IsDescendant(targetParent, sourceItem))
                    {
                        errors.Add($"Cannot copy item '{sourceItem.Name}' to one of its own descendants");
                        continue;
                    }

                    // The operation's Name, or the source name, is made unique under the target.
                    // With several sources and a Name set, the first copy takes the Name if free
                    // and later ones become "Copy of <Name> (1)", "(2)" and so on.
                    var copyName = !string.IsNullOrEmpty(copyItemsOperation.Name)
                        ? CreateUniqueItemName(copyItemsOperation.Name, targetParent)
                        : CreateUniqueItemName(sourceItem.Name, targetParent);

                    try
                    {
                        Item copy;
                        var endProgress = itemCount == 1 ? 95 : (int)((i + 1) / (double)itemCount * 85) + 10;

                        // Trees with more than 20 counted children are copied item by item to
                        // report progress; smaller trees and shallow copies use one CopyTo call.
                        // Of the two paths, only the item-by-item one consults the export filters
                        // while copying.
                        if (copyChildren && childCount > 20)
                        {
                            // Copy large trees item by item to report progress
                            var copiedSoFar = 0;
                            // The tree size passed is 1 + childCount so the root counts toward
                            // progress; copiedSoFar starts at 0 for each source.
                            copy = CopyItemRecursiveWithProgress(sourceItem, targetParent, copyName, context, ref copiedSoFar,
                                1 + childCount, startProgress, endProgress, i + 1, itemCount);
                        }
                        else
                        {
                            // CopyTo with a new ID; its last argument decides whether the children
                            // are copied along.
                            copy = sourceItem.CopyTo(targetParent, copyName, ID.NewID, copyChildren);
                        }

                        if (copy != null)
                        {
                            // ReplaceCopiedItemReferences returns at once when children were not
                            // copied.
                            ReplaceCopiedItemReferences(sourceItem, copy, copyChildren);
                            createdItems.Add(copy);
                            context.ReportProgress(endProgress, $"Copied '{copy.Name}' ({childCount} children)", i + 1, itemCount);
                        }
                        else
                        {
                            errors.Add($"Failed to copy item '{sourceItem.Name}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<EditService>($"Error copying item {sourceItem.ID}: {ex.Message}", ex);
                        errors.Add($"Failed to copy item '{sourceItem.Name}': {ex.Message}");

                        // Track a partial copy so it can be removed by undo
                        var partialCopy = targetParent.Children[copyName];
                        if (partialCopy != null)
                        {
                            createdItems.Add(partialCopy);
                            _traceLog.Info<EditService>($"Partial copy '{partialCopy.Name}' ({partialCopy.ID}) will be tracked for undo");
                        }
                    }
                }

                // Fails when nothing was created and errors exist; if no source resolved and
                // nothing was recorded, it succeeds as "Copy 0 items" with CanUndo false.
                if (createdItems.Count == 0 && errors.Count > 0)
                    return "Failed to copy any items. Errors: " + string.Join("; ", errors);

                if (copyItemsOperation.TargetIndex.HasValue && createdItems.Count > 0)
                {
                    ReorderItems(targetParent, copyItemsOperation.TargetIndex.Value, createdItems);
                }

                // CreatedItemIds is what undo recycles and what CopyItemsAsync turns back into
                // items.
                copyItemsOperation.CreatedItemIds = createdItems.Select(x => x.ID.Guid).ToList();

                // A single source copied into its own parent, as DuplicateItemAsync does, is
                // titled "Duplicate '<name>'"; otherwise "Copy ..." titles are used.
                var isDuplicate = createdItems.Count == 1
                    && copyItemsOperation.SourceItemIds.Count == 1
                    && _db.GetItem(ID.Parse(copyItemsOperation.SourceItemIds[0]))?.ParentID == targetParent.ID;

                if (isDuplicate)
                {
                    copyItemsOperation.Title = $"Duplicate '{createdItems[0].Name}'";
                }
                else if (createdItems.Count == 1)
                {
                    copyItemsOperation.Title = $"Copy '{createdItems[0].Name}' to '{targetParent.Name}'";
                }
                else
                {
                    copyItemsOperation.Title = $"Copy {createdItems.Count} items to '{targetParent.Name}'";
                }

                if (createdItems.Count > 0)
                {
                    copyItemsOperation.Focus = createdItems[0].ID.Guid.ToString();
                }

                var descriptionLines = new List<string>();
                // A single copy's description is its path; several copies give "To:" and
                // "Created:" lines.
                if (createdItems.Count == 1)
                {
                    descriptionLines.Add(createdItems[0].Paths.Path);
                }
                else
                {
                    descriptionLines.Add("To: " + targetParent.Paths.Path);
                    var createdSummary = SummarizeList(createdItems.Select(x => x.Name), 5);
                    if (!string.IsNullOrEmpty(createdSummary))
                    {
                        descriptionLines.Add("Created: " + createdSummary);
                    }
                }

                if (errors.Count > 0)
                {
                    copyItemsOperation.Title += $" ({errors.Count} error(s))";
                    var errorSummary = SummarizeList(errors, 3);
                    if (!string.IsNullOrEmpty(errorSummary))
                    {
                        descriptionLines.Add("Errors: " + errorSummary);
                    }
                }

                copyItemsOperation.Description = string.Join("\n", descriptionLines);
                // CanUndo is false when nothing was created.
                copyItemsOperation.CanUndo = createdItems.Count > 0;

                context.ReportProgress(100, $"Copied {createdItems.Count} item(s)", createdItems.Count, itemCount);

                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Same result as the progress version without counting: every copy goes through one CopyTo
        /// call, so export filters are not consulted and large trees give no per-item progress.
        /// Missing sources are reported as errors.
        /// </summary>
        protected virtual bool ExecuteCopyItemsOperation(CopyItemsOperation copyItemsOperation, bool isRedo, out string error)
        {
            error = null;

            try
            {
                if (copyItemsOperation.SourceItemIds == null || copyItemsOperation.SourceItemIds.Count == 0)
                {
                    error = "At least one source item ID is required";
                    return true;
                }

                var targetParent = _db.GetItem(ID.Parse(copyItemsOperation.TargetParentId));
                if (targetParent == null)
                {
                    error = "Target parent item not found";
                    return true;
                }

                var createdItems = new List<Item>();
                var errors = new List<string>();
                var copyChildren = copyItemsOperation.CopyChildren;

                foreach (var sourceItemId in copyItemsOperation.SourceItemIds)
                {
                    var sourceItem = _db.GetItem(ID.Parse(sourceItemId));
                    if (sourceItem == null)
                    {
                        // Unlike the progress version, a missing source appears in the error list
                        // and in the title's error count.
                        errors.Add($"Source item not found: {sourceItemId}");
                        continue;
                    }

                    if (IsDescendant(targetParent, sourceItem))
                    {
                        errors.Add($"Cannot copy item '{sourceItem.Name}' to one of its own descendants");
                        continue;
                    }

                    var copyName = !string.IsNullOrEmpty(copyItemsOperation.Name)
                        ? CreateUniqueItemName(copyItemsOperation.Name, targetParent)
                        : CreateUniqueItemName(sourceItem.Name, targetParent);

                    try
                    {
                        var copy = sourceItem.CopyTo(targetParent, copyName, ID.NewID, copyChildren);
                        if (copy != null)
                        {
                            // With CopyChildren, references inside the copied subtree are
                            // redirected from the source tree to the copy.
                            ReplaceCopiedItemReferences(sourceItem, copy, copyChildren);
                            createdItems.Add(copy);
                        }
                        else
                        {
                            errors.Add($"Failed to copy item '{sourceItem.Name}'");
                        }
                    }
                    catch (Exception ex)
                    {
                        _traceLog.Error<EditService>($"Error copying item {sourceItem.ID}: {ex.Message}", ex);
                        errors.Add($"Failed to copy item '{sourceItem.Name}': {ex.Message}");

                        // Track a partial copy so it can be removed by undo
                        var partialCopy = targetParent.Children[copyName];
                        if (partialCopy != null)
                        {
                            createdItems.Add(partialCopy);
                            _traceLog.Info<EditService>($"Partial copy '{partialCopy.Name}' ({partialCopy.ID}) will be tracked for undo");
                        }
                    }
                }

                if (createdItems.Count == 0 && errors.Count > 0)
                {
                    error = "Failed to copy any items. Errors: " + string.Join("; ", errors);
                    return true;
                }

                if (copyItemsOperation.TargetIndex.HasValue && createdItems.Count > 0)
                {
                    ReorderItems(targetParent, copyItemsOperation.TargetIndex.Value, createdItems);
                }

                copyItemsOperation.CreatedItemIds = createdItems.Select(x => x.ID.Guid).ToList();

                var isDuplicate = createdItems.Count == 1
                    && copyItemsOperation.SourceItemIds.Count == 1
                    && _db.GetItem(ID.Parse(copyItemsOperation.SourceItemIds[0]))?.ParentID == targetParent.ID;

                if (isDuplicate)
                {
                    copyItemsOperation.Title = $"Duplicate '{createdItems[0].Name}'";
                }
                else if (createdItems.Count == 1)
                {
                    copyItemsOperation.Title = $"Copy '{createdItems[0].Name}' to '{targetParent.Name}'";
                }
                else
                {
                    copyItemsOperation.Title = $"Copy {createdItems.Count} items to '{targetParent.Name}'";
                }

                if (createdItems.Count > 0)
                {
                    copyItemsOperation.Focus = createdItems[0].ID.Guid.ToString();
                }

                var descriptionLines = new List<string>();
                if (createdItems.Count == 1)
                {
                    descriptionLines.Add(createdItems[0].Paths.Path);
                }
                else
                {
                    descriptionLines.Add("To: " + targetParent.Paths.Path);
                    var createdSummary = SummarizeList(createdItems.Select(x => x.Name), 5);
                    if (!string.IsNullOrEmpty(createdSummary))
                    {
                        descriptionLines.Add("Created: " + createdSummary);
                    }
                }

                if (errors.Count > 0)
                {
                    copyItemsOperation.Title += $" ({errors.Count} error(s))";
                    var errorSummary = SummarizeList(errors, 3);
                    if (!string.IsNullOrEmpty(errorSummary))
                    {
                        descriptionLines.Add("Errors: " + errorSummary);
                    }
                }

                copyItemsOperation.Description = string.Join("\n", descriptionLines);
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Imports items from YAML under TargetItem. Root items are re-parented to the target
        /// unless RestoreToOriginalParents is set, then restored through the serializer; each root
        /// yields result entries and created IDs for undo. Returns true on failure with a message:
        /// missing YAML, target, permission or parsed items fail the operation, while per-root
        /// failures do not.
        /// </summary>
        protected virtual bool ExecuteImportItemsOperation(ImportItemsOperation importOp, bool isRedo, out string error)
        {
            error = null;

            try
            {
                if (string.IsNullOrWhiteSpace(importOp.Yaml))
                {
                    error = "No YAML content provided";
                    return true;
                }

                if (importOp.TargetItem == null)
                {
                    error = "No target item specified";
                    return true;
                }

                var targetItem = GetItem(importOp.TargetItem);
                if (targetItem == null)
                {
                    error = "Target item not found";
                    return true;
                }

                // The create permission on the target is checked before the YAML is parsed.
                if (!targetItem.Access.CanCreate())
                {
                    error = "You do not have permission to create items under the target item";
                    return true;
                }

                var serializer = new ItemYamlSerializer();
                // Documents that fail to parse are logged as warnings and skipped; the remaining
                // documents are still imported.
                var parsed = serializer.ParseYamlItems(importOp.Yaml,
                    (docIndex, ex) => _traceLog.Warn<EditService>($"Failed to read YAML item from document {docIndex}: {ex.Message}"));
                var serializedItems = parsed.Items;

                if (serializedItems.Items.Count == 0)
                {
                    error = "No valid items found in YAML";
                    return true;
                }

                // Root items are those whose parent is not part of the YAML
                var rootItems = serializedItems.Items
                    .Where(x => !serializedItems.Items.Any(y => y.Id == x.ParentId))
                    .ToList();

                // Example: parsed items A (parent P outside the YAML), B (parent A) and C (parent
                // Q outside) make A and C the root items.
                var createdItemIds = new List<Guid>();
                var results = new List<ImportItemResult>();

                // Security is enabled for the restore, so the current user's rights apply to the
                // items created.
                using (new SecurityEnabler())
                {
                    foreach (var rootItem in rootItems)
                    {
                        var result = new ImportItemResult
                        {
                            ItemId = rootItem.Id.ToString(),
                            ItemName = rootItem.Name ?? "Unknown",
                            ItemPath = rootItem.Path ?? "Unknown",
                            Success = false
                        };

                        try
                        {
                            // A root whose template does not exist in the target database is
                            // recorded as failed and not restored.
                            var template = targetItem.Database.GetItem(new ID(rootItem.TemplateId));
                            if (template == null)
                            {
                                result.ErrorMessage = $"Template not found: {rootItem.TemplateId}";
                                results.Add(result);
                                continue;
                            }

                            // For each root, every parsed item is cloned into a fresh list, so the
                            // ParentId change for this root does not alter the parsed data used
                            // for the next root.
                            var itemsToRestore = new ItemYamlSerializer.SerializedItems { Items = new List<ItemYamlSerializer.SerializedItem>() };
                            foreach (var source in serializedItems.Items)
                            {
                                // With RestoreToOriginalParents the YAML parents are kept;
                                // otherwise the current root is placed under the target and other
                                // items keep their YAML parents. Example: importing root A under T
                                // gives A.ParentId = T while B.ParentId stays A.
                                var clone = new ItemYamlSerializer.SerializedItem
                                {
                                    Id = source.Id,
                                    Name = source.Name,
                                    TemplateId = source.TemplateId,
                                    ParentId = importOp.RestoreToOriginalParents
                                        ? source.ParentId
                                        : source.Id == rootItem.Id ? targetItem.ID.Guid : source.ParentId,
                                    Path = source.Path,
                                    DatabaseName = source.DatabaseName,
                                    BranchId = source.BranchId
                                };

                                // Shared fields, languages, versions and versioned fields are
                                // copied value by value into the clone.
                                foreach (var sharedField in source.SharedFields)
                                {
                                    clone.SharedFields.Add(new YamlFieldValue { Id = sharedField.Id, Value = sharedField.Value });
                                }

                                foreach (var language in source.Languages)
                                {
                                    var languageCopy = new YamlLanguage { Language = language.Language };
                                    foreach (var version in language.Versions)
                                    {
                                        var versionCopy = new YamlVersion { VersionNumber = version.VersionNumber };
                                        foreach (var versionField in version.Fields)
                                        {
                                            versionCopy.Fields.Add(new YamlFieldValue { Id = versionField.Id, Value = versionField.Value });
                                        }
                                        languageCopy.Versions.Add(versionCopy);
                                    }
                                    clone.Languages.Add(languageCopy);
                                }

                                itemsToRestore.Items.Add(clone);
                            }

                            // RestoreItem receives the full cloned list and the current root's id;
                            // a null result marks the root as failed.
                            var restored = serializer.RestoreItem(itemsToRestore, rootItem.Id, targetItem.Database);
                            if (restored != null)
                            {
                                // After a restore, every cloned entry whose id resolves in the
                                // target database is recorded as created with a success result;
                                // recordedIds keeps one record per id within this root.
                                var recordedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (var restoredEntry in itemsToRestore.Items)
                                {
                                    var entryId = restoredEntry.Id.ToString();
                                    if (recordedIds.Contains(entryId))
                                        continue;

                                    try
                                    {
                                        var restoredItem = targetItem.Database.GetItem(new ID(restoredEntry.Id));
                                        if (restoredItem != null)
                                        {
                                            createdItemIds.Add(restoredEntry.Id);
                                            results.Add(new ImportItemResult
                                            {
                                                ItemId = entryId,
                                                ItemName = restoredItem.Name,
                                                ItemPath = restoredItem.Paths.Path,
                                                Success = true,
                                                CreatedItem = new ItemDescriptor(restoredItem)
                                            });
                                            recordedIds.Add(entryId);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _traceLog.Warn<EditService>($"Could not retrieve restored item {restoredEntry.Id}: {ex.Message}");
                                    }
                                }

                                var rootId = rootItem.Id.ToString();
                                // If the root itself was not found by the id lookup, it is
                                // recorded from the item RestoreItem returned.
                                if (!recordedIds.Contains(rootId))
                                {
                                    createdItemIds.Add(rootItem.Id);
                                    result.Success = true;
                                    result.CreatedItem = new ItemDescriptor(restored);
                                    results.Add(result);
                                }
                            }
                            else
                            {
                                result.ErrorMessage = "Failed to restore item: RestoreItem returned null";
                                results.Add(result);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception for one root is logged and recorded with any inner
                            // message appended, e.g. "Failed to restore item: X (Y)"; the next
                            // root is still processed.
                            _traceLog.Error<EditService>($"Failed to restore item {rootItem.Id}: {ex.Message}", ex);
                            result.ErrorMessage = "Failed to restore item: " + ex.Message;
                            if (ex.InnerException != null)
                            {
                                result.ErrorMessage = result.ErrorMessage + $" ({ex.InnerException.Message})";
                            }
                            results.Add(result);
                        }
                    }
                }

                importOp.CreatedItemIds = createdItemIds;
                // Success and failure counts come from the result entries, which may include
                // several entries per root.
                importOp.SuccessCount = results.Count(r => r.Success);
                importOp.FailureCount = results.Count(r => !r.Success);
                importOp.Results = results;

                // Example titles: "Import 3 item(s)" when nothing failed, "Import 2 item(s), 1
                // failed" otherwise.
                if (importOp.FailureCount == 0)
                {
                    importOp.Title = $"Import {importOp.SuccessCount} item(s)";
                    importOp.Summary = $"Successfully imported {importOp.SuccessCount} item(s)";
                }
                else
                {
                    importOp.Title = $"Import {importOp.SuccessCount} item(s), {importOp.FailureCount} failed";
                    importOp.Summary = $"Imported {importOp.SuccessCount} item(s), {importOp.FailureCount} item(s) failed";
                }

                importOp.Description = "Target: " + targetItem.Paths.Path;
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same import logic with progress: 5 validating, 10 parsing, 15 parsed, 20 to 90 per root,
        /// 100 done. Returns Summary as the error when results exist and all of them failed;
        /// CanUndo reflects whether anything was created. Cancellation propagates; other exceptions
        /// become the message.
        /// </summary>
        protected virtual string ExecuteImportItemsOperationWithProgress(ImportItemsOperation importOp, bool isRedo, LongRunningOperationContext context)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(importOp.Yaml))
                    return "No YAML content provided";

                if (importOp.TargetItem == null)
                    return "No target item specified";

                context.ReportProgress(5, "Validating target item...");

                var targetItem = GetItem(importOp.TargetItem);
                if (targetItem == null)
                    return "Target item not found";

                if (!targetItem.Access.CanCreate())
                    return "You do not have permission to create items under the target item";

                context.ReportProgress(10, "Parsing YAML content...");

                var serializer = new ItemYamlSerializer();
                var parsed = serializer.ParseYamlItems(importOp.Yaml,
                    (docIndex, ex) => _traceLog.Warn<EditService>($"Failed to read YAML item from document {docIndex}: {ex.Message}"));
                var serializedItems = parsed.Items;

                // The message shows the parser's document count, not the number of items parsed.
                context.ReportProgress(15, $"Found {parsed.DocumentCount} item(s) in YAML...");

                if (serializedItems.Items.Count == 0)
                    return "No valid items found in YAML";

                // Root items are those whose parent is not part of the YAML
                var rootItems = serializedItems.Items
                    .Where(x => !serializedItems.Items.Any(y => y.Id == x.ParentId))
                    .ToList();

                var createdItemIds = new List<Guid>();
                var results = new List<ImportItemResult>();
                var rootCount = rootItems.Count;

                context.ReportProgress(20, $"Importing {rootCount} root item(s)...", 0, rootCount);

                using (new SecurityEnabler())
                {
                    for (int i = 0; i < rootItems.Count; i++)
                    {
                        context.ThrowIfCancellationRequested();

                        var rootItem = rootItems[i];
                        // Example: 3 roots, i = 0 gives (1/3 × 70) + 20 = 43; the last root
                        // reports 90.
                        var progress = (int)((i + 1) / (double)rootCount * 70) + 20;
                        context.ReportProgress(progress, $"Importing '{rootItem.Name}'...", i + 1, rootCount);

                        var result = new ImportItemResult
                        {
                            ItemId = rootItem.Id.ToString(),
                            ItemName = rootItem.Name ?? "Unknown",
                            ItemPath = rootItem.Path ?? "Unknown",
                            Success = false
                        };

                        try
                        {
                            var template = targetItem.Database.GetItem(new ID(rootItem.TemplateId));
                            if (template == null)
                            {
                                result.ErrorMessage = $"Template not found: {rootItem.TemplateId}";
                                results.Add(result);
                                continue;
                            }

                            var itemsToRestore = new ItemYamlSerializer.SerializedItems { Items = new List<ItemYamlSerializer.SerializedItem>() };
                            foreach (var source in serializedItems.Items)
                            {
                                // Re-parenting follows the same rule as in the synchronous import:
                                // the current root goes under the target unless
                                // RestoreToOriginalParents is set.
                                var clone = new ItemYamlSerializer.SerializedItem
                                {
                                    Id = source.Id,
                                    Name = source.Name,
                                    TemplateId = source.TemplateId,
                                    ParentId = importOp.RestoreToOriginalParents
                                        ? source.ParentId
                                        : source.Id == rootItem.Id ? targetItem.ID.Guid : source.ParentId,
                                    Path = source.Path,
                                    DatabaseName = source.DatabaseName,
                                    BranchId = source.BranchId
                                };

                                foreach (var sharedField in source.SharedFields)
                                {
                                    clone.SharedFields.Add(new YamlFieldValue { Id = sharedField.Id, Value = sharedField.Value });
                                }

                                foreach (var language in source.Languages)
                                {
                                    var languageCopy = new YamlLanguage { Language = language.Language };
                                    foreach (var version in language.Versions)
                                    {
                                        var versionCopy = new YamlVersion { VersionNumber = version.VersionNumber };
                                        foreach (var versionField in version.Fields)
                                        {
                                            versionCopy.Fields.Add(new YamlFieldValue { Id = versionField.Id, Value = versionField.Value });
                                        }
                                        languageCopy.Versions.Add(versionCopy);
                                    }
                                    clone.Languages.Add(languageCopy);
                                }

                                itemsToRestore.Items.Add(clone);
                            }

                            // The restore and the recording of created items below match the
                            // synchronous import, so both paths fill CreatedItemIds and Results
                            // the same way.
                            var restored = serializer.RestoreItem(itemsToRestore, rootItem.Id, targetItem.Database);
                            if (restored != null)
                            {
                                var recordedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (var restoredEntry in itemsToRestore.Items)
                                {
                                    var entryId = restoredEntry.Id.ToString();
                                    if (recordedIds.Contains(entryId))
                                        continue;

                                    try
                                    {
                                        var restoredItem = targetItem.Database.GetItem(new ID(restoredEntry.Id));
                                        if (restoredItem != null)
                                        {
                                            createdItemIds.Add(restoredEntry.Id);
                                            results.Add(new ImportItemResult
                                            {
                                                ItemId = entryId,
                                                ItemName = restoredItem.Name,
                                                ItemPath = restoredItem.Paths.Path,
                                                Success = true,
                                                CreatedItem = new ItemDescriptor(restoredItem)
                                            });
                                            recordedIds.Add(entryId);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _traceLog.Warn<EditService>($"Could not retrieve restored item {restoredEntry.Id}: {ex.Message}");
                                    }
                                }

                                var rootId = rootItem.Id.ToString();
                                if (!recordedIds.Contains(rootId))
                                {
                                    createdItemIds.Add(rootItem.Id);
                                    result.Success = true;
                                    result.CreatedItem = new ItemDescriptor(restored);
                                    results.Add(result);
                                }
                            }
                            else
                            {
                                result.ErrorMessage = "Failed to restore item: RestoreItem returned null";
                                results.Add(result);
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<EditService>($"Failed to restore item {rootItem.Id}: {ex.Message}", ex);
                            result.ErrorMessage = "Failed to restore item: " + ex.Message;
                            if (ex.InnerException != null)
                            {
                                result.ErrorMessage = result.ErrorMessage + $" ({ex.InnerException.Message})";
                            }
                            results.Add(result);
                        }
                    }
                }

                importOp.CreatedItemIds = createdItemIds;
                importOp.SuccessCount = results.Count(r => r.Success);
                importOp.FailureCount = results.Count(r => !r.Success);
                importOp.Results = results;

                if (importOp.FailureCount == 0)
                {
                    importOp.Title = $"Import {importOp.SuccessCount} item(s)";
                    importOp.Summary = $"Successfully imported {importOp.SuccessCount} item(s)";
                }
                else
                {
                    importOp.Title = $"Import {importOp.SuccessCount} item(s), {importOp.FailureCount} failed";
                    importOp.Summary = $"Imported {importOp.SuccessCount} item(s), {importOp.FailureCount} item(s) failed";
                }

                importOp.Description = "Target: " + targetItem.Paths.Path;
                // CanUndo is false when nothing was created, so a fully failed import offers no
                // undo.
                importOp.CanUndo = createdItemIds.Count > 0;

                context.ReportProgress(100, importOp.Summary, results.Count, results.Count);

                // With successes and failures mixed, the method returns null and the failures are
                // only visible in Results and the title.
                if (importOp.FailureCount > 0 && importOp.SuccessCount == 0)
                    return importOp.Summary;

                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Walks up Parent from potentialDescendant and returns true on reaching ancestor,
        /// including when both are the same item. Example: target /a/b/c and item /a/b visits c,
        /// then b, and returns true. A null argument returns false.
        /// </summary>
        private bool IsDescendant(Item potentialDescendant, Item ancestor)
        {
            if (potentialDescendant == null || ancestor == null)
                return false;

            for (var current = potentialDescendant; current != null; current = current.Parent)
            {
                if (current.ID == ancestor.ID)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts descendants that no filter skips; a skipped child's whole subtree is excluded.
        /// Example: children X with two unskipped children and a skipped Y with five children give
        /// 1 + 2 = 3.
        /// </summary>
        private int CountDescendantsWithFilter(Item item)
        {
            if (item == null)
                return 0;

            var count = 0;
            foreach (Item child in item.Children)
            {
                if (_exportFilters.Any(filter => filter.ShouldSkipItem(child)))
                    continue;

                count += 1 + CountDescendantsWithFilter(child);
            }

            return count;
        }

        /// <summary>
        /// Copies one item without children, then recurses into the source's children with the new
        /// copy as parent and each child's own name, sharing the running counter through ref.
        /// Filtered items return null, so their subtrees are not copied; null results from child
        /// calls are ignored.
        /// </summary>
        private Item CopyItemRecursiveWithProgress(Item sourceItem, Item targetParent, string newName, LongRunningOperationContext context,
            ref int itemsCopiedSoFar, int totalItemsInTree, int progressStart, int progressEnd, int currentItemIndex, int totalSourceItems)
        {
            context.ThrowIfCancellationRequested();

            if (_exportFilters.Any(filter => filter.ShouldSkipItem(sourceItem)))
                return null;

            var copy = sourceItem.CopyTo(targetParent, newName, ID.NewID, false);
            if (copy == null)
                return null;

            itemsCopiedSoFar++;
            var progressRange = progressEnd - progressStart;
            // Example: range 10 to 95, tree size 41, after 20 copies gives 10 + (20/41 × 85) = 10
            // + 41 = 51.
            var progress = progressStart + (int)(itemsCopiedSoFar / (double)totalItemsInTree * progressRange);
            context.ReportProgress(progress, $"Copying item {itemsCopiedSoFar} of {totalItemsInTree}: '{sourceItem.Name}'", currentItemIndex, totalSourceItems);

            foreach (Item child in sourceItem.Children)
            {
                context.ThrowIfCancellationRequested();
                CopyItemRecursiveWithProgress(child, copy, child.Name, context, ref itemsCopiedSoFar, totalItemsInTree,
                    progressStart, progressEnd, currentItemIndex, totalSourceItems);
            }

            return copy;
        }

        /// <summary>
        /// Runs only when children were copied and both items exist. The replacer is initialized
        /// with the source and the copy and applied with a predicate that accepts every field.
        /// </summary>
        private void ReplaceCopiedItemReferences(Item sourceItem, Item copiedItem, bool copyChildren)
        {
            if (!copyChildren || sourceItem == null || copiedItem == null)
                return;

            var replacer = ReferenceReplacer.InitializeReplacer(sourceItem, copiedItem);
            replacer.ReplaceReferencesForAllItems(field => true);
        }

        /// <summary>
        /// Drops blank entries and returns null for a null or empty result. Example: seven names
        /// with maxItems 5 give "A, B, C, D, E (+2 more)"; three names give "A, B, C".
        /// </summary>
        private static string SummarizeList(IEnumerable<string> values, int maxItems = 3)
        {
            if (values == null)
                return null;

            var list = values.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (list.Count == 0)
                return null;

            if (list.Count <= maxItems)
                return string.Join(", ", list);

            return string.Join(", ", list.Take(maxItems)) + $" (+{list.Count - maxItems} more)";
        }

        /// <summary>
        /// Parses a URL-encoded parameter string into a case-insensitive dictionary; null input
        /// parses as empty. Example: "color=blue&amp;Size=2" gives {color: blue, Size: 2}, and
        /// looking up "size" finds 2. Blank keys are skipped, and a repeated key comes back
        /// comma-joined from the collection, e.g. "a=1&amp;a=2" gives "1,2".
        /// </summary>
        private static Dictionary<string, string> ParseRenderingParameters(string parameters)
        {
            var query = HttpUtility.ParseQueryString(parameters ?? string.Empty);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var key in query.AllKeys.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                result[key] = query[key];
            }

            return result;
        }

        /// <summary>
        /// Creates a new version of the supplied item.
        /// </summary>
        /// <param name="itemDescriptor">The item</param>
        public Item CreateVersion(ItemDescriptor itemDescriptor)
        {
            // Adds a version directly, outside the operation system: nothing is stored or
            // broadcast and there is no undo. The edit session context is switched to null for the
            // duration of the call.
            using (new EditSessionContextSwitcher(null))
            {
                var item = GetItem(itemDescriptor);

                var newItem = item.Versions.AddVersion();

                return newItem;
            }
        }

        public async Task<Item> CreateVersionAsync(
            ItemDescriptor itemDescriptor,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            // Adds a version through an AddVersionOperation, so it is stored, broadcast and
            // undoable. callId becomes the operation id, or a new GUID when null. Execute errors
            // are thrown.
            if (itemDescriptor == null) throw new ArgumentNullException(nameof(itemDescriptor));
            if (session == null) throw new ArgumentNullException(nameof(session));

            if (mainItem == null)
            {
                // mainItem defaults to the versioned item; ExecuteAddVersionOperation later
                // replaces MainItem with the new version anyway.
                mainItem = itemDescriptor;
            }

            var operation = new AddVersionOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "add-version",
                User = user ?? session.User,
                MainItem = mainItem,
                Item = itemDescriptor,
                ToolCallId = toolCallId
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to create version: " + error);

            // ItemId and NewVersion are written by ExecuteAddVersionOperation; their absence means
            // the handler did not reach the end of its work.
            if (operation.ItemId == Guid.Empty || operation.NewVersion <= 0)
                throw new Exception("Version was created but could not be resolved (missing itemId/newVersion).");

            // The new version is read in itemDescriptor's language with the recorded version
            // number.
            var created = GetItem(new ItemDescriptor(operation.ItemId, itemDescriptor.Language, operation.NewVersion));
            if (created == null)
                throw new Exception("Version was created but could not be retrieved.");

            return created;
        }

        /// <summary>
        /// Deletes the latest version of the supplied item.
        /// </summary>
        /// <param name="itemDescriptor">The item</param>
        public void DeleteVersion(ItemDescriptor itemDescriptor)
        {
            // Removes the version the descriptor points to, outside the operation system: nothing
            // stored, broadcast or undoable.
            using (new EditSessionContextSwitcher(null))
            {
                var item = GetItem(itemDescriptor);

                item.Versions.RemoveVersion();
            }
        }

        public async Task RemoveVersionAsync(
            ItemDescriptor itemDescriptor,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            // Removes the version through a RemoveVersionOperation so it can be undone from
            // serialized data; Execute errors are thrown and nothing is returned.
            if (itemDescriptor == null) throw new ArgumentNullException(nameof(itemDescriptor));
            if (session == null) throw new ArgumentNullException(nameof(session));

            if (mainItem == null)
            {
                mainItem = itemDescriptor;
            }

            var operation = new RemoveVersionOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "remove-version",
                User = user ?? session.User,
                MainItem = mainItem,
                Item = itemDescriptor,
                ToolCallId = toolCallId
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to delete version: " + error);
        }

        public Item CreateItem(ItemDescriptor parentDescriptor, Guid templateId, string name)
        {
            // Adds a child by template directly, without an operation record; a missing parent
            // throws.
            var parent = GetItem(parentDescriptor);
            if (parent != null)
            {
                var item = parent.Add(name, new TemplateID(ID.Parse(templateId)));
                return item;
            }

            throw new Exception("Could not find parent item");
        }

        public async Task<Item> CreateItemAsync(
            Guid parentId,
            Guid templateId,
            string name,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            Guid? branchId = null,
            Guid? itemId = null)
        {
            // Validation happens before the operation is built, so empty names, missing parents,
            // duplicate names and id collisions are thrown here and do not reach Execute.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Item name is required", nameof(name));

            // The parent is read in the main item's language, "en" without one, with version
            // number 0.
            var parentDescriptor = new ItemDescriptor(parentId, mainItem?.Language ?? "en", 0);
            var parent = GetItem(parentDescriptor);
            if (parent == null)
                throw new Exception($"Parent item not found");

            if (mainItem == null)
            {
                mainItem = new ItemDescriptor(parent);
            }

            // Check for duplicate names under the parent
            var existingItem = parent.Children[name];
            // Names are compared through the parent's Children indexer; an existing child with the
            // same name throws.
            if (existingItem != null)
                throw new Exception($"An item with the name '{name}' already exists under the parent item");

            // Validate that either templateId or branchId is provided
            if (templateId == Guid.Empty && (!branchId.HasValue || branchId.Value == Guid.Empty))
                throw new ArgumentException("Either TemplateId or BranchId must be provided");

            // Check for duplicate item ID if specified
            if (itemId.HasValue && itemId.Value != Guid.Empty)
            {
                var existingById = _db.GetItem(ID.Parse(itemId.Value));
                if (existingById != null)
                    throw new Exception($"An item with ID '{itemId.Value}' already exists");
            }

            // ItemId is Guid.Empty when not given, which selects the branch or template path in
            // ExecuteCreateItemOperation.
            var operation = new CreateItemOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "create-item",
                User = user ?? session?.User,
                MainItem = mainItem,
                ParentId = parentId,
                TemplateId = templateId,
                Name = name,
                ToolCallId = toolCallId,
                BranchId = branchId,
                ItemId = itemId ?? Guid.Empty
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to create item: " + error);

            if (operation.ItemId == Guid.Empty)
                throw new Exception("Failed to create new item - operation did not return item ID");

            // The created item is read in mainItem's language, possibly defaulted to the parent's
            // descriptor, with version number 0.
            var createdItem = GetItem(new ItemDescriptor(operation.ItemId, mainItem.Language, 0));
            if (createdItem == null)
                throw new Exception("Item was created but could not be retrieved");

            return createdItem;
        }

        public async Task<List<Item>> MoveItemsAsync(
            List<Guid> itemIds,
            Guid targetParentId,
            int? targetIndex,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            // Executes a MoveItemsOperation and returns the items that resolve afterwards, in
            // itemIds order. Per-item failures that still let something move do not throw here,
            // because the handler reports an error when nothing moved; they appear in the
            // operation's title and description.
            if (itemIds == null || itemIds.Count == 0)
                throw new ArgumentException("At least one item ID is required", nameof(itemIds));

            // Target parent is read in the main item's language, "en" without one; mainItem then
            // defaults to the target parent.
            var targetParentDescriptor = new ItemDescriptor(targetParentId, mainItem?.Language ?? "en", 0);

            var targetParent = GetItem(targetParentDescriptor);
            if (targetParent == null)
                throw new Exception($"Target parent item not found");

            if (mainItem == null)
            {
                mainItem = new ItemDescriptor(targetParent);
            }

            var operation = new MoveItemsOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "move-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                ItemIds = itemIds,
                TargetParentId = targetParentId,
                TargetIndex = targetIndex,
                ToolCallId = toolCallId
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to move items: " + error);

            // Retrieve the moved items
            var movedItems = new List<Item>();
            foreach (var itemId in itemIds)
            {
                // Moved items are read in mainItem's language with version number 0; ids that no
                // longer resolve are left out.
                var item = GetItem(new ItemDescriptor(itemId, mainItem.Language, 0));
                if (item != null)
                {
                    movedItems.Add(item);
                }
            }

            return movedItems;
        }

        public async Task<List<ItemDescriptor>> DeleteItemsAsync(
            List<Guid> itemIds,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            // Every id must resolve before the operation is built; one missing id throws and
            // nothing is deleted.
            if (itemIds == null || itemIds.Count == 0)
                throw new ArgumentException("At least one item ID is required", nameof(itemIds));

            // Get the first item to use as context for the operation
            var firstItem = _db.GetItem(ID.Parse(itemIds[0]));
            if (firstItem == null)
                throw new Exception($"Item not found: {itemIds[0]}");

            if (mainItem == null)
            {
                // The default main item is the first item's parent, or the item itself when it has
                // no parent.
                var parentItem = firstItem.Parent;
                mainItem = parentItem != null ? new ItemDescriptor(parentItem) : new ItemDescriptor(firstItem);
            }

            // Validate all items exist and build descriptors
            var itemDescriptors = new List<ItemDescriptor>();
            foreach (var itemId in itemIds)
            {
                var item = _db.GetItem(ID.Parse(itemId));
                if (item == null)
                    throw new Exception($"Item not found: {itemId}");
                itemDescriptors.Add(new ItemDescriptor(item));
            }

            var operation = new DeleteItemsOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "delete-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                Items = itemDescriptors,
                ToolCallId = toolCallId
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to delete items: " + error);

            // Returns the descriptors handed to the operation, not the handler's list of deleted
            // items.
            return itemDescriptors;
        }

        /// <summary>
        /// Renames an item.
        /// </summary>
        /// <param name="itemId">The item ID to rename.</param>
        /// <param name="newName">The new name for the item.</param>
        /// <param name="session">The edit session.</param>
        /// <param name="user">The user performing the operation.</param>
        /// <param name="mainItem">The main item descriptor shown in UI (usually the component).</param>
        /// <param name="callId">Optional call ID.</param>
        /// <param name="toolCallId">Optional tool call ID.</param>
        /// <returns>The renamed item.</returns>
        public async Task<Item> RenameItemAsync(
            Guid itemId,
            string newName,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            // A name clash surfaces as an exception with the message "Failed to rename item:
            // Duplicate name".
            if (itemId == Guid.Empty)
                throw new ArgumentException("Item ID is required", nameof(itemId));

            if (string.IsNullOrWhiteSpace(newName))
                throw new ArgumentException("New name is required", nameof(newName));

            if (session == null) throw new ArgumentNullException(nameof(session));

            var item = _db.GetItem(ID.Parse(itemId));
            if (item == null)
                throw new Exception("Item not found");

            if (mainItem == null)
            {
                mainItem = new ItemDescriptor(item);
            }

            var operation = new RenameItemOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "rename-item",
                User = user ?? session?.User,
                MainItem = mainItem,
                NewName = newName,
                ToolCallId = toolCallId,
                ItemId = itemId
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to rename item: " + error);

            // Retrieve the refreshed item
            var renamed = _db.GetItem(ID.Parse(itemId));
            if (renamed == null)
                throw new Exception("Item was renamed but could not be retrieved");

            return renamed;
        }

        /// <summary>
        /// Duplicates an item. This creates a copy with a new ID and places it after the source item.
        /// </summary>
        /// <param name="sourceItemId">The item ID to duplicate.</param>
        /// <param name="name">The name for the duplicated item. If null or empty, the source item name is used.</param>
        /// <param name="session">The edit session.</param>
        /// <param name="user">The user performing the operation.</param>
        /// <param name="mainItem">The main item descriptor shown in UI (usually the component).</param>
        /// <param name="callId">Optional call ID.</param>
        /// <param name="toolCallId">Optional tool call ID.</param>
        /// <returns>The duplicated item.</returns>
        public async Task<Item> DuplicateItemAsync(
            Guid sourceItemId,
            string name,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null)
        {
            // Copies the source into its own parent right after it. Example: source at index 2
            // among its siblings gives targetIndex 3. With name null the source name is made
            // unique, giving "Copy of <name> (1)" or the next free number.
            var sourceItem = _db.GetItem(ID.Parse(sourceItemId));
            if (sourceItem == null)
                throw new Exception("Source item not found");

            // Get parent and find source position
            var parent = sourceItem.Parent;
            if (parent == null)
                throw new Exception("Source item has no parent");

            int sourceIndex = parent.Children.ToList().FindIndex(x => x.ID == sourceItem.ID);
            // The index is computed before the copy is made, so it refers to the sibling order at
            // that moment.
            int targetIndex = sourceIndex + 1;

            // Use CopyItemsAsync which handles duplication
            var copiedItems = await CopyItemsAsync(
                new List<Guid> { sourceItemId },
                parent.ID.Guid,
                targetIndex,
                session,
                user,
                mainItem ?? new ItemDescriptor(sourceItem),
                callId,
                toolCallId,
                name,
                true
            );

            // An empty result means no copy was created; the error count in the title is not
            // available here.
            if (copiedItems.Count == 0)
                throw new Exception("Failed to duplicate item");

            return copiedItems[0];
        }

        public async Task<List<Item>> CopyItemsAsync(
            List<Guid> sourceItemIds,
            Guid targetParentId,
            int? targetIndex,
            EditSession session,
            User user,
            ItemDescriptor mainItem,
            string callId = null,
            string toolCallId = null,
            string name = null,
            bool copyChildren = true)
        {
            // Builds a CopyItemsOperation with the given index, name and CopyChildren, executes it
            // and reads the items back from CreatedItemIds.
            if (sourceItemIds == null || sourceItemIds.Count == 0)
                throw new ArgumentException("At least one source item ID is required", nameof(sourceItemIds));

            // The target is read by ID only; mainItem defaults to it.
            var targetParent = _db.GetItem(ID.Parse(targetParentId));
            if (targetParent == null)
                throw new Exception("Target parent item not found");

            if (mainItem == null)
            {
                mainItem = new ItemDescriptor(targetParent);
            }

            var operation = new CopyItemsOperation
            {
                Id = callId ?? Guid.NewGuid().ToString(),
                Type = "copy-items",
                User = user ?? session?.User,
                MainItem = mainItem,
                SourceItemIds = sourceItemIds,
                TargetParentId = targetParentId,
                TargetIndex = targetIndex,
                ToolCallId = toolCallId,
                Name = name,
                CopyChildren = copyChildren
            };

            string error = await Execute(operation, session);
            if (!string.IsNullOrEmpty(error))
                throw new Exception("Failed to copy items: " + error);

            // Retrieve the copied items
            var copiedItems = new List<Item>();
            // CreatedItemIds may include partial copies recorded after a failed copy, so the
            // returned list can contain such items.
            if (operation.CreatedItemIds != null)
            {
                foreach (var createdItemId in operation.CreatedItemIds)
                {
                    var item = _db.GetItem(ID.Parse(createdItemId));
                    if (item != null)
                    {
                        copiedItems.Add(item);
                    }
                }
            }

            return copiedItems;
        }

        /// <summary>
        /// Executes a Sitecore workflow command on an item.
        /// </summary>
        /// <param name="itemDescriptor">Item descriptor.</param>
        /// <param name="commandId">Workflow command id (command item GUID).</param>
        /// <param name="comment">Optional comment.</param>
        /// <returns>Workflow execution result.</returns>
        public WorkflowResult ExecuteWorkflowCommand(ItemDescriptor itemDescriptor, string commandId, string comment)
        {
            // Returns null when the item or its workflow is missing, before the command id is
            // validated. A missing, invalid or unavailable command throws; the message lists the
            // commands available in the current state.
            var item = GetItem(itemDescriptor);
            if (item == null)
                return null;

            var workflow = GetWorkflow(item);
            if (workflow == null)
                return null;

            if (string.IsNullOrWhiteSpace(commandId))
                throw new ArgumentException("Workflow command id is required.", nameof(commandId));

            if (!ID.TryParse(commandId, out var parsedCommandId))
                throw new ArgumentException($"Invalid workflow command id '{commandId}'.", nameof(commandId));

            var state = workflow.GetState(item);
            if (state == null)
                throw new InvalidOperationException($"Could not determine current workflow state for item '{item.Paths.FullPath}' ({item.ID}).");

            // A null command list from the workflow is treated as empty, so the error message
            // shows "(none)".
            var commands = workflow.GetCommands(state.StateID) ?? Array.Empty<WorkflowCommand>();
            // Command ids are compared as parsed IDs, so braced or unbraced GUID strings and
            // letter case do not matter.
            var selectedCommand = commands.FirstOrDefault(c => ID.TryParse(c.CommandID, out var commandIdValue) && commandIdValue == parsedCommandId);
            if (selectedCommand == null)
            {
                var available = commands.Length == 0
                    ? "(none)"
                    : string.Join(", ", commands.Select(c => $"{c.DisplayName} ({c.CommandID})"));

                throw new InvalidOperationException(
                    $"Workflow command '{parsedCommandId}' is not available in current state '{state.DisplayName}' for item '{item.Paths.FullPath}' ({item.ID}). Available commands: {available}");
            }

            try
            {
                // The command runs with the comment, or an empty string, along with false and an
                // empty argument array; failures are logged with item, command and state, then
                // rethrown.
                return workflow.Execute(selectedCommand.CommandID, item, comment ?? string.Empty, false, Array.Empty<object>());
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditService>($"Error executing workflow command '{selectedCommand.DisplayName}' ({selectedCommand.CommandID}) for item '{item.Paths.FullPath}' ({item.ID}) in state '{state.DisplayName}'.", ex);
                throw;
            }
        }

        public IWorkflow GetWorkflow(Item item)
        {
            // Returns null for a null item or a database without a workflow provider; otherwise
            // the provider's result.
            if (item == null)
            {
                return null;
            }
            var workflowProvider = item.Database.WorkflowProvider;
            if (workflowProvider == null)
            {
                return null;
            }
            // Get the workflow for this item.
            var workflow = workflowProvider.GetWorkflow(item);

            return workflow;
        }

        public List<ItemDescriptor> DeleteItems(ItemDescriptor[] itemDescriptors, bool hardDelete = false)
        {
            // Resolves each descriptor, skips missing ones and deletes the rest, returning the
            // descriptors actually deleted. An exception from one delete stops the loop and
            // propagates.
            var deleted = new List<ItemDescriptor>();
            foreach (var descriptor in itemDescriptors)
            {
                Item item = GetItem(descriptor);
                if (item != null)
                {
                    DeleteItem(item, hardDelete);
                    deleted.Add(descriptor);
                }
            }
            return deleted;
        }

        private static void DeleteItem(Item item, bool hardDelete)
        {
            // hardDelete removes the item with Delete; otherwise Recycle sends it to the recycle
            // bin.
            if (hardDelete)
            {
                item.Delete();
            }
            else
                item.Recycle();
        }

        public List<ItemReferenceInfo> GetItemReferences(ItemDescriptor[] itemDescriptors)
        {
            // A null array counts as empty and unresolvable descriptors are dropped; the resolved
            // items and the value 50 go to the link query.
            var items = (itemDescriptors ?? []).Select(GetItem)
                .Where(item => item != null)
                .ToList();

            return _linkDatabaseQueryService.GetItemReferrers(items, 50);
        }

        /// <summary>
        /// Runs an AI field action. requestAction must parse as the ID of an item on
        /// AiGeneratorTemplateId; otherwise the method returns null. It resolves a profile and
        /// model, builds the prompt from the action item's Prompt field, starts an autonomous
        /// agent, polls for up to two minutes, reports through the callback and closes the agent in
        /// finally.
        /// </summary>
        public async Task<object> ExecuteFieldAction(ItemDescriptor itemDescriptor, string requestFieldId, ItemDescriptor pageItemDescriptor, string requestAction, string selectedText, Dictionary<string, string> parameters, Action<EditorAiResponse> callback, EditSession session)
        {
            var item = GetItem(itemDescriptor);
            // The field is looked up by the requestFieldId string on the item from itemDescriptor.
            var field = item.Fields[requestFieldId];

            if (ID.TryParse(requestAction, out var id))
            {
                var actionItem = _db.GetItem(id);

                if (actionItem != null)
                {
                    if (actionItem.TemplateID == Ids.AiGeneratorTemplateId)
                    {
                        // Get agent profile from the action item's Agent Profile field
                        AgentProfile profile = null;
                        // The "Agent Profile" field holds a profile id; an empty or unparsable
                        // value, or an unknown profile, falls back to the default profile.
                        var profileField = actionItem["Agent Profile"];
                        if (!string.IsNullOrEmpty(profileField) && ID.TryParse(profileField, out var profileId))
                        {
                            profile = AiHelper.GetAgentProfile(profileId.ToGuid());
                        }
                        
                        if (profile == null)
                        {
                            profile = AiHelper.GetDefaultAgentProfile();
                        }
                        
                        if (profile == null)
                        {
                            _traceLog.Error<EditService>("Could not find AI profile for field generation");
                            return new EditorAiResponse { State = "Error", ErrorMessage = "Could not find AI profile for field generation" };
                        }
                        
                        var modelItem = profile.GetModelItem();
                        if (modelItem == null)
                        {
                            _traceLog.Error<EditService>("Could not find model in agent profile");
                            return new EditorAiResponse { State = "Error", ErrorMessage = "Could not find model in agent profile" };
                        }
                        
                        // A model item that cannot be turned into an AiModel ends with an error
                        // response before any agent starts.
                        AiModel aiModel = AiModel.FromItem(modelItem);
                        if (aiModel == null)
                        {
                            _traceLog.Error<EditService>("Could not create AI model from profile");
                            return new EditorAiResponse { State = "Error", ErrorMessage = "Could not create AI model from profile" };
                        }
                        
                        // Replace tokens in prompt template
                        var promptText = ReplaceTokens(actionItem["Prompt"], field, parameters);
                        
                        // Create agent context
                        var agentId = Guid.NewGuid();
                        // The context is shared with the run request below; pageItemDescriptor.Id
                        // must parse as a GUID for the AgentItemDescriptor.
                        var executionContext = new AgentExecutionContext
                        {
                            SessionId = session.SessionId,
                            Mode = "autonomous",
                            ModelId = modelItem?.ID.ToString(),
                            UserId = session.User?.Name,
                            UserDisplayName = session.User?.Name,
                            Deterministic = false,
                            Seed = null,
                            Context = new AgentContextData
                            {
                                SelectedText = selectedText,
                                CurrentItemId = pageItemDescriptor.Id,
                                Items = new List<AgentItemDescriptor>
                                {
                                    new AgentItemDescriptor(Guid.Parse(pageItemDescriptor.Id), pageItemDescriptor.Language, pageItemDescriptor.Version)
                                },
                                Field = new AgentFieldContext
                                {
                                    Item = itemDescriptor,
                                    FieldId = field.ID.Guid.ToString(),
                                    FieldName = field.Name,
                                    FieldType = field.TypeKey
                                }
                            }
                        };
                        
                        // Create initial message from prompt text
                        // Include field edit instructions so the agent knows the field ID and item ID
                        var fieldInstructions = $"Edit the field '{field.Name}' on item '{item.Name}' (componentId/datasourceItemId: {itemDescriptor.Id}, language: {item.Language.Name}). ";
                        // The prompt starts with instructions naming field, item, language and
                        // page id, then optional selected text, then the token-replaced Prompt.
                        fieldInstructions += $"IMPORTANT: The page ID is {pageItemDescriptor.Id} (see 'CURRENTLY LOADED ITEM' in context). Do NOT confuse the componentId/datasourceItemId with the pageId! ";
                        if (!string.IsNullOrWhiteSpace(selectedText))
                        {
                            fieldInstructions += $"The user has selected this text: \"{selectedText}\". ";
                        }
                        var fullPrompt = $"{fieldInstructions}{promptText}";
                        
                        // Create agent request
                        var runRequest = new RunAgentRequest
                        {
                            AgentId = agentId,
                            SessionId = session.SessionId,
                            ProfileId = profile.Id,
                            Message = fullPrompt,
                            Mode = "autonomous",
                            ModelId = modelItem?.ID.ToString(),
                            UserId = session.User?.Name,
                            UserDisplayName = session.User?.Name,
                            Context = executionContext.Context,
                            SkipInteractiveInstructions = true,
                            Name = $"Field Action: {field.Name}"
                        };
                        
                        // Run agent
                        var runResponse = await _agentOrchestrator.RunAgentAsync(runRequest, System.Threading.CancellationToken.None);
                        
                        // A start-up Error status aborts with its message; other statuses continue
                        // to polling.
                        if (runResponse.Status == AgentExecutionStatus.Error)
                        {
                            _traceLog.Error<EditService>("Failed to start agent for field action: " + runResponse.Message);
                            return new EditorAiResponse 
                            { 
                                State = "Error", 
                                ErrorMessage = runResponse.Message ?? "Failed to start agent" 
                            };
                        }
                        
                        try
                        {
                            // Poll for agent completion
                            var pollTimeout = DateTime.UtcNow.AddMinutes(2);
                            AgentExecution execution = null;
                            
                            // Polls every 500 ms until the execution reaches Completed, Error or
                            // Cancelled or two minutes pass; after a timeout execution holds the
                            // last non-final state or null.
                            while (DateTime.UtcNow < pollTimeout)
                            {
                                execution = _agentOrchestrator.GetAgentExecution(agentId);
                                if (execution != null && 
                                    (execution.Status == AgentExecutionStatus.Completed || 
                                     execution.Status == AgentExecutionStatus.Error ||
                                     execution.Status == AgentExecutionStatus.Cancelled))
                                {
                                    break;
                                }
                                
                                await Task.Delay(500);
                            }
                            
                            // Call callback when done
                            if (callback != null)
                            {
                                // Completed maps to "finished", Error to "Error" with
                                // execution.Error or a fallback text, Cancelled to "cancelled",
                                // and any other status, including a timeout, to "finished".
                                var finalResponse = new EditorAiResponse
                                {
                                    State = execution?.Status == AgentExecutionStatus.Completed ? "finished" : 
                                            execution?.Status == AgentExecutionStatus.Error ? "Error" : 
                                            execution?.Status == AgentExecutionStatus.Cancelled ? "cancelled" : "finished",
                                    ErrorMessage = execution?.Status == AgentExecutionStatus.Error ? execution.Error ?? "Agent execution failed" : null
                                };
                                callback(finalResponse);
                                // Without a callback the try block ends without returning, the
                                // agent is closed in finally and the method returns null at its
                                // end.
                                return finalResponse;
                            }
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<EditService>($"Error during field action execution: {ex.Message}", ex);
                            return new EditorAiResponse { State = "Error", ErrorMessage = ex.Message };
                        }
                        finally
                        {
                            // Always close the agent
                            try
                            {
                                // A failure to close is logged and does not replace the response
                                // already chosen.
                                await _agentOrchestrator.CloseAgentAsync(agentId, "Field action completed", session.User?.Name);
                            }
                            catch (Exception ex)
                            {
                                _traceLog.Error<EditService>($"Failed to close agent {agentId} after field action: {ex.Message}", ex);
                            }
                        }
                    }
                }
            }

            return null;
        }

        public (Item[] items, string database) GetLookupSources(Item item, Guid fieldId)
        {
            // Resolves the items a lookup-style field offers and the database name the UI uses as
            // a prefix. A null item gives no items and "master"; a missing field gives no items
            // and the item's database name.
            if (item == null)
                return (Array.Empty<Item>(), "master");

            var field = item.Fields[new ID(fieldId)];
            if (field == null)
                return (Array.Empty<Item>(), item.Database?.Name ?? "master");

            var source = field.Source ?? string.Empty;
            // Source parsing prefers DataSource, then StartSearchLocation, then the whole source.
            // Example: "DataSource=/sitecore/content/Lists&DatabaseName=web" gives dataSource
            // "/sitecore/content/Lists" and database "web".
            var dataSource = StringUtil.ExtractParameter("DataSource", source).Trim();

            if (string.IsNullOrEmpty(dataSource))
            {
                dataSource = StringUtil.ExtractParameter("StartSearchLocation", source).Trim();
            }

            if (string.IsNullOrEmpty(dataSource))
            {
                dataSource = source;
            }

            var items = LookupSources.GetItems(item, dataSource) ?? Array.Empty<Item>();

            // Extract DatabaseName from field source to determine the target database
            var databaseName = StringUtil.ExtractParameter("DatabaseName", source).Trim();
            var database = string.IsNullOrEmpty(databaseName) ? null : Database.GetDatabase(databaseName);

            // Try to get database from items if not explicitly specified
            if (database == null)
            {
                // Without a DatabaseName, the first returned item's database is used, or else the
                // field item's database.
                database = items.Length > 0 ? items[0].Database : item.Database;
            }

            return (items, database?.Name ?? "master"); // Return database name so UI can construct item ID as {databaseName}:{itemId}
        }

        public LockFieldResult LockField(ItemDescriptor itemDescriptor, Guid fieldId, Guid sessionId)
        {
            // The requesting session must exist. Its own locks are released first, so the new
            // attempt replaces whatever field it locked before. A lock held by a disconnected
            // session is released and acquisition retried once. FieldLock is set on success, and
            // session state is broadcast whatever the outcome.
            var session = _editSessions.GetSessionIfExists(sessionId);
            if (session == null) throw new Exception("Unknown session");

            ReleaseFieldLocks(sessionId);
            
            // Retry lock acquisition with increasing backoff in case of temporary deadlocks
            EditOperationSqlStore.LockAcquisitionResult acquisitionResult = null;
            const int maxRetries = 5;
            
            // Up to five attempts with sleeps of 50, 100, 150 and 200 ms between them; the filter
            // excludes the fifth attempt, so a deadlock there propagates, as does any other SQL
            // error on the first try.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    acquisitionResult = _store.TryAcquireLock(itemDescriptor, fieldId, sessionId);
                    break; // Success, exit retry loop
                }
                catch (System.Data.SqlClient.SqlException sqlEx) when (sqlEx.Number == 1205 && attempt < maxRetries)
                {
                    // SQL Error 1205 is deadlock - retry with backoff
                    System.Threading.Thread.Sleep(50 * attempt);
                    continue;
                }
            }

            // A refusal that names a holder triggers the stale-lock check; a refusal without a
            // holder skips straight to the result.
            if (!acquisitionResult.LockAcquired && acquisitionResult.LockHolderSessionId.HasValue)
            {
                // Check if the holder session still exists
                var existingSession = _editSessions.GetConnectedSessionIfExists(acquisitionResult.LockHolderSessionId.Value);
                
                if (existingSession == null)
                {
                    // Stale lock - release orphaned locks from dead session
                    ReleaseFieldLocks(acquisitionResult.LockHolderSessionId.Value);
                    // Retry acquisition after releasing orphaned locks
                    acquisitionResult = _store.TryAcquireLock(itemDescriptor, fieldId, sessionId);
                    
                    if (!acquisitionResult.LockAcquired && acquisitionResult.LockHolderSessionId.HasValue)
                    {
                        existingSession = _editSessions.GetConnectedSessionIfExists(acquisitionResult.LockHolderSessionId.Value);
                    }
                }
                
                // If we still haven't acquired after cleanup, return informative error
                if (existingSession != null)
                {
                    // The error names the connected holder's user, e.g. "Field is locked by jdoe".
                    return new LockFieldResult { Success = false, Error = $"Field is locked by {existingSession.User.Name}" };
                }
            }

            if (acquisitionResult.LockAcquired)
            {
                // The lock is recorded on the session object so later session broadcasts can show
                // which field it holds.
                session.FieldLock = new FieldLock
                {
                    FieldId = fieldId,
                    Item = itemDescriptor
                };
            }

            // Sessions are broadcast for the requesting user, isolated or not according to the
            // settings.
            _editSessions.BroadcastSessions(session.User.Name, _ixrovikSettings.IsolateSessions());

            // A refusal with no connected holder after cleanup returns Success false without an
            // Error text.
            return new LockFieldResult { Success = acquisitionResult.LockAcquired };
        }

        /// <summary>
        /// Lock a field for an agent execution (without a user session)
        /// This prevents conflicts when multiple agents try to edit the same item
        /// </summary>
        public LockFieldResult LockFieldForAgent(ItemDescriptor itemDescriptor, Guid fieldId, Guid lockId, Guid currentUserSessionId)
        {
            // Release any field locks held by this lockId (in case this is a retry)
            ReleaseFieldLocks(lockId);

            // Retry lock acquisition with increasing backoff in case of temporary deadlocks
            EditOperationSqlStore.LockAcquisitionResult acquisitionResult = null;
            // Same retry policy as LockField, with lockId as the lock holder and no user session
            // involved.
            const int maxRetries = 5;
            
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Try to acquire lock directly using the lockId as the lock holder
                    acquisitionResult = _store.TryAcquireLock(itemDescriptor, fieldId, lockId);
                    break; // Success, exit retry loop
                }
                catch (System.Data.SqlClient.SqlException sqlEx) when (sqlEx.Number == 1205 && attempt < maxRetries)
                {
                    // SQL Error 1205 is deadlock - retry with backoff
                    System.Threading.Thread.Sleep(50 * attempt);
                    continue;
                }
            }

            if (!acquisitionResult.LockAcquired && acquisitionResult.LockHolderSessionId.HasValue)
            {
                // If the current user's session holds the lock, that session's locks are released
                // and the agent retries, so the agent takes over a field the user is holding.
                var lockHolderSessionId = acquisitionResult.LockHolderSessionId.Value;
                
                // Check if the current user holds the lock - if so, release it and retry
                if (lockHolderSessionId == currentUserSessionId)
                {
                    ReleaseFieldLocks(currentUserSessionId);
                    acquisitionResult = _store.TryAcquireLock(itemDescriptor, fieldId, lockId);
                    if (acquisitionResult.LockAcquired)
                    {
                        return new LockFieldResult { Success = true };
                    }
                }

                // Check if the holder session still exists
                var existingSession = _editSessions.GetConnectedSessionIfExists(lockHolderSessionId);
                
                if (existingSession == null)
                {
                    // Stale lock - release orphaned locks from dead session
                    ReleaseFieldLocks(lockHolderSessionId);
                    // Retry acquisition after releasing orphaned locks
                    acquisitionResult = _store.TryAcquireLock(itemDescriptor, fieldId, lockId);
                    
                    if (!acquisitionResult.LockAcquired && acquisitionResult.LockHolderSessionId.HasValue)
                    {
                        existingSession = _editSessions.GetConnectedSessionIfExists(acquisitionResult.LockHolderSessionId.Value);
                    }
                }
                
                // If we still have a named holder, return informative error
                if (existingSession != null)
                {
                    // A connected holder other than the user is named in the error, as in
                    // LockField.
                    return new LockFieldResult { Success = false, Error = $"Field is locked by {existingSession.User.Name}" };
                }
                
                // Lock held by another agent
                if (!acquisitionResult.LockAcquired)
                {
                    // A holder with no connected session after cleanup is reported as another
                    // agent.
                    return new LockFieldResult { Success = false, Error = "Field is locked by another agent" };
                }
            }

            // Reached when the first attempt succeeded or the store reported no holder; no session
            // FieldLock is set and nothing is broadcast for agents.
            return new LockFieldResult { Success = acquisitionResult.LockAcquired };
        }

        public void ReleaseFieldLocks(Guid sessionId)
        {
            // Removes the locks the store holds under this id, whether it is a session id or an
            // agent lock id.
            _store.ReleaseLocks(sessionId);
        }

        public bool Lock(ItemDescriptor itemDescriptor)
        {
            // Item-level locking through Helper.GetItem, separate from the field locks in the
            // store. Returns false for a missing item or when the item reports it cannot be
            // locked.
            var item = Helper.GetItem(itemDescriptor);
            if (item == null)
                return false;

            if (item.Locking.CanLock())
            {
                item.Locking.Lock();
                return true;
            }

            return false;
        }

        public void Unlock(ItemDescriptor itemDescriptor)
        {
            // A missing item is ignored; the item is unlocked when it reports HasLock.
            var item = Helper.GetItem(itemDescriptor);
            if (item == null)
                return;

            if (item.Locking.HasLock())
            {
                item.Locking.Unlock();
            }
        }

        public (IList<ComponentType>, bool) GetPlaceholderSettings(Item pageItem, string placeholderKey)
        {
            // Returns the placeholder's insert options and whether it is editable. Without a
            // provider the result is an empty list and false.
            var provider = _componentsProviderFactory.GetProviderForPageItem(pageItem);
            if (provider == null)
            {
                return (new List<ComponentType>(), false);
            }

            var placeholderSettings = provider.GetPlaceholderSettings(placeholderKey);

            if (placeholderSettings == null)
            {
                // Treat settings not being present at all as "editable".
                // Placeholders that aren't editable are either not defined, or explicitly defined as uneditable.
                return (provider.GetInsertOptions(placeholderKey) ?? [], true);
            }

            // With settings present, editability comes from IsEditable and insert options are
            // returned as the provider gives them.
            return (provider.GetInsertOptions(placeholderKey), placeholderSettings.IsEditable);
        }

        /// <summary>
        /// Places items at index among targetItem's children, first moving items from elsewhere
        /// under it, then writes __Sortorder for every child as 0, 100, 200 and so on in the final
        /// order. If the target itself is in the list, nothing happens.
        /// </summary>
        public void ReorderItems(Item targetItem, int index, List<Item> items)
        {
            // Do not move item inside itself
            if (items.Any(i => i.ID == targetItem.ID))
                return;

            var childrenList = targetItem.Children.ToList();
            var originalChildren = childrenList.ToList();

            int adjustedIndex = index;
            var offset = 0;
            // Items already under the target that sit before index shift the index down by one
            // each, because they are removed from the list before insertion. Example: children [A,
            // B, C, D], moving A to index 3 gives offset 1 and adjusted index 2; removing A leaves
            // [B, C, D], and insertion gives [B, C, A, D].
            foreach (var item in items)
            {
                if (item.Parent.ID == targetItem.ID)
                {
                    var originalIdx = originalChildren.FindIndex(x => x.ID == item.ID);
                    if (originalIdx < index) offset++;
                }
            }

            adjustedIndex = index - offset;
            // The index is clamped at 0; an index beyond the number of remaining children makes
            // InsertRange throw.
            if (adjustedIndex < 0) adjustedIndex = 0;

            foreach (var item in items)
            {
                if (item.Parent.ID != targetItem.ID)
                {
                    // Items from other parents are moved under the target before the children are
                    // read again.
                    item.MoveTo(targetItem);
                }
            }

            var currentChildren = targetItem.Children.ToList();

            foreach (var moved in items)
            {
                currentChildren = currentChildren.Where(x => x.ID != moved.ID).ToList();
            }

            // The items are inserted in list order at the adjusted position.
            currentChildren.InsertRange(adjustedIndex, items);

            // Sync __Sortorder values with Index
            for (var i = 0; i < currentChildren.Count; i++)
            {
                // Example: four children in final order receive sort order values 0, 100, 200 and
                // 300.
                var item = currentChildren[i];
                if (item == null)
                    continue;

                // Try to use the identified language version; if it has no versions,
                // fall back to any other language version that has versions.
                var versionItem = item;
                if (versionItem.Versions.Count == 0)
                {
                    // When this language has no version, another language version with versions is
                    // used so the sort order is written without creating a version.
                    versionItem = Utils.ItemUtils.GetLanguageVersions(item)
                                               .FirstOrDefault() ?? item;
                }

                if (versionItem.Versions.Count == 0)
                {
                    _traceLog.Warn<EditService>(
                        $"Skipping __Sortorder update for '{item.Paths.FullPath}' (ID: {item.ID}) because it has no versions in any language; updating sort order would implicitly create a version.");
                    continue;
                }

                try
                {
                    using (new SmartEditContext(versionItem, true, validateName: true))
                    {
                        versionItem[FieldIDs.Sortorder] = (i * 100).ToString();
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is logged as a warning and the remaining children are still
                    // updated.
                    _traceLog.Warn<EditService>($"Failed updating __Sortorder for '{versionItem?.Paths?.FullPath}' (ID: {versionItem?.ID}): {ex.Message}");
                }
            }
        }

        public Item DuplicateItem(Item targetItem, Item item, string name)
        {
            // Copies item into targetItem with the given name and places the copy right after the
            // source. Example: source at index 1 gives index 2. No operation record is written and
            // the name is used as given.
            int sourceIndex = targetItem.Children.ToList().FindIndex(x => x.ID == item.ID);
            var copy = item.CopyTo(targetItem, name);
            ReorderItems(targetItem, sourceIndex + 1, new List<Item>() { copy });
            return copy;
        }

        public List<Item> CopyItems(Item targetItem, int index, List<Item> items)
        {
            // Returns an empty ItemList when the target is among the items. Copies get unique
            // names; a negative index leaves them where CopyTo placed them.
            if (items.Any(i => i.ID == targetItem.ID))
                return new ItemList();

            var copyResults = items.Select(x => CreateCopy(x, targetItem)).ToList();

            if (index >= 0)
                ReorderItems(targetItem, index, copyResults);

            return copyResults;
        }

        private Item CreateCopy(Item item, Item targetItem)
        {
            // The copy takes the source name, or "Copy of <name> (n)" when the name is taken under
            // the target.
            var uniqueCopyName = CreateUniqueItemName(item.Name, targetItem);
            return item.CopyTo(targetItem, uniqueCopyName);
        }

        private string CreateUniqueItemName(string originalName, Item targetItem)
        {
            // Names are compared with ordinal, case-sensitive equality, so "hero" does not clash
            // with "Hero".
            if (targetItem.Children.All(c => c.Name != originalName))
                return originalName;

            string baseName = $"Copy of {originalName}";

            // Example: children "Hero", "Copy of Hero (1)" and "Copy of Hero (3)" give "Copy of
            // Hero (4)"; a free name is returned unchanged.
            var pattern = new Regex($@"^{Regex.Escape(baseName)} \((\d+)\)$", RegexOptions.Compiled);

            int maxNumber = targetItem.Children
                .Select(child =>
                {
                    var match = pattern.Match(child.Name);
                    // Names that do not match count as 0, so a plain "Copy of Hero" without a
                    // number does not raise the maximum and the next copy is "(1)".
                    return match.Success && int.TryParse(match.Groups[1].Value, out var num) ? num : 0;
                })
                .DefaultIfEmpty(0)
                .Max();

            int nextNumber = maxNumber + 1;

            return $"{baseName} ({nextNumber})";
        }

        public User GetUser()
        {
            // Returns the user as reported by the session registry.
            return _editSessions.GetUser();
        }

        private string ReplaceTokens(string text, Field field, Dictionary<string, string> parameters)
        {
            // Replaces "{name}" tokens: built-ins fieldValue, parentId, itemId, itemName and
            // fieldName, then caller parameters, which override built-ins with the same key.
            // Example: "Shorten {fieldValue}" with value "Long text" gives "Shorten Long text".
            // Replacement runs token by token, so a substituted value that contains another token
            // pattern can be replaced by a later token.
            if (string.IsNullOrEmpty(text))
                return text;

            var tokens = new Dictionary<string, string>
            {
                { "fieldValue", field?.Value ?? string.Empty },
                { "parentId", field?.Item?.ParentID?.Guid.ToString() ?? string.Empty },
                { "itemId", field?.Item?.ID?.Guid.ToString() ?? string.Empty },
                { "itemName", field?.Item?.Name ?? string.Empty },
                { "fieldName", field?.Name ?? string.Empty }
            };
            
            // Add custom parameters
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    tokens[kvp.Key] = kvp.Value ?? string.Empty;
                }
            }

            var result = text;
            foreach (var token in tokens)
            {
                result = result.Replace($"{{{token.Key}}}", token.Value);
            }

            return result;
        }

        /// <summary>
        /// Gets components provider settings for the specified page item
        /// </summary>
        /// <param name="page">The page item</param>
        /// <returns>Components provider settings or null if no provider found</returns>
        public ComponentsProviderSettings GetComponentsProviderSettings(Item page)
        {
            // Returns null when no provider exists for the page; otherwise the provider's own
            // settings.
            var provider = _componentsProviderFactory.GetProviderForPageItem(page);
            if (provider == null)
                return null;

            return provider.GetComponentsProviderSettings();
        }

        protected virtual bool ExecuteAddVersionOperation(AddVersionOperation addVersionOperation, bool isRedo, out string error)
        {
            // Adds a version to the descriptor's item. ItemId and NewVersion let
            // CreateVersionAsync fetch it and Undo remove that version number. On redo another
            // version is added and its number replaces NewVersion. MainItem becomes the new
            // version.
            error = null;
            try
            {
                var item = GetItem(addVersionOperation.Item);
                if (item == null)
                {
                    error = "Item not found";
                    return true;
                }

                // The version number before the add is used for the log line.
                var beforeVersion = item.Version?.Number ?? 0;
                var newItem = item.Versions.AddVersion();

                _traceLog.Info<EditService>(
                    $"[AddVersion] user={addVersionOperation?.User?.Name ?? "unknown"} sessionId={addVersionOperation?.SessionId.ToString() ?? "unknown"} " +
                    $"item='{item.Paths?.FullPath}' id={item.ID} lang={item.Language?.Name} before={beforeVersion} after={newItem?.Version?.Number}");

                addVersionOperation.ItemId = item.ID.Guid;
                addVersionOperation.NewVersion = newItem.Version.Number;
                addVersionOperation.Title = $"Add version {newItem.Version.Number} to {item.Name}";
                addVersionOperation.Description = item.Paths.Path;
                addVersionOperation.Focus = item.ID.Guid.ToString(); // Focus is for UI
                addVersionOperation.MainItem = new ItemDescriptor(newItem);
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        protected virtual bool ExecuteRemoveVersionOperation(RemoveVersionOperation removeVersionOperation, bool isRedo, out string error)
        {
            // Removes the version the descriptor points to. On the first run the item with its
            // children is serialized and stored as JSON in SerializedVersionData; redo keeps that
            // data. ItemId and Version record what was removed.
            error = null;

            try
            {
                var item = GetItem(removeVersionOperation.Item);
                if (item == null)
                {
                    error = "Item not found";
                    return true;
                }

                // Serialize the version before deleting it
                if (!isRedo)
                {
                    var serializer = new ItemYamlSerializer();
                    var serialized = serializer.SerializeItem(item, includeChildren: true);
                    removeVersionOperation.SerializedVersionData = JsonConvert.SerializeObject(serialized);
                }

                // Store actual version info for later restoration
                removeVersionOperation.ItemId = item.ID.Guid;
                removeVersionOperation.Version = item.Version.Number;
                removeVersionOperation.Title = $"Remove version {item.Version.Number} from {item.Name}";
                removeVersionOperation.Description = item.Paths.Path;

                // The version is removed after all values needed for undo and display have been
                // recorded.
                item.Versions.RemoveVersion();
            }
            catch (Exception e)
            {
                error = e.Message;
                return true;
            }

            return false;
        }

        public async Task<(EditOperation operation, string error)> Undo(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // Reverses a stored operation after checking that it exists, belongs to the caller's
            // session unless allowCrossSession is set, and is not already undone. On success it is
            // marked undone, stored and broadcast; type-specific errors return before that. Types
            // without a case return unchanged and without an error.
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
                return (null, "Operation not found");

            if (!allowCrossSession && operation.SessionId != session.SessionId)
                return (null, "You can only undo operations from your own session");

            if (operation.Undone)
                return (null, "Operation already undone");

            // Pages are what we undo, so needs to be valid at this point
            var pageItem = GetItem(operation.MainItem);

            IComponentsProvider componentsProvider = null;
            using (new TrackEditOperationDisabler())
            {
                switch (operation)
                {
                    case RenameItemOperation renameItemOperation:

                        // The item is read in the main item's language and version, as during
                        // execution.
                        var itemToRename = GetItem(renameItemOperation, renameItemOperation.ItemId);

                        if (itemToRename == null)
                            return (renameItemOperation, "Item not found");

                        try
                        {
                            using (new SmartEditContext(itemToRename, true, validateName: true))
                            {
                                itemToRename.Name = renameItemOperation.OldName;
                            }
                        }
                        catch (DuplicateItemNameException)
                        {
                            // A name clash during undo, e.g. another item took the old name
                            // meanwhile, returns this message and leaves the operation not undone.
                            string error = "Duplicate item name";

                            return (renameItemOperation, error);
                        }
                        catch (Exception e)
                        {
                            var error = e.Message;
                            return (renameItemOperation, error);
                        }
                        break;

                    case EditFieldOperation editOperation:

                        var item = GetItem(new ItemDescriptor(editOperation.ItemId,
                            editOperation.MainItem.Language, editOperation.MainItem.Version));
                        
                        if (item == null)
                            return (editOperation, $"Item not found (ID: {editOperation.ItemId}, Language: {editOperation.MainItem.Language}, Version: {editOperation.MainItem.Version}). The item or version may not exist.");
                        
                        if (item.Versions.Count == 0)
                            return (editOperation, $"Cannot undo field edit on '{item.Paths.FullPath}' (ID: {item.ID}) in language '{item.Language.Name}' because it has no versions. Create a version first.");

                        // Undo requires FieldId; an operation that carries only FieldName gives
                        // "FieldId missing".
                        var fieldId = editOperation.FieldId != Guid.Empty ? new ID(editOperation.FieldId) : ID.Null;
                        if (fieldId == ID.Null)
                            return (editOperation, "FieldId missing");

                        var field = item.Fields[fieldId];
                        if (field == null)
                            return (editOperation, $"Field not found (FieldId: {fieldId}) on item '{item.Paths.FullPath}'.");
                        
                        // Only populate cached fields after successful validation
                        editOperation.ItemName = item.Name;
                        editOperation.FieldName = field.Name;
                        editOperation.FieldType = field.TypeKey;

                        using (new TrackEditOperationDisabler())
                        {
                            using (new SmartEditContext(item, true, validateName: true))
                            {
                                // OldValue is written back directly; unlike execution there is no
                                // Reset branch for a null value.
                                item[fieldId] = editOperation.OldValue;
                            }
                        }
                        break;

                    case AddComponentOperation addItemOperation:

                        componentsProvider = componentsProvider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);

                        // Deletes the component recorded in ComponentId by
                        // ExecuteAddComponentOperation.
                        await componentsProvider.DeleteComponent(addItemOperation.ComponentId);
                        break;

                    case DuplicateComponentsOperation duplicateComponentsOperation:

                        componentsProvider = componentsProvider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                        // Deletes the duplicates listed in ComponentIds.
                        foreach (var componentId in duplicateComponentsOperation.ComponentIds)
                        {
                            await componentsProvider.DeleteComponent(componentId);
                        }
                        break;

                    case MoveComponentsOperation moveComponentsOperation:

                        componentsProvider = componentsProvider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                        // Positions are restored in recorded order, paired with ComponentIds by
                        // index. Example: "main:2" moves the component back to placeholder "main"
                        // at index 2.
                        for (var index = 0; index < moveComponentsOperation.PreviousComponentPositions.Count; index++)
                        {
                            var previous = moveComponentsOperation.PreviousComponentPositions[index];
                            var previousData = previous.Split(':');
                            await componentsProvider.MoveComponent(moveComponentsOperation.ComponentIds[index], previousData[0], int.Parse(previousData[1]));
                        }
                        break;

                    case LinkComponentOperation linkItemOperation:

                        componentsProvider = componentsProvider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                        await componentsProvider.DeleteComponent(linkItemOperation.ComponentId);
                        break;

                    case RemoveComponentsOperation removeComponentsOperation:

                        componentsProvider = componentsProvider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                        // Components that still exist are skipped; the others are rebuilt from
                        // RestoreData, which must hold an entry for each removed id.
                        foreach (var componentId in removeComponentsOperation.ComponentIds)
                        {
                            var component = componentsProvider.GetComponent(componentId);
                            if (component != null)
                                continue;

                            await componentsProvider.RestoreComponent(componentId, removeComponentsOperation.RestoreData[componentId]);
                        }
                        break;

                    case ConvertToSharedOperation convertToSharedOperation:
                        // Move the datasource item back to its original parent
                        if (convertToSharedOperation.DatasourceItemId == default ||
                            convertToSharedOperation.OriginalParentId == default) 
                            break;

                        // Both ids were recorded on the first conversion; if either item is gone,
                        // the case ends without an error.
                        var datasourceItem = _db.GetItem(ID.Parse(convertToSharedOperation.DatasourceItemId));
                        var originalParent = _db.GetItem(ID.Parse(convertToSharedOperation.OriginalParentId));

                        if (datasourceItem != null && originalParent != null)
                        {
                            // The move back runs with security disabled, so the user's rights on
                            // the original parent are not checked.
                            using (new SecurityDisabler())
                            {
                                datasourceItem.MoveTo(originalParent);
                            }
                        }
                        break;

                    case UpdateRenderingParametersOperation updateRenderingParametersOperation:

                        componentsProvider = componentsProvider ?? _componentsProviderFactory.GetProviderForPageItem(pageItem);
                        // PreviousParameters holds the values from before the first execution,
                        // null for keys that did not exist then.
                        await componentsProvider.UpdateRenderingParameters(
                            updateRenderingParametersOperation.ComponentId,
                            updateRenderingParametersOperation.PreviousParameters ?? new Dictionary<string, string>());
                        break;

                    case ChangeTemplateOperation changeTemplateOperation:
                        var itemToChangeTemplate = GetItem(changeTemplateOperation, changeTemplateOperation.ItemId);

                        // The template is reverted when the item and the old template exist;
                        // otherwise the case ends without an error and the operation is still
                        // marked undone.
                        if (itemToChangeTemplate != null && changeTemplateOperation.OldTemplateId != default)
                        {
                            var oldTemplate = _db.GetItem(ID.Parse(changeTemplateOperation.OldTemplateId));
                            if (oldTemplate != null)
                            {
                                using (new SmartEditContext(itemToChangeTemplate, true, validateName: true))
                                {
                                    itemToChangeTemplate.ChangeTemplate(new TemplateItem(oldTemplate));
                                }
                            }
                        }
                        break;

                    case CreateItemOperation createItemOperation:
                        // For create item operation, delete the created item
                        if (!string.IsNullOrEmpty(createItemOperation.CreatedItemId))
                        {
                            var createdItem = _db.GetItem(ID.Parse(createItemOperation.CreatedItemId));
                            if (createdItem != null)
                            {
                                // The created item is recycled rather than deleted.
                                createdItem.Recycle();
                            }
                        }
                        break;

                    case DeleteItemsOperation deleteItemsOperation:
                        // For delete item operation, restore items
                        if (!string.IsNullOrEmpty(deleteItemsOperation.SerializedItems))
                        {
                            var serializer = new ItemYamlSerializer();

                            // Deleted items come back from the YAML captured before deletion;
                            // without YAML this case does nothing and the operation is still
                            // marked undone.
                            serializer.DeserializeItems(deleteItemsOperation.SerializedItems);
                        }
                        break;

                    case AddVersionOperation addVersionOperation:
                        // For add version, remove the created version
                        if (addVersionOperation.NewVersion > 0)
                        {
                            // Reads the item at the recorded NewVersion in Item's language and
                            // removes that version.
                            var itemToRemoveVersion = _db.GetItem(
                                ID.Parse(addVersionOperation.Item.Id),
                                Language.Parse(addVersionOperation.Item.Language),
                                Version.Parse(addVersionOperation.NewVersion));
                            
                            if (itemToRemoveVersion != null)
                            {
                                itemToRemoveVersion.Versions.RemoveVersion();
                            }
                        }
                        break;

                    case RemoveVersionOperation removeVersionOperation:
                        // For remove version, restore the version using the serialized version data
                        if (!string.IsNullOrEmpty(removeVersionOperation.SerializedVersionData))
                        {
                            var serializer = new ItemYamlSerializer();

                            // The stored version data is passed to DeserializeItems to restore the
                            // item.
                            serializer.DeserializeItems(removeVersionOperation.SerializedVersionData);
                        }
                        break;

                    case MoveItemsOperation moveItemsOperation:
                        // For move items, move them back to their original parent
                        if (moveItemsOperation.OriginalParentIds != null && moveItemsOperation.ItemIds != null)
                        {
                            // Items already under their recorded parent are skipped; move failures
                            // are logged and undo continues and is marked done.
                            foreach (var itemId in moveItemsOperation.ItemIds)
                            {
                                if (moveItemsOperation.OriginalParentIds.TryGetValue(itemId, out var originalParentId))
                                {
                                    var itemToRestore = _db.GetItem(ID.Parse(itemId));
                                    if (itemToRestore != null)
                                    {
                                        var originalParentItem = _db.GetItem(ID.Parse(originalParentId));
                                        if (originalParentItem != null)
                                        {
                                            // Only move if it's actually in a different parent
                                            if (itemToRestore.ParentID != originalParentItem.ID)
                                            {
                                                try
                                                {
                                                    itemToRestore.MoveTo(originalParentItem);
                                                }
                                                catch (Exception ex)
                                                {
                                                    _traceLog.Error<EditService>($"Error undoing move for item {itemId}: {ex.Message}", ex);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case CopyItemsOperation copyItemsOperation:
                        // For copy items, delete the copied items
                        if (copyItemsOperation.CreatedItemIds != null)
                        {
                            // Copies, including partial ones recorded after failures, are
                            // recycled.
                            foreach (var createdItemId in copyItemsOperation.CreatedItemIds)
                            {
                                var copiedItem = _db.GetItem(ID.Parse(createdItemId));
                                if (copiedItem != null)
                                {
                                    copiedItem.Recycle();
                                }
                            }
                        }
                        break;

                    case ImportItemsOperation importItemsOperation:
                        // For import items, delete the created items
                        if (importItemsOperation.CreatedItemIds != null)
                        {
                            foreach (var createdItemId in importItemsOperation.CreatedItemIds)
                            {
                                // Imported items are recycled by the ids recorded during import.
                                var importedItem = _db.GetItem(ID.Parse(createdItemId));
                                if (importedItem != null)
                                {
                                    importedItem.Recycle();
                                }
                            }
                        }
                        break;

                    default:
                        // Types without a case, such as publish and synchronize, return here
                        // without being marked undone.
                        return (operation, null);
                }
            }

            // These writes and the broadcast happen after the TrackEditOperationDisabler scope has
            // ended.
            operation.Undone = true;
            operation.UndoDate = DateTime.UtcNow;
            _store.UpdateEditOperation(operation);

            BroadcastEditOp(operation);

            return (operation, null);
        }

        public async Task<(EditOperation operation, string error)> Redo(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // Re-runs an undone operation through Execute with isRedo and persist set. The undo
            // flags are cleared first, so BroadcastEditOp inside Execute treats it as live. The
            // record is written after Execute whether or not Execute returned an error.
            var op = _store.GetEditOperation(editOperationId);
            if (op == null)
                return (null, "Operation not found");

            if (!allowCrossSession && op.SessionId != session.SessionId)
                return (null, "You can only redo operations from your own session");

            if (!op.Undone)
                return (null, "Cannot redo - operation is not undone");

            // The operation is read from the store a second time before its flags are cleared.
            op = _store.GetEditOperation(op.Id);
            op.Undone = false;
            op.UndoDate = null;

            // With isRedo set, Execute keeps the original date and the non-field branch executes
            // even though a stored record exists.
            var error = await Execute(op, session, true, true);

            _store.UpdateEditOperation(op);

            return (op, error);
        }

        public (EditOperation operation, string error) UndoInBackground(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // First, fetch metadata quickly
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
                return (null, "Operation not found");

            if (!allowCrossSession && operation.SessionId != session.SessionId)
                return (null, "You can only undo operations from your own session");

            if (operation.Undone)
                return (null, "Operation already undone");

            // Check if long-running executor is available
            if (_longRunningExecutor == null)
            {
                // No executor - execute synchronously
                return Undo(session, editOperationId, allowCrossSession).Result;
            }

            // Mark operation as executing in database immediately
            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting undo...";
            _store.UpdateEditOperation(operation);

            // Broadcast to UI that undo is starting
            BroadcastUndoStarted(operation, session);

            // Run the undo in the background
            _ = Task.Run(async () =>
            {
                try
                {
                    // Progress reports go to OnUndoProgress; the token is CancellationToken.None,
                    // so the handlers' cancellation checks do not fire from it.
                    var context = new LongRunningOperationContext(
                        progress => OnUndoProgress(operation, session, progress),
                        CancellationToken.None
                    );

                    // The default path of DoUndoWithProgress calls Undo, which reloads the
                    // operation from the store; that copy is not marked undone yet, so it
                    // proceeds, and its undo state is copied back onto this instance.
                    var error = await DoUndoWithProgress(operation, session, context);

                    if (string.IsNullOrEmpty(error))
                    {
                        // Success marks the operation undone with date, completion time and 100%
                        // before storing and broadcasting.
                        operation.Undone = true;
                        operation.UndoDate = DateTime.UtcNow;
                        operation.ExecutionStatus = "completed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.Progress = 100;
                        operation.StatusMessage = "Undo completed";
                        _store.UpdateEditOperation(operation);
                        BroadcastUndoCompleted(operation, session);
                    }
                    else
                    {
                        // Failure leaves Undone unchanged and records the error message and
                        // completion time.
                        operation.ExecutionStatus = "failed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.ErrorMessage = error;
                        operation.StatusMessage = "Undo failed";
                        _store.UpdateEditOperation(operation);
                        BroadcastUndoFailed(operation, session, error);
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<EditService>($"Error during background undo of {editOperationId}: {ex.Message}", ex);
                    operation.ExecutionStatus = "failed";
                    operation.ExecutionCompleted = DateTime.UtcNow;
                    operation.ErrorMessage = ex.Message;
                    operation.StatusMessage = "Undo failed";
                    _store.UpdateEditOperation(operation);
                    BroadcastUndoFailed(operation, session, ex.Message);
                }
            });

            return (operation, null); // Return immediately with the operation
        }

        public (EditOperation operation, string error) RedoInBackground(EditSession session, string editOperationId, bool allowCrossSession = false)
        {
            // First, fetch metadata quickly
            var operation = _store.GetEditOperation(editOperationId);
            if (operation == null)
                return (null, "Operation not found");

            if (!allowCrossSession && operation.SessionId != session.SessionId)
                return (null, "You can only redo operations from your own session");

            if (!operation.Undone)
                return (null, "Cannot redo - operation is not undone");

            // Check if long-running executor is available
            if (_longRunningExecutor == null)
            {
                // No executor - execute synchronously
                return Redo(session, editOperationId, allowCrossSession).Result;
            }

            // Mark operation as executing in database immediately
            operation.Undone = false;
            operation.UndoDate = null;
            operation.ExecutionStatus = "executing";
            operation.ExecutionStarted = DateTime.UtcNow;
            operation.Progress = 0;
            operation.StatusMessage = "Starting redo...";
            _store.UpdateEditOperation(operation);

            // Broadcast to UI that redo is starting
            BroadcastRedoStarted(operation, session);

            // Run the redo in the background
            _ = Task.Run(async () =>
            {
                try
                {
                    // Progress reports go to OnRedoProgress with CancellationToken.None.
                    var context = new LongRunningOperationContext(
                        progress => OnRedoProgress(operation, session, progress),
                        CancellationToken.None
                    );

                    var error = await DoRedoWithProgress(operation, session, context);

                    if (string.IsNullOrEmpty(error))
                    {
                        // Success keeps Undone false and records completion, 100% and the status
                        // message.
                        operation.ExecutionStatus = "completed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.Progress = 100;
                        operation.StatusMessage = "Redo completed";
                        _store.UpdateEditOperation(operation);
                        BroadcastRedoCompleted(operation, session);
                    }
                    else
                    {
                        operation.Undone = true;
                        operation.ExecutionStatus = "failed";
                        operation.ExecutionCompleted = DateTime.UtcNow;
                        operation.ErrorMessage = error;
                        operation.StatusMessage = "Redo failed";
                        _store.UpdateEditOperation(operation);
                        BroadcastRedoFailed(operation, session, error);
                    }
                }
                catch (Exception ex)
                {
                    _traceLog.Error<EditService>($"Error during background redo of {editOperationId}: {ex.Message}", ex);
                    operation.Undone = true;
                    operation.ExecutionStatus = "failed";
                    operation.ExecutionCompleted = DateTime.UtcNow;
                    operation.ErrorMessage = ex.Message;
                    operation.StatusMessage = "Redo failed";
                    _store.UpdateEditOperation(operation);
                    BroadcastRedoFailed(operation, session, ex.Message);
                }
            });

            return (operation, null); // Return immediately with the operation
        }

        private void OnUndoProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            // The in-memory operation is updated on every report; the store is written when the
            // percentage is a multiple of 10 or equals 100. Example: 35 updates only the
            // websocket, 40 also writes the record.
            operation.Progress = progress.Percentage;
            operation.StatusMessage = progress.Message;

            if (progress.Percentage % 10 == 0 || progress.Percentage == 100)
            {
                _store.UpdateEditOperation(operation);
            }

            // Progress is sent to the session's user on every report.
            Websockets.SendMessageToUser("operation:progress", new OperationProgressPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Progress = progress.Percentage,
                StatusMessage = progress.Message,
                CurrentItem = progress.CurrentItem,
                TotalItems = progress.TotalItems
            }, session.User.Name);
        }

        private void OnRedoProgress(EditOperation operation, EditSession session, OperationProgress progress)
        {
            // Same handling as OnUndoProgress for redo reports: store writes at multiples of 10
            // and at 100, websocket on every report.
            operation.Progress = progress.Percentage;
            operation.StatusMessage = progress.Message;

            if (progress.Percentage % 10 == 0 || progress.Percentage == 100)
            {
                _store.UpdateEditOperation(operation);
            }

            Websockets.SendMessageToUser("operation:progress", new OperationProgressPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Progress = progress.Percentage,
                StatusMessage = progress.Message,
                CurrentItem = progress.CurrentItem,
                TotalItems = progress.TotalItems
            }, session.User.Name);
        }

        private void BroadcastUndoStarted(EditOperation operation, EditSession session)
        {
            // Sent to the session's user only, with the title prefixed "Undoing: ".
            Websockets.SendMessageToUser("operation:started", new OperationStartedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = $"Undoing: {operation.Title}",
                MainItem = operation.MainItem,
                ExecutionStatus = "executing",
                Progress = 0,
                StatusMessage = "Starting undo...",
                ExecutionStarted = operation.ExecutionStarted
            }, session.User.Name);
        }

        private void BroadcastUndoCompleted(EditOperation operation, EditSession session)
        {
            // The completed message to the session's user marks the operation undone and redoable.
            Websockets.SendMessageToUser("operation:completed", new OperationCompletedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                Description = operation.Description,
                MainItem = operation.MainItem,
                ExecutionStatus = "completed",
                Progress = 100,
                StatusMessage = "Undo completed",
                ExecutionCompleted = operation.ExecutionCompleted,
                CanUndo = false,
                CanRedo = true,
                Undone = true
            }, session.User.Name);

            // Also broadcast to everyone with read access to update their UI
            BroadcastEditOp(operation);
        }

        private void BroadcastUndoFailed(EditOperation operation, EditSession session, string error)
        {
            // Failures go to the session's user only; no BroadcastEditOp follows, so other users
            // are not notified.
            Websockets.SendMessageToUser("operation:failed", new OperationFailedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                ExecutionStatus = "failed",
                ErrorMessage = error,
                StatusMessage = "Undo failed",
                ExecutionCompleted = operation.ExecutionCompleted
            }, session.User.Name);
        }

        private void BroadcastRedoStarted(EditOperation operation, EditSession session)
        {
            // Sent to the session's user only, with the title prefixed "Redoing: ".
            Websockets.SendMessageToUser("operation:started", new OperationStartedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = $"Redoing: {operation.Title}",
                MainItem = operation.MainItem,
                ExecutionStatus = "executing",
                Progress = 0,
                StatusMessage = "Starting redo...",
                ExecutionStarted = operation.ExecutionStarted
            }, session.User.Name);
        }

        private void BroadcastRedoCompleted(EditOperation operation, EditSession session)
        {
            // The completed message marks the operation undoable and not redoable.
            Websockets.SendMessageToUser("operation:completed", new OperationCompletedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                Description = operation.Description,
                MainItem = operation.MainItem,
                ExecutionStatus = "completed",
                Progress = 100,
                StatusMessage = "Redo completed",
                ExecutionCompleted = operation.ExecutionCompleted,
                CanUndo = true,
                CanRedo = false,
                Undone = false
            }, session.User.Name);

            // Also broadcast to everyone with read access to update their UI
            BroadcastEditOp(operation);
        }

        private void BroadcastRedoFailed(EditOperation operation, EditSession session, string error)
        {
            // Failures go to the session's user only, as for undo.
            Websockets.SendMessageToUser("operation:failed", new OperationFailedPayload
            {
                OperationId = operation.Id,
                SessionId = operation.SessionId,
                Type = operation.Type,
                Title = operation.Title,
                ExecutionStatus = "failed",
                ErrorMessage = error,
                StatusMessage = "Redo failed",
                ExecutionCompleted = operation.ExecutionCompleted
            }, session.User.Name);
        }

        /// <summary>
        /// Executes undo logic with progress reporting for long-running operations
        /// </summary>
        private async Task<string> DoUndoWithProgress(EditOperation operation, EditSession session, LongRunningOperationContext context)
        {
            // Delete, import, copy and move get progress-reporting undo; other types go through
            // Undo with allowCrossSession true because the session was checked before the work was
            // queued.
            using (new TrackEditOperationDisabler())
            {
                switch (operation)
                {
                    case DeleteItemsOperation deleteItemsOperation:
                        return UndoDeleteItemsWithProgress(deleteItemsOperation, context);

                    case ImportItemsOperation importItemsOperation:
                        return UndoImportItemsWithProgress(importItemsOperation, context);

                    case CopyItemsOperation copyItemsOperation:
                        return UndoCopyItemsWithProgress(copyItemsOperation, context);

                    case MoveItemsOperation moveItemsOperation:
                        return UndoMoveItemsWithProgress(moveItemsOperation, context);

                    default:
                        // For non-long-running operations, use the standard undo
                        context.ReportProgress(50, "Processing...");
                        // On success Undo has already stored and broadcast the operation; its undo
                        // state is copied onto the instance the background task holds.
                        var (op, error) = await Undo(session, operation.Id, allowCrossSession: true);
                        if (error != null) return error;

                        // Update the operation with the undone state
                        operation.Undone = op.Undone;
                        operation.UndoDate = op.UndoDate;
                        return null;
                }
            }
        }

        /// <summary>
        /// Executes redo logic with progress reporting for long-running operations
        /// </summary>
        private async Task<string> DoRedoWithProgress(EditOperation operation, EditSession session, LongRunningOperationContext context)
        {
            // Moves reuse the progress execute with isRedo true; other types call DoExecute
            // directly, bypassing Execute's status and broadcast steps, which RedoInBackground
            // handles itself.
            using (new TrackEditOperationDisabler())
            {
                switch (operation)
                {
                    case DeleteItemsOperation deleteItemsOperation:
                        return RedoDeleteItemsWithProgress(deleteItemsOperation, context);

                    case ImportItemsOperation importItemsOperation:
                        return RedoImportItemsWithProgress(importItemsOperation, context);

                    case CopyItemsOperation copyItemsOperation:
                        return RedoCopyItemsWithProgress(copyItemsOperation, context);

                    case MoveItemsOperation moveItemsOperation:
                        return ExecuteMoveItemsOperationWithProgress(moveItemsOperation, true, context);

                    default:
                        // For non-long-running operations, use standard redo
                        context.ReportProgress(50, "Processing...");
                        return await DoExecute(operation, true);
                }
            }
        }

        /// <summary>
        /// Undo delete items with progress reporting
        /// </summary>
        private string UndoDeleteItemsWithProgress(DeleteItemsOperation operation, LongRunningOperationContext context)
        {
            // Requires YAML captured before deletion and returns an error without it, whereas the
            // synchronous Undo skips silently. Progress goes 10 while parsing, 20 while restoring,
            // 20 to 95 per restored item, then 100.
            if (string.IsNullOrEmpty(operation.SerializedItems))
            {
                return "Cannot undo: no serialized item data available";
            }

            context.ReportProgress(10, "Parsing serialized items...");

            try
            {
                var serializer = new ItemYamlSerializer();

                // Parse to get item count estimate
                var itemCount = CountItemsInYaml(operation.SerializedItems);
                context.ReportProgress(20, $"Restoring {itemCount} item(s)...");

                // Use a progress-reporting approach by parsing and then restoring
                var progressReporter = new DeserializeProgressReporter(context, 20, 95, itemCount);

                // Deserialize with progress callback
                serializer.DeserializeItems(operation.SerializedItems, progressReporter.ReportItem);

                context.ReportProgress(100, "Items restored");
                return null; // Success
            }
            catch (Exception ex)
            {
                _traceLog.Error<EditService>($"Error undoing delete: {ex.Message}", ex);
                return $"Failed to restore items: {ex.Message}";
            }
        }

        /// <summary>
        /// Undo import items with progress reporting
        /// </summary>
        private string UndoImportItemsWithProgress(ImportItemsOperation operation, LongRunningOperationContext context)
        {
            // Recycles imported items in recorded order; missing items are skipped without error
            // and failures are collected. Example: 4 items, i = 0 gives (1/4 × 90) + 5 = 27.
            if (operation.CreatedItemIds == null || operation.CreatedItemIds.Count == 0)
            {
                context.ReportProgress(100, "Nothing to undo");
                return null;
            }

            var totalItems = operation.CreatedItemIds.Count;
            context.ReportProgress(5, $"Deleting {totalItems} imported item(s)...");

            var errors = new List<string>();

            for (int i = 0; i < totalItems; i++)
            {
                context.ThrowIfCancellationRequested();

                var createdItemId = operation.CreatedItemIds[i];
                var progress = (int)((i + 1) / (double)totalItems * 90) + 5;

                var importedItem = _db.GetItem(ID.Parse(createdItemId));
                if (importedItem != null)
                {
                    context.ReportProgress(progress, $"Deleting '{importedItem.Name}'...", i + 1, totalItems);

                    try
                    {
                        importedItem.Recycle();
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Failed to delete '{importedItem.Name}': {ex.Message}");
                    }
                }
            }

            context.ReportProgress(100, "Import undone");
            return errors.Count > 0 ? string.Join("; ", errors) : null;
        }

        /// <summary>
        /// Undo copy items with progress reporting
        /// </summary>
        private string UndoCopyItemsWithProgress(CopyItemsOperation operation, LongRunningOperationContext context)
        {
            // Same shape as the import undo, recycling the copies recorded in CreatedItemIds.
            if (operation.CreatedItemIds == null || operation.CreatedItemIds.Count == 0)
            {
                context.ReportProgress(100, "Nothing to undo");
                return null;
            }

            var totalItems = operation.CreatedItemIds.Count;
            context.ReportProgress(5, $"Deleting {totalItems} copied item(s)...");

            var errors = new List<string>();

            for (int i = 0; i < totalItems; i++)
            {
                context.ThrowIfCancellationRequested();

                var createdItemId = operation.CreatedItemIds[i];
                var progress = (int)((i + 1) / (double)totalItems * 90) + 5;

                var copiedItem = _db.GetItem(ID.Parse(createdItemId));
                if (copiedItem != null)
                {
                    context.ReportProgress(progress, $"Deleting '{copiedItem.Name}'...", i + 1, totalItems);

                    try
                    {
                        copiedItem.Recycle();
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Failed to delete '{copiedItem.Name}': {ex.Message}");
                    }
                }
            }

            context.ReportProgress(100, "Copy undone");
            return errors.Count > 0 ? string.Join("; ", errors) : null;
        }

        /// <summary>
        /// Undo move items with progress reporting
        /// </summary>
        private string UndoMoveItemsWithProgress(MoveItemsOperation operation, LongRunningOperationContext context)
        {
            // Requires both the item list and the parent map; items without a recorded parent are
            // skipped.
            if (operation.OriginalParentIds == null || operation.ItemIds == null)
            {
                return "Cannot undo: no original parent information available";
            }

            var totalItems = operation.ItemIds.Count;
            context.ReportProgress(5, $"Restoring {totalItems} item(s) to original locations...");

            var errors = new List<string>();

            for (int i = 0; i < totalItems; i++)
            {
                context.ThrowIfCancellationRequested();

                var itemId = operation.ItemIds[i];
                var progress = (int)((i + 1) / (double)totalItems * 90) + 5;

                if (operation.OriginalParentIds.TryGetValue(itemId, out var originalParentId))
                {
                    var itemToRestore = _db.GetItem(ID.Parse(itemId));
                    if (itemToRestore != null)
                    {
                        context.ReportProgress(progress, $"Moving '{itemToRestore.Name}' back...", i + 1, totalItems);

                        var originalParent = _db.GetItem(ID.Parse(originalParentId));
                        // Items already under their original parent are not moved, and a missing
                        // parent skips the item.
                        if (originalParent != null && itemToRestore.ParentID != originalParent.ID)
                        {
                            try
                            {
                                itemToRestore.MoveTo(originalParent);
                            }
                            catch (Exception ex)
                            {
                                errors.Add($"Failed to move '{itemToRestore.Name}': {ex.Message}");
                            }
                        }
                    }
                }
            }

            context.ReportProgress(100, "Move undone");
            return errors.Count > 0 ? string.Join("; ", errors) : null;
        }

        /// <summary>
        /// Redo delete items with progress reporting
        /// </summary>
        private string RedoDeleteItemsWithProgress(DeleteItemsOperation operation, LongRunningOperationContext context)
        {
            // Re-execute the delete operation with progress reporting
            return ExecuteDeleteItemsOperationWithProgress(operation, isRedo: true, context);
        }

        private string RedoImportItemsWithProgress(ImportItemsOperation operation, LongRunningOperationContext context)
        {
            // Runs the import again from the stored YAML; CreatedItemIds and Results are rebuilt
            // from this run.
            return ExecuteImportItemsOperationWithProgress(operation, isRedo: true, context);
        }

        private string RedoCopyItemsWithProgress(CopyItemsOperation operation, LongRunningOperationContext context)
        {
            // New copies get new IDs and CreatedItemIds is replaced, so a later undo recycles the
            // copies made by this redo.
            return ExecuteCopyItemsOperationWithProgress(operation, isRedo: true, context);
        }

        /// <summary>
        /// Count items in YAML string for progress estimation
        /// </summary>
        private int CountItemsInYaml(string yaml)
        {
            // Returns the number of "\nID:" occurrences plus one, e.g. 3 occurrences give 4, and 0
            // for empty input; the value feeds progress estimates.
            if (string.IsNullOrEmpty(yaml))
                return 0;

            // Count occurrences of ID field at item level (rough estimate)
            return yaml.Split(new[] { "\nID:" }, StringSplitOptions.None).Length - 1 + 1;
        }

        /// <summary>
        /// Public container for a list of YamlItem objects.
        /// </summary>
        public class SerializedItems
        {
            public List<YamlItem> Items { get; set; }
        }

        /// <summary>
        /// Progress reporter for deserialize operations
        /// </summary>
        private sealed class DeserializeProgressReporter
        {
            /// <summary>
            /// Maps a running item counter onto the range from start to end progress. Example:
            /// start 20, end 95, total 4: the first item reports 20 + (75 × 0.25) = 38 and the
            /// fourth reports 95.
            /// </summary>
            private readonly LongRunningOperationContext _context;
            private readonly int _startProgress;
            private readonly int _endProgress;
            private readonly int _totalItems;
            private int _currentItem;

            public DeserializeProgressReporter(LongRunningOperationContext context, int startProgress, int endProgress, int totalItems)
            {
                _context = context;
                _startProgress = startProgress;
                _endProgress = endProgress;
                // The divisor is kept at least 1 so a zero estimate still yields finite progress
                // values.
                _totalItems = Math.Max(totalItems, 1);
                _currentItem = 0;
            }

            public void ReportItem(string itemName)
            {
                // The counter is incremented before the percentage is computed, so the first call
                // already reports progress beyond the start value.
                _currentItem++;
                var progress = _startProgress + (int)((_endProgress - _startProgress) * (_currentItem / (double)_totalItems));
                _context.ReportProgress(progress, $"Restoring '{itemName}'...", _currentItem, _totalItems);
            }
        }
    }
}
