/*
 * Hooks a Sitecore database's data engine so that item create, save, move, delete and version add
 * or remove events each produce up to three kinds of output. These are stored edit operations
 * (only when tracking is on and a named user is in context), websocket messages to clients, and
 * follow-up work such as agent triggers, subscriber notifications and recent-activity updates.
 * Attach must run first to subscribe the handlers, which build operations from the current edit
 * session and context user. Most change notices then go through a debounce step that merges
 * repeated changes per item ID in static dictionaries shared by every instance, sending one
 * item-changed message after a 500 ms quiet period. Deletes skip the debounce and pair the
 * deleting and deleted events, so descendant IDs gathered before removal can clear notification
 * subscriptions afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;
using Ixrovik.TreeIndicators;
using Sitecore;
using Sitecore.Collections;
using Sitecore.Common;
using Sitecore.Data;
using Sitecore.Data.Engines;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Data.Engines.DataCommands;
using Sitecore.Security.Accounts;
using Sitecore.Data.Items;
using Ixrovik.Notifications;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Instance state is limited to the injected services; all debounce and pending-delete state is
    /// static, so every instance and every attached database share the same pending changes and
    /// timers keyed by item ID.
    /// </summary>
    public class EventBroadcaster
    {
        /// <summary>
        /// The only service used without a null guard; every other service below is checked for
        /// null before each use.
        /// </summary>
        private readonly EditOperationSqlStore _editOpsStore;
        private readonly IPageItemLookup _pageItemLookup;
        private readonly RecentActivityCache _activityCache;
        private readonly Ixrovik.Triggers.IAgentTriggerService _agentTriggerService;
        private readonly Ixrovik.Notifications.INotificationService _notificationService;
        private readonly Ixrovik.Notifications.SubscriptionStore _subscriptionStore;

        /// <summary>
        /// Only the edit operation store has no default; passing null for any other service turns
        /// off the feature that uses it, such as page lookup, recent activity, agent triggers,
        /// subscriber notifications or subscription cleanup.
        /// </summary>
        public EventBroadcaster(
            EditOperationSqlStore editOpsStore,
            RecentActivityCache activityCache = null,
            IPageItemLookup pageItemLookup = null,
            Ixrovik.Triggers.IAgentTriggerService agentTriggerService = null,
            Ixrovik.Notifications.INotificationService notificationService = null,
            Ixrovik.Notifications.SubscriptionStore subscriptionStore = null)
        {
            _editOpsStore = editOpsStore;
            _activityCache = activityCache;
            _pageItemLookup = pageItemLookup;
            _agentTriggerService = agentTriggerService;
            _notificationService = notificationService;
            _subscriptionStore = subscriptionStore;
        }

        /// <summary>
        /// Edit operations are recorded only when the current Switcher&lt;bool, bool&gt; value is
        /// false and the context user has a non-empty name; for example an empty user name records
        /// nothing, while broadcasts still go out.
        /// </summary>
        private bool ShouldTrackEditOperations()
        {
            if (Switcher<bool, bool>.CurrentValue) return false;
            if (string.IsNullOrEmpty(Context.User?.Name)) return false;
            return true;
        }

        /// <summary>
        /// Marks the operation as agent-made when the active EditSession's user carries a non-empty
        /// agent ID; with no session, Ai is false, AgentId is null and the name is the context
        /// user's name or "unknown".
        /// </summary>
        private User BuildOperationUser()
        {
            var editSession = Switcher<EditSession, EditSessionContextSwitcher>.CurrentValue;
            var agentId = editSession?.User?.AgentId;
            return new User
            {
                Name = Context.User?.Name ?? "unknown",
                Ai = !string.IsNullOrEmpty(agentId),
                AgentId = agentId
            };
        }

        /// <summary>
        /// Returns Guid.Empty when no EditSession scope is active, so operations and version-added
        /// messages always carry a session value.
        /// </summary>
        private Guid GetOperationSessionId()
        {
            return Switcher<EditSession, EditSessionContextSwitcher>.CurrentValue?.SessionId ?? Guid.Empty;
        }

        /// <summary>
        /// Describes the page that owns the affected item when the page lookup finds one, otherwise
        /// the item itself; returns null only for a null item.
        /// </summary>
        private ItemDescriptor GetMainItemDescriptor(Item affectedItem)
        {
            if (affectedItem == null) return null;
            var mainItem = _pageItemLookup?.FindPageItem(affectedItem) ?? affectedItem;
            return new ItemDescriptor(mainItem);
        }

        /// <summary>
        /// Store failures are logged with the operation type and the caller's context and are never
        /// rethrown, so they cannot abort the calling event handler.
        /// </summary>
        private void TryStoreOperation(EditOperation op, string logContext)
        {
            if (op == null) return;

            try
            {
                _editOpsStore.AddEditOperation(op);
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Failed to add edit operation ({op.Type}) for {logContext}", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Tries the names in order and returns the value of the first public or non-public
        /// instance property that holds an int, short or long. A long is cast to int. Names that
        /// are absent, throw on read or hold another type are skipped, and null comes back when
        /// none match. For names "A", "B" where A holds a string and B holds 7L, the result is 7.
        /// </summary>
        private static int? TryReadIntProperty(object obj, params string[] propertyNames)
        {
            if (obj == null || propertyNames == null)
            {
                return null;
            }

            var type = obj.GetType();
            foreach (var propertyName in propertyNames)
            {
                try
                {
                    var prop = type.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (prop == null)
                    {
                        continue;
                    }

                    var value = prop.GetValue(obj);
                    if (value is int intValue) return intValue;
                    if (value is short shortValue) return shortValue;
                    if (value is long longValue) return (int)longValue;
                }
                catch
                {
                    // ignore and try next property
                }
            }

            return null;
        }

        /// <summary>
        /// One pending one-shot timer per item ID; a newer change for the same ID disposes and
        /// replaces the older timer, so the delay restarts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, System.Threading.Timer> DebounceTimers = new ConcurrentDictionary<string, System.Threading.Timer>();
        /// <summary>
        /// Sets of IDs covering the deleted item and all its descendants, captured in the deleting
        /// event and keyed by the item's GUID string, then consumed by the deleted event.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> PendingDeleteTargetIds = new ConcurrentDictionary<string, HashSet<string>>();
        /// <summary>
        /// Quiet period after the last change to an item before its merged notification is sent.
        /// </summary>
        private static readonly TimeSpan DebounceTime = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Holds pending field changes for debounced notifications
        /// </summary>
        private sealed class PendingChange
        {
            /// <summary>
            /// Latest descriptor seen for the item; each merge overwrites it.
            /// </summary>
            public ItemDescriptor Item { get; set; }
            /// <summary>
            /// Union of changed field IDs across all merged changes; repeated IDs collapse to one.
            /// </summary>
            public HashSet<System.Guid> FieldIds { get; } = new HashSet<System.Guid>();
            /// <summary>
            /// Once set by any merged change, these flags stay true until the notification is sent.
            /// </summary>
            public bool ChildrenChanged { get; set; }
            public bool VersionsChanged { get; set; }
        }

        /// <summary>
        /// Pending merged change per item ID, removed by the timer callback just before the
        /// notification goes out.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PendingChange> DebouncedChanges = new ConcurrentDictionary<string, PendingChange>();

        /// <summary>
        /// Attaches event handlers to a database's data engine for item lifecycle events
        /// </summary>
        /// <param name="dbName">The name of the database to attach to</param>
        public void Attach(string dbName)
        {
            try
            {
                Log.Debug($"[EventBroadcaster] Attaching to database: {dbName}", typeof(EventBroadcaster));
                
                // A missing database or data engine is only logged at debug level, leaving that
                // database without any handlers.
                var database = Database.GetDatabase(dbName);
                if (database == null)
                {
                    Log.Debug($"[EventBroadcaster] Database '{dbName}' not found - event broadcasting will not work", typeof(EventBroadcaster));
                    return;
                }
                
                var engine = database.Engines.DataEngine;
                if (engine == null)
                {
                    Log.Debug($"[EventBroadcaster] DataEngine not found for database '{dbName}' - event broadcasting will not work", typeof(EventBroadcaster));
                    return;
                }

                // Each handler is an instance method, so events from this database use this
                // instance's stores and services; every handler catches and logs its own
                // exceptions.
                engine.CreatedItem += EngineOnCreatedItem;
                engine.SavedItem += EngineOnSavedItem;
                engine.RemovedVersion += EngineOnRemovedVersion;
                engine.DeletingItem += EngineOnDeletingItem;
                engine.DeletedItem += EngineOnDeletedItem;
                engine.MovedItem += EngineOnMovedItem;
                engine.AddedVersion += EngineOnAddedVersion;
                
                Log.Debug($"[EventBroadcaster] Successfully attached event handlers to database: {dbName}", typeof(EventBroadcaster));
            }
            catch (Exception ex)
            {
                // Attach failures are logged, not thrown, so the caller continues without handlers
                // for this database.
                Log.Error($"[EventBroadcaster] Failed to attach to database '{dbName}'", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Runs before removal, while children can still be enumerated, and stores the item's GUID
        /// plus every descendant GUID. A second delete of the same GUID before its deleted event
        /// replaces the stored set.
        /// </summary>
        private void EngineOnDeletingItem(object sender, Sitecore.Data.Events.ExecutingEventArgs<DeleteItemCommand> e)
        {
            try
            {
                var item = e.Command.Item;
                var itemGuid = item?.ID?.Guid.ToString();
                if (item == null || string.IsNullOrWhiteSpace(itemGuid)) return;

                // Case-insensitive, so GUID strings that differ only in letter case count once.
                var targetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                CollectItemAndDescendantTargetIds(item, targetIds);
                PendingDeleteTargetIds[itemGuid] = targetIds;
            }
            catch (Exception ex)
            {
                Log.Error("[EventBroadcaster] Error in EngineOnDeletingItem", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Records a delete-items operation, broadcasts agent-profiles-changed for profile items,
        /// sends an immediate delete message and then clears subscriptions for the IDs captured
        /// while deleting.
        /// </summary>
        private void EngineOnDeletedItem(object sender, Sitecore.Data.Events.ExecutedEventArgs<DeleteItemCommand> e)
        {
            try
            {
                var itemId = e.Command.Item?.ID?.ToString() ?? "unknown";
                var itemGuid = e.Command.Item?.ID?.Guid.ToString();
                var itemPath = e.Command.Item?.Paths?.FullPath ?? "unknown";
                Log.Debug($"[EventBroadcaster] Item deleted: {itemPath} (ID: {itemId})", typeof(EventBroadcaster));

                if (e.Command.Item != null && ShouldTrackEditOperations())
                {
                    var deleteOp = new DeleteItemsOperation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "delete-items",
                        Date = DateTime.Now,
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        MainItem = GetMainItemDescriptor(e.Command.Item),
                        Items = new List<ItemDescriptor> { new ItemDescriptor(e.Command.Item) },
                        Title = $"Delete {e.Command.Item.Name}",
                        Description = e.Command.Item.Paths?.Path,
                        Focus = e.Command.Item.ID.Guid.ToString()
                    };

                    TryStoreOperation(deleteOp, itemPath);
                }

                // Broadcast changes for Agent Profiles
                if (e.Command.Item.TemplateID == Ids.AiProfileTemplateId)
                {
                    Log.Debug("[EventBroadcaster] Agent Profile deleted - broadcasting agent-profiles-changed", typeof(EventBroadcaster));
                    Websockets.BroadcastMessageToEveryone("agent-profiles-changed", new EmptyPayload());
                }

                // Sent directly rather than through the debounce, so a delete is never merged with
                // pending updates for the same ID.
                NotifyItemDeleted(new ItemDescriptor(e.Command.Item), e.Command.ParentId);

                // Clean up notification subscriptions that reference the deleted item or any descendants.
                if (!string.IsNullOrWhiteSpace(itemGuid) &&
                    PendingDeleteTargetIds.TryRemove(itemGuid, out var deletedTargetIds) &&
                    deletedTargetIds?.Count > 0 &&
                    _subscriptionStore != null)
                {
                    // Copied to a list for the background task. The task is not awaited, so the
                    // handler returns at once and cleanup errors are only logged.
                    var cleanupIds = deletedTargetIds.ToList();
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            await _subscriptionStore.DeleteByTargetIdsAsync("item", cleanupIds);
                        }
                        catch (Exception cleanupEx)
                        {
                            Log.Error($"[EventBroadcaster] Failed to clean notification subscriptions for deleted item {itemGuid}", cleanupEx, typeof(EventBroadcaster));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error in EngineOnDeletedItem", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Depth-first walk adding the GUID of the item and of each descendant; for a root with two
        /// children, one of which has its own child, four IDs are added.
        /// </summary>
        private static void CollectItemAndDescendantTargetIds(Item item, ISet<string> targetIds)
        {
            if (item == null || targetIds == null) return;

            targetIds.Add(item.ID.Guid.ToString());
            foreach (Item child in item.GetChildren())
            {
                CollectItemAndDescendantTargetIds(child, targetIds);
            }
        }

        /// <summary>
        /// Turns each non-system field change into an edit-field operation and stores these when
        /// tracking is on. It then debounces an item-changed notice, updates recent activity and
        /// fires an item-modified agent trigger. A sort order change also marks the parent's
        /// children as changed.
        /// </summary>
        private void EngineOnSavedItem(object sender, Sitecore.Data.Events.ExecutedEventArgs<SaveItemCommand> e)
        {
            try
            {
                var item = e.Command.Item;
                var changes = e.Command.Changes.FieldChanges;

                if (item == null || changes == null) return;

                var itemId = item?.ID?.ToString() ?? "unknown";
                var itemPath = item?.Paths?.FullPath ?? "unknown";
                var userName = Context.User?.Name ?? "unknown";
                var fieldChangeCount = changes?.Count ?? 0;
                
                Log.Debug($"[EventBroadcaster] Item saved: {itemPath} (ID: {itemId}) by user: {userName}, field changes: {fieldChangeCount}", typeof(EventBroadcaster));

                var editedFields = new List<System.Guid>();
                var hasSortOrderChanged = false;
                var editOperations = new List<EditOperation>();

                // Field edits are grouped under the owning page item when the lookup finds one,
                // and the agent profile check uses that page item's template.
                var mainItem = _pageItemLookup?.FindPageItem(item) ?? item;

                // Broadcast changes for Agent Profiles
                if (mainItem.TemplateID == Ids.AiProfileTemplateId)
                {
                    Log.Debug("[EventBroadcaster] Agent Profile saved - broadcasting agent-profiles-changed", typeof(EventBroadcaster));
                    Websockets.BroadcastMessageToEveryone("agent-profiles-changed", new EmptyPayload());
                }

                foreach (var change in changes)
                {
                    // Sort order is noted before the skip list, because it is itself skipped as a
                    // field edit. For example, a save changing Title, sort order and the updated
                    // timestamp yields one edit-field operation for Title plus a children notice
                    // for the parent.
                    var field = item.Fields[change.FieldID];
                    if (field.ID == FieldIDs.Sortorder) hasSortOrderChanged = true;
                    if (field.ID == FieldIDs.Updated || field.ID == FieldIDs.UpdatedBy
                        || field.ID == FieldIDs.Created || field.ID == FieldIDs.CreatedBy || field.ID == FieldIDs.Sortorder || field.ID == FieldIDs.Revision) continue;

                    editedFields.Add(change.FieldID.Guid);
                    // Operations are built even when tracking is off; they are only stored inside
                    // the tracking check below.
                    var editOp = new EditFieldOperation
                    {
                        Type = "edit-field",
                        FieldId = change.FieldID.Guid,
                        ItemId = item.ID.Guid,
                        OldValue = change.OriginalValue,
                        Value = change.Value,
                        Date = DateTime.Now,
                        Id = Guid.NewGuid().ToString(),
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        FieldName = field.Name,
                        FieldType = field.TypeKey,
                        MainItem = new ItemDescriptor(mainItem),
                        MainItemPath = mainItem.Paths.Path,
                        Title = "Edit " + item.Name + "." + field.Name,
                        Description = itemPath
                    };

                    editOperations.Add(editOp);
                }

                if (editedFields.Count > 0)
                {
                    Log.Debug($"[EventBroadcaster] Item {itemPath} has {editedFields.Count} changed fields: {string.Join(", ", editedFields.Select(id => id.ToString()))}", typeof(EventBroadcaster));
                }

                if (ShouldTrackEditOperations())
                {
                    foreach (var op in editOperations)
                    {
                        try
                        {
                            // Each operation is stored on its own, so one failure is logged with
                            // its field name and the remaining operations are still stored.
                            _editOpsStore.AddEditOperation(op);
                        }
                        catch (Exception ex)
                        {
                            var fieldName = (op as EditFieldOperation)?.FieldName ?? "unknown";
                            Log.Error($"[EventBroadcaster] Failed to add edit operation for field {fieldName} on item {itemPath}", ex, typeof(EventBroadcaster));
                        }
                    }
                }
                else
                {
                    // Logs which of the two tracking conditions turned recording off.
                    if (Switcher<bool, bool>.CurrentValue)
                        Log.Debug($"[EventBroadcaster] Edit tracking disabled for item {itemPath}", typeof(EventBroadcaster));
                    else
                        Log.Debug($"[EventBroadcaster] Skipping edit tracking for user {Context.User?.Name ?? "null"} on item {itemPath}", typeof(EventBroadcaster));
                }

                if (editedFields.Count > 0)
                {
                    // Only fields that passed the skip list reach this point; a save touching only
                    // system fields sends no item notice, activity update or agent trigger.
                    DebouncedNotifyItemChanged(new ItemDescriptor(item), editedFields);

                    // Update recent activity cache
                    _activityCache?.OnItemModified(item, DateTime.Now);

                    // Fire field-value-change trigger for agents listening on this item
                    if (_agentTriggerService != null)
                    {
                        // Trigger data carries the context user name and item path, with the item
                        // GUID, template GUID and count of edited fields as string metadata.
                        var triggerData = new Ixrovik.Triggers.TriggerEventData
                        {
                            TriggerName  = "item-modified",
                            OccurredAtUtc = DateTime.UtcNow,
                            Source       = "EventBroadcaster.EngineOnSavedItem",
                            UserId       = Context.User?.Name,
                            ItemId       = item.ID.Guid,
                            ItemPath     = item.Paths?.Path
                        };
                        triggerData.Metadata["itemId"]           = item.ID.Guid.ToString("D");
                        triggerData.Metadata["templateId"]       = item.TemplateID.Guid.ToString();
                        triggerData.Metadata["fieldChangeCount"] = editedFields.Count.ToString();
                        // Not awaited here; the save handler continues without waiting for trigger
                        // handling.
                        _agentTriggerService.FireTriggerAsync("item-modified", triggerData);
                    }
                }

                // Handle Sort Order changes (which don't trigger Field Changes list but need Parent update)
                if (hasSortOrderChanged)
                {
                    Log.Debug($"[EventBroadcaster] Sort order changed for item {itemPath} - notifying parent", typeof(EventBroadcaster));
                    // Built from the parent ID and the item's language, so the debounce keys and
                    // later broadcasts the parent rather than the saved item.
                    var parentItem = new ItemDescriptor(item.ParentID.Guid, item.Language.Name, 0);
                    DebouncedNotifyItemChanged(parentItem, childrenChanged: true);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error in EngineOnSavedItem", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Broadcasts item-changed event to authorized users
        /// </summary>
        private void NotifyItemChanged(ItemDescriptor itemDescriptor, PendingChange change)
        {
            // Runs from a debounce timer callback. It fills the descriptor's name (only when
            // empty) and its path from the resolved item, then maps the merged change to flags. It
            // broadcasts to clients with read access to the item and, when the item resolved and a
            // notification service exists, notifies subscribers.
            try
            {
                var item = Helper.GetItem(itemDescriptor);
                if (item != null)
                {
                    if (string.IsNullOrEmpty(itemDescriptor.Name)) itemDescriptor.Name = item.Name;
                    itemDescriptor.Path = item.Paths?.FullPath;
                } else {
                    Log.Debug($"[EventBroadcaster] Could not retrieve Sitecore item for ItemDescriptor: Id={itemDescriptor?.Id}, Language={itemDescriptor?.Language}, Version={itemDescriptor?.Version}", typeof(EventBroadcaster));
                }

                // An empty or missing field set is sent as null rather than an empty array.
                var changedFields = (change?.FieldIds != null && change.FieldIds.Count > 0)
                    ? change.FieldIds.Select(id => id.ToString()).ToArray()
                    : null;

                // These flags are true or null, never false; null means the change did not touch
                // children or versions.
                var children = change?.ChildrenChanged == true ? true : (bool?)null;
                var versions = change?.VersionsChanged == true ? true : (bool?)null;
                // Properties is false only for a change with ChildrenChanged set and no field IDs,
                // and true otherwise, including a null change. For example, a move notice for a
                // parent gives Children true and Properties false, while a version removal gives
                // Versions true and Properties true.
                var properties = change != null
                    ? (change.ChildrenChanged && (change.FieldIds == null || change.FieldIds.Count == 0) ? (bool?)false : (bool?)true)
                    : (bool?)true;

                var itemPath = itemDescriptor.Path ?? itemDescriptor.Id ?? "unknown";
                var fieldChangeCount = changedFields != null ? changedFields.Length : 0;
                // When the item did not resolve, the read-access filter item passed to the
                // broadcast below is null.
                var readAccessFilterItemPath = item?.Paths?.FullPath ?? item?.ID.ToString() ?? "null";
                Log.Debug($"[EventBroadcaster] Broadcasting item-changed for: {itemPath} (fields: {fieldChangeCount}, children: {children}, versions: {versions}), readAccessFilterItem: {readAccessFilterItemPath}", typeof(EventBroadcaster));
                
                Websockets.BroadcastMessageToEveryoneWithReadAccessToItem("item-changed", new ItemChangedPayload
                {
                    Item = itemDescriptor,
                    Action = "update",
                    Changes = new ItemChangedDetails
                    {
                        Fields = changedFields,
                        Children = children,
                        Properties = properties,
                        Versions = versions
                    }
                }, item);
                
                Log.Debug($"[EventBroadcaster] Successfully broadcasted item-changed for: {itemPath}", typeof(EventBroadcaster));

                // Fan out item-change notifications to subscribers (fire-and-forget).
                if (_notificationService != null && item != null)
                {
                    // Language falls back to the current context language, then to an empty
                    // string, and forms part of the dedup key, so one item changed in two
                    // languages gives two distinct keys.
                    var language = item.Language?.Name ?? Sitecore.Globalization.Language.Current?.Name ?? string.Empty;
                    // Not awaited; reached only for items that resolved.
                    _notificationService.NotifyItemSubscribersAsync(
                        item,
                        notificationType: "item-changed",
                        title:            $"Item changed: {item.Name}",
                        body:             $"Changes were detected on {item.Paths?.Path ?? item.Name}",
                        meta:             new { itemId = item.ID.Guid.ToString(), path = item.Paths?.Path, language },
                        triggeredBy:      Context.User?.Name,
                        priority:         "low",
                        dedupKey:         $"item-changed:{item.ID.Guid}:{language}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error broadcasting item-changed for: {itemDescriptor?.Path ?? itemDescriptor?.Id ?? "unknown"}", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Broadcasts item-changed event with delete action to authorized users
        /// </summary>
        private void NotifyItemDeleted(ItemDescriptor itemDescriptor, ID parentId)
        {
            // Broadcasts an item-changed message with action delete, carrying the parent ID both
            // on the payload and in its change details; the resolved parent item, not the removed
            // one, is passed as the read-access filter.
            try
            {
                var itemPath = itemDescriptor?.Path ?? itemDescriptor?.Id ?? "unknown";
                // An empty parent ID logs as unknown; otherwise the log shows the parent's path,
                // or the raw ID when the parent cannot be resolved.
                var parentPath = ID.IsNullOrEmpty(parentId) ? "unknown" : (Helper.GetItem(parentId)?.Paths?.FullPath ?? parentId.ToString());
                Log.Debug($"[EventBroadcaster] Broadcasting item-deleted for: {itemPath} (parent: {parentPath})", typeof(EventBroadcaster));

                Websockets.BroadcastMessageToEveryoneWithReadAccessToItem("item-changed", new ItemChangedPayload
                {
                    Item = itemDescriptor,
                    Action = "delete",
                    ParentId = parentId.Guid,
                    Changes = new ItemChangedDetails { ParentId = parentId.Guid }
                }, Helper.GetItem(parentId));
                
                Log.Debug($"[EventBroadcaster] Successfully broadcasted item-deleted for: {itemPath}", typeof(EventBroadcaster));
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error broadcasting item-deleted for: {itemDescriptor?.Path ?? itemDescriptor?.Id ?? "unknown"}", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Handles item version removal events
        /// </summary>
        private void EngineOnRemovedVersion(object sender, Sitecore.Data.Events.ExecutedEventArgs<RemoveVersionCommand> e)
        {
            // Records a remove-version operation and debounces a versions-changed notice for the
            // item; the notice is queued whether or not tracking is on.
            try
            {
                var itemId = e.Command.Item?.ID?.ToString() ?? "unknown";
                var itemPath = e.Command.Item?.Paths?.FullPath ?? "unknown";
                Log.Debug($"[EventBroadcaster] Version removed from item: {itemPath} (ID: {itemId})", typeof(EventBroadcaster));

                if (e.Command.Item != null && ShouldTrackEditOperations())
                {
                    // The removed version number is read by reflection from the first listed
                    // property holding an integer, or 0 when none does. A value of 0 selects the
                    // title without a number, while 3 gives "Remove version 3 from" plus the item
                    // name.
                    var version = TryReadIntProperty(e.Command, "Version", "RemovedVersion", "RemovedVersionNumber", "VersionNumber") ?? 0;
                    var versionTitle = version > 0 ? $"Remove version {version} from {e.Command.Item.Name}" : $"Remove version from {e.Command.Item.Name}";

                    var removeVersionOp = new RemoveVersionOperation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "remove-version",
                        Date = DateTime.Now,
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        MainItem = GetMainItemDescriptor(e.Command.Item),
                        Item = new ItemDescriptor(e.Command.Item),
                        ItemId = e.Command.Item.ID.Guid,
                        Version = version,
                        Title = versionTitle,
                        Description = e.Command.Item.Paths?.Path,
                        Focus = e.Command.Item.ID.Guid.ToString()
                    };

                    TryStoreOperation(removeVersionOp, itemPath);
                }

                DebouncedNotifyItemChanged(new ItemDescriptor(e.Command.Item), versionsChanged: true);
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error in EngineOnRemovedVersion", ex, typeof(EventBroadcaster));
            }
        }

        private void EngineOnAddedVersion(object sender, Sitecore.Data.Events.ExecutedEventArgs<AddVersionCommand> e)
        {
            // Records an add-version operation and then sends an immediate item-version-added
            // message.
            try
            {
                var itemId = e.Command.Item?.ID?.ToString() ?? "unknown";
                var itemPath = e.Command.Item?.Paths?.FullPath ?? "unknown";
                Log.Debug($"[EventBroadcaster] Version added to item: {itemPath} (ID: {itemId})", typeof(EventBroadcaster));

                if (e.Command.Item != null && ShouldTrackEditOperations())
                {
                    // Resolution order is an integer property named NewItem or Result on the
                    // command, then the item's latest version number, then the command item's
                    // version plus one. When the first two give nothing and the command item is at
                    // version 2, the result is 3.
                    var newVersion = TryReadIntProperty(e.Command, "NewItem", "Result") ??
                                     e.Command.Item.Versions.GetLatestVersion()?.Version?.Number ??
                                     (e.Command.Item.Version.Number + 1);
                    
                    // Loads that version so the main-item descriptor is built from it when it
                    // exists; otherwise the command item is used.
                    var newItem = e.Command.Item.Database.GetItem(e.Command.Item.ID, e.Command.Item.Language, Sitecore.Data.Version.Parse(newVersion));

                    var addVersionOp = new AddVersionOperation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "add-version",
                        Date = DateTime.Now,
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        MainItem = GetMainItemDescriptor(newItem ?? e.Command.Item),
                        Item = new ItemDescriptor(e.Command.Item),
                        ItemId = e.Command.Item.ID.Guid,
                        NewVersion = newVersion,
                        Title = $"Add version {newVersion} to {e.Command.Item.Name}",
                        Description = e.Command.Item.Paths?.Path,
                        Focus = e.Command.Item.ID.Guid.ToString()
                    };

                    TryStoreOperation(addVersionOp, itemPath);
                }

                // Sent immediately, not debounced, whether or not tracking is on; the session ID
                // is the Guid.Empty string when no edit session is active.
                Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
                    "item-version-added",
                    new ItemVersionAddedPayload
                    {
                        Item = new ItemDescriptor(e.Command.Item),
                        SessionId = GetOperationSessionId().ToString()
                    },
                    e.Command.Item
                );
                Log.Debug($"[EventBroadcaster] Successfully broadcasted item-version-added for: {itemPath}", typeof(EventBroadcaster));
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error in EngineOnAddedVersion", ex, typeof(EventBroadcaster));
            }
        }

        private void EngineOnMovedItem(object sender, Sitecore.Data.Events.ExecutedEventArgs<MoveItemCommand> e)
        {
            // Records a move-items operation, queues children-changed notices for both the new and
            // the old parent, and updates recent activity for the moved item.
            try
            {
                var itemId = e.Command.Item?.ID?.ToString() ?? "unknown";
                var itemPath = e.Command.Item?.Paths?.FullPath ?? "unknown";
                // Falls back from the destination's path to its string form, then to "unknown".
                var destinationPath = e.Command.Destination?.Paths?.FullPath ?? e.Command.Destination?.ToString() ?? "unknown";
                var oldParentPath = ID.IsNullOrEmpty(e.Command.OldParentId) ? "unknown" : (Helper.GetItem(e.Command.OldParentId)?.Paths?.FullPath ?? e.Command.OldParentId.ToString());
                
                Log.Debug($"[EventBroadcaster] Item moved: {itemPath} (ID: {itemId}) to destination: {destinationPath}, old parent: {oldParentPath}", typeof(EventBroadcaster));

                // A move is recorded only when both the moved item and the destination are
                // present.
                if (e.Command.Item != null && e.Command.Destination != null && ShouldTrackEditOperations())
                {
                    var movedItemId = e.Command.Item.ID.Guid;
                    var newParentId = e.Command.Destination.ID.Guid;
                    // An unknown old parent leaves OriginalParentIds empty rather than mapping the
                    // item to Guid.Empty.
                    var oldParentId = !ID.IsNullOrEmpty(e.Command.OldParentId) ? e.Command.OldParentId.Guid : Guid.Empty;

                    var moveOp = new MoveItemsOperation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "move-items",
                        Date = DateTime.Now,
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        MainItem = GetMainItemDescriptor(e.Command.Item),
                        ItemIds = new List<Guid> { movedItemId },
                        TargetParentId = newParentId,
                        OriginalParentIds = oldParentId != Guid.Empty 
                            ? new Dictionary<Guid, Guid> { { movedItemId, oldParentId } }
                            : new Dictionary<Guid, Guid>(),
                        Title = $"Move {e.Command.Item.Name} to '{e.Command.Destination.Name}'",
                        Description = "To: " + e.Command.Destination.Paths?.Path,
                        Focus = movedItemId.ToString()
                    };

                    TryStoreOperation(moveOp, itemPath);
                }
                // Each parent gets its own children-changed notice, debounced separately under its
                // own ID.
                DebouncedNotifyItemChanged(new ItemDescriptor(e.Command.Destination), childrenChanged: true);
                DebouncedNotifyItemChanged(new ItemDescriptor(e.Command.OldParentId.Guid, e.Command.Item.Language.Name, 0), childrenChanged: true);

                // Activity is updated whether or not tracking recorded the move.
                _activityCache?.OnItemModified(e.Command.Item, DateTime.Now);
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error in EngineOnMovedItem", ex, typeof(EventBroadcaster));
            }
        }

        private void EngineOnCreatedItem(object sender, Sitecore.Data.Events.ExecutedEventArgs<CreateItemCommand> e)
        {
            // Records a create-item operation, broadcasts agent-profiles-changed for profile
            // items, updates recent activity and queues a children-changed notice.
            try
            {
                var destination = e.Command.Destination;
                var itemId = destination?.ToString() ?? "unknown";
                Log.Debug($"[EventBroadcaster] Item created: {itemId}", typeof(EventBroadcaster));

                // The command's Destination is resolved through Helper.GetItem and the result is
                // treated as the created item. When it does not resolve, no operation is stored
                // and no profile broadcast or activity update happens.
                var createdItem = Helper.GetItem(new ItemDescriptor(destination));
                if (createdItem != null)
                {
                    var itemPath = createdItem.Paths?.FullPath ?? itemId;
                    Log.Debug($"[EventBroadcaster] Created item path: {itemPath} (ID: {itemId})", typeof(EventBroadcaster));

                    if (ShouldTrackEditOperations())
                    {
                        var createOp = new CreateItemOperation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Type = "create-item",
                            Date = DateTime.Now,
                            SessionId = GetOperationSessionId(),
                            User = BuildOperationUser(),
                            MainItem = new ItemDescriptor(createdItem),
                            MainItemPath = createdItem.Paths?.Path,
                            ParentId = createdItem.ParentID.Guid,
                            TemplateId = createdItem.TemplateID.Guid,
                            Name = createdItem.Name,
                            ItemId = createdItem.ID.Guid,
                            CreatedItemId = createdItem.ID.Guid.ToString(),
                            Title = "Create " + createdItem.Name,
                            Description = createdItem.Paths?.Path,
                            Focus = createdItem.ID.Guid.ToString()
                        };

                        TryStoreOperation(createOp, itemPath);
                    }

                    // Broadcast changes for Agent Profiles
                    if (createdItem.TemplateID == Ids.AiProfileTemplateId)
                    {
                        Log.Debug("[EventBroadcaster] Agent Profile created - broadcasting agent-profiles-changed", typeof(EventBroadcaster));
                        Websockets.BroadcastMessageToEveryone("agent-profiles-changed", new EmptyPayload());
                    }

                    _activityCache?.OnItemModified(createdItem, DateTime.Now);
                }
                else
                {
                    Log.Debug($"[EventBroadcaster] Could not retrieve created item for ID: {itemId}", typeof(EventBroadcaster));
                }
                // Queued with childrenChanged for the Destination descriptor even when no item
                // resolved above.
                DebouncedNotifyItemChanged(new ItemDescriptor(e.Command.Destination), childrenChanged: true);
            }
            catch (Exception ex)
            {
                Log.Error($"[EventBroadcaster] Error in EngineOnCreatedItem", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Debounces item change notifications to avoid flooding the client with multiple notifications for the same item
        /// </summary>
        private void DebouncedNotifyItemChanged(ItemDescriptor itemDescriptor, IEnumerable<System.Guid> changedFieldIds = null, bool? childrenChanged = null, bool? versionsChanged = null)
        {
            // Merges this change into the pending record for the descriptor's ID and restarts that
            // ID's 500 ms one-shot timer. For example, saves at 0 ms (field A), 200 ms (field B)
            // and 400 ms (field A) leave one record with fields A and B, sent near 900 ms.
            try
            {
                // The key is the Id alone, so changes for the same Id in different languages or
                // versions merge, and the newest descriptor replaces the older one.
                var itemId = itemDescriptor.Id;
                Log.Debug($"[EventBroadcaster] Debouncing notification for item: {itemId} (fields: {changedFieldIds?.Count() ?? 0}, children: {childrenChanged}, versions: {versionsChanged})", typeof(EventBroadcaster));
                
                // Both branches only ever set flags to true, so a later call with false or null
                // never clears a flag set earlier.
                DebouncedChanges.AddOrUpdate(itemId, (key) =>
                {
                    var change = new PendingChange { Item = itemDescriptor };
                    if (changedFieldIds != null) foreach (var id in changedFieldIds) change.FieldIds.Add(id);
                    if (childrenChanged == true) change.ChildrenChanged = true;
                    if (versionsChanged == true) change.VersionsChanged = true;
                    return change;
                }, (key, existing) =>
                {
                    existing.Item = itemDescriptor; // Update descriptor
                    if (changedFieldIds != null) foreach (var id in changedFieldIds) existing.FieldIds.Add(id);
                    if (childrenChanged == true) existing.ChildrenChanged = true;
                    if (versionsChanged == true) existing.VersionsChanged = true;
                    return existing;
                });

                // Cancel existing timer for this item if one exists
                if (DebounceTimers.TryRemove(itemId, out var existingTimer))
                {
                    Log.Debug($"[EventBroadcaster] Disposed existing debounce timer for item: {itemId}", typeof(EventBroadcaster));
                    existingTimer.Dispose();
                }

                // Create new timer for this item
                var timer = new System.Threading.Timer(_ =>
                {
                    try
                    {
                        DebounceTimers.TryRemove(itemId, out _);
                        DebouncedChanges.TryRemove(itemId, out var pendingChange);
                        Log.Debug($"[EventBroadcaster] Debounce timer fired for item: {itemId}, notifying change", typeof(EventBroadcaster));
                        // Falls back to the captured descriptor with a null change when the record
                        // is already gone; a null change yields Properties true and no other
                        // flags.
                        NotifyItemChanged(pendingChange?.Item ?? itemDescriptor, pendingChange);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[EventBroadcaster] Error in debounce timer callback for item: {itemId}", ex, typeof(EventBroadcaster));
                    }
                }, null, DebounceTime, System.Threading.Timeout.InfiniteTimeSpan);

                // Stored after creation; the InfiniteTimeSpan period means the timer fires only
                // once.
                DebounceTimers[itemId] = timer;
                Log.Debug($"[EventBroadcaster] Created new debounce timer for item: {itemId} (delay: {DebounceTime.TotalMilliseconds}ms)", typeof(EventBroadcaster));
            }
            catch (Exception ex)
            {
                var itemId = itemDescriptor?.Id ?? "unknown";
                Log.Error($"[EventBroadcaster] Error in DebouncedNotifyItemChanged for item: {itemId}", ex, typeof(EventBroadcaster));
            }
        }

        /// <summary>
        /// Sends a custom message to users viewing a specific item in the page editor
        /// </summary>
        public void SendMessageToPageEditors(ItemDescriptor item, Message message)
        {
            // Resolves the descriptor to an item and hands the message to the page-level websocket
            // broadcast; any exception is logged with the message type and item path, each falling
            // back to "unknown".
            try
            {
                var itemPath = item?.Path ?? item?.Id ?? "unknown";
                var messageType = message?.Type ?? "unknown";

                Log.Debug($"[EventBroadcaster] Sending message to page editors: {messageType} for item: {itemPath}", typeof(EventBroadcaster));

                // The resolved item selects which page's viewers receive the message.
                var sitecoreItem = Helper.GetItem(item);

                Websockets.BroadcastMessageToUsersOnPage(message, sitecoreItem);

                Log.Debug($"[EventBroadcaster] Successfully sent message {messageType} to page editors for item: {itemPath}", typeof(EventBroadcaster));
            }
            catch (Exception ex)
            {
                var itemPath = item?.Path ?? item?.Id ?? "unknown";
                var messageType = message?.Type ?? "unknown";
                Log.Error($"[EventBroadcaster] Error sending message {messageType} to page editors for item: {itemPath}", ex, typeof(EventBroadcaster));
            }
        }
    }
}
