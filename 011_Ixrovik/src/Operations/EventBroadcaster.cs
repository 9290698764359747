/*
 * Turns committed content events into edit-history records, websocket broadcasts, subscriber
 * notifications and agent trigger evaluations. Attach binds the handlers to one named database and
 * AttachStores binds them to every store in the registry; both subscribe through the same content
 * event bus. Each item handler first checks ShouldHandle, then resolves the item row, writes edit
 * operations and passes change broadcasts through a per-key debounce map guarded by _debounceLock.
 * In that map each update merges into a PendingChange and re-arms a 500 ms flush, and only the
 * latest armed flush reaches NotifyItemChanged. Deletes are handled in two phases: the deleting
 * event captures the page's main item into a bounded map, and the deleted event takes that capture
 * back out for the history record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Browse;
using Ixrovik.Changes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.Models;
using Ixrovik.Notifications;
using Ixrovik.Settings;
using Ixrovik.Settings.Cutover;
using Ixrovik.Settings.ItemBacked;
using Ixrovik.TreeIndicators;
using Ixrovik.Triggers;
using Ixrovik.Users;
using Ixrovik.Utils;

namespace Ixrovik.Operations;

/// <summary>
/// Owns the event-bus subscriptions, the debounce state and the pending delete captures. Dispose
/// only stops the trigger queue; Detach is what removes the subscriptions.
/// </summary>
public class EventBroadcaster : IDisposable
{
    /// <summary>
    /// Quiet window of the debounce. Each new update to the same key pushes the flush another 500
    /// ms out, so a burst of saves yields one item-changed broadcast about 500 ms after its last
    /// update.
    /// </summary>
    internal static readonly TimeSpan DebounceTime = TimeSpan.FromMilliseconds( 500 );

    /// <summary>
    /// Merged state of one debounce key. Field ids are unioned and the boolean flags only ever turn
    /// on. SendNotifications is ORed across updates, while Item, SessionId and a non-null
    /// VersionAction take the latest value. It is changed only under _debounceLock.
    /// </summary>
    private sealed class PendingChange
    {
        public HashSet<Guid> FieldIds { get; } = new();
        public ItemDescriptor Item { get; set; }
        public bool ChildrenChanged { get; set; }
        public bool VersionsChanged { get; set; }
        public string VersionAction { get; set; }
        public string SessionId { get; set; }
        public bool SendNotifications { get; set; }
        /// <summary>
        /// Registration token of the store, captured in catalog mode and null in single-database
        /// mode. It is compared by reference to tell a recreated store from the one the entry was
        /// built for.
        /// </summary>
        public ContentStoreRegistrationToken StoreBinding { get; set; }

        // The scheduled flush of this entry; re-armed on every update. The
        // arming stamp lets a flush recognise that a later update superseded it.
        public IDisposable Flush { get; set; }
        public object Arming { get; set; }
    }
    /// <summary>
    /// Schedules a callback after a delay and returns a handle whose Dispose cancels it. The public
    /// constructor passes ScheduleOnTimer, and the internal constructor rejects null.
    /// </summary>
    private readonly Func<TimeSpan, Action, IDisposable> _scheduleDebounce;

    // Pending main-item captures, keyed by (store, item id), bounded in size.
    private const int MaxPendingDeleteMainItems = 1024;
    private readonly EditOperationSqlStore _editOpsStore;
    private readonly IPageItemLookup _pageItemLookup;
    private readonly RecentActivityCache _activityCache;
    private readonly TriggerEvaluationQueue _triggerEvaluations;
    private readonly INotificationService _notificationService;
    private readonly SubscriptionStore _subscriptionStore;
    private readonly IContentEventBus _contentEvents;
    /// <summary>
    /// Store registry. It may be null when none is passed and the service locator has none, in
    /// which case AttachStores throws and the layout broadcaster is not created.
    /// </summary>
    private readonly IContentStores _stores;
    /// <summary>
    /// Created only when the settings backend is item-backed or not given. When it is null, every
    /// handler skips the agent-settings forwarding through its null-conditional call.
    /// </summary>
    private readonly AgentSettingsItemEventAdapter _agentSettingsEvents;
    /// <summary>
    /// Message type for store-wide invalidation notices sent to the viewers of a store.
    /// </summary>
    internal const string StoreInvalidatedMessage = "store-invalidated";
    /// <summary>
    /// Database name in single-database mode, compared case-insensitively. It is null while
    /// detached or while catalog mode is active.
    /// </summary>
    private string _attachedDatabaseName;
    /// <summary>
    /// Selects catalog mode (every listed store) over single-database mode. It is volatile because
    /// event handlers read it without taking _attachLock. It also decides the store checks in
    /// ToHistoryDescriptor and whether debounce entries and delete captures carry a store token.
    /// </summary>
    private volatile bool _catalogAttached;
    /// <summary>
    /// Handles returned by the event bus plus the layout broadcaster. DetachCore disposes and
    /// clears them, so a re-attach never leaves a second set registered.
    /// </summary>
    private readonly List<IDisposable> _contentEventSubscriptions = new();
    /// <summary>
    /// Serialises Attach, AttachStores and Detach so that the mode fields and the subscription list
    /// change together.
    /// </summary>
    private readonly object _attachLock = new();
    private readonly object _debounceLock = new();
    /// <summary>
    /// Pending debounced changes keyed by store, item id, language and version. Empty strings stand
    /// in for a missing store or language, so a null and an empty value share an entry.
    /// </summary>
    private readonly Dictionary<(string database, string itemId, string language, int version), PendingChange> _debounced = new();
    /// <summary>
    /// Main-item descriptors captured by the deleting handler and taken by the deleted handler. In
    /// catalog mode each capture carries the store token that was current at capture time.
    /// </summary>
    private readonly ConcurrentDictionary<(string StoreId, Guid ItemId), (ItemDescriptor Item, ContentStoreRegistrationToken Binding)> _pendingDeleteMainItems = new();
    /// <summary>
    /// Insertion order used only for pruning. It can hold keys that were already taken, and the
    /// same key more than once, so its count is an upper bound on the map's size.
    /// </summary>
    private readonly ConcurrentQueue<(string StoreId, Guid ItemId)> _pendingDeleteMainItemOrder = new();

    /// <summary>
    /// Public entry point. Every collaborator except the edit-operation store is optional, and
    /// debounce flushes run on one-shot thread-pool timers.
    /// </summary>
    public EventBroadcaster(
        EditOperationSqlStore editOpsStore,
        RecentActivityCache activityCache = null,
        IPageItemLookup pageItemLookup = null,
        IAgentTriggerService agentTriggerService = null,
        INotificationService notificationService = null,
        SubscriptionStore subscriptionStore = null,
        IContentEventBus contentEvents = null,
        ISettingsBackendState settingsBackendState = null,
        IContentStores stores = null )
        : this(
            ScheduleOnTimer,
            editOpsStore,
            activityCache,
            pageItemLookup,
            agentTriggerService,
            notificationService,
            subscriptionStore,
            contentEvents,
            settingsBackendState,
            stores )
    {
    }

    /// <summary>
    /// Full constructor with an injectable scheduler and store-viewer broadcast. Null collaborators
    /// fall back to the shared content event bus, the Websockets store-viewer broadcast and the
    /// registry from the service locator.
    /// </summary>
    internal EventBroadcaster( Func<TimeSpan, Action, IDisposable> scheduleDebounce,
        EditOperationSqlStore editOpsStore,
        RecentActivityCache activityCache = null,
        IPageItemLookup pageItemLookup = null,
        IAgentTriggerService agentTriggerService = null,
        INotificationService notificationService = null,
        SubscriptionStore subscriptionStore = null,
        IContentEventBus contentEvents = null,
        ISettingsBackendState settingsBackendState = null,
        IContentStores stores = null,
        Func<string, object, string, bool> broadcastToStoreViewers = null )
    {
        _scheduleDebounce = scheduleDebounce ?? throw new ArgumentNullException( nameof( scheduleDebounce ) );
        _editOpsStore = editOpsStore;
        _activityCache = activityCache;
        _pageItemLookup = pageItemLookup;
        // Trigger evaluations exist only when an agent trigger service is given. Every trigger
        // path checks this field for null before it enqueues anything.
        _triggerEvaluations = agentTriggerService == null ? null : new TriggerEvaluationQueue( agentTriggerService );
        _notificationService = notificationService;
        _subscriptionStore = subscriptionStore;
        _contentEvents = contentEvents ?? ContentEventBus.Instance;
        _broadcastToStoreViewers = broadcastToStoreViewers ?? Websockets.BroadcastMessageToStoreViewers;
        _stores = stores ?? ServiceLocator.ServiceProvider?.GetService<IContentStores>();
        // Agent-settings items are tracked only when settings live in content items; any other
        // backend kind leaves _agentSettingsEvents null.
        if( settingsBackendState == null || settingsBackendState.Kind == SettingsBackendKind.Items )
        {
            // A profiles change goes out to everyone as a data-free invalidation. Every other
            // agent-settings message carries its payload, but only to the unrestricted audience.
            Action<string, AgentSettingsChangedEvent> broadcast = ( messageType, payload ) =>
            {
                if( string.Equals( messageType, "agent-profiles-changed", StringComparison.Ordinal ) )
                {
                    Websockets.BroadcastDataFreeInvalidationToEveryone( messageType );
                    return;
                }

                Websockets.BroadcastMessageToUnrestrictedAudience( messageType, payload );
            };

            _agentSettingsEvents = new AgentSettingsItemEventAdapter( broadcast, ContractAgentSettingsItemGraph.Instance );
        }
    }

    /// <summary>
    /// Gate for every edit-history write. It returns false inside a TrackEditOperationDisabler
    /// scope and when the ambient account has no name, so anonymous and system work leaves no
    /// history.
    /// </summary>
    private bool ShouldTrackEditOperations()
    {
        if( AmbientScope<bool, Ixrovik.Operations.TrackEditOperationDisabler>.CurrentValue )
        {
            return false;
        }

        if( string.IsNullOrEmpty( AmbientAccounts.DescribeAmbient()?.Name ) )
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// User stamped on each operation. It falls back to "unknown" without an ambient account and
    /// marks the user as AI when the current edit session's user has a non-empty agent id.
    /// </summary>
    private User BuildOperationUser()
    {
        var agentId = AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue?.User?.AgentId;
        return new User
        {
            Name = AmbientAccounts.DescribeAmbient()?.Name ?? "unknown",
            Ai = !string.IsNullOrEmpty( agentId ),
            AgentId = agentId,
        };
    }

    /// <summary>
    /// Guid.Empty outside an edit session. The debounce also records this id, so the session of the
    /// latest update in a burst is the one broadcast.
    /// </summary>
    private Guid GetOperationSessionId()
    {
        return AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue?.SessionId ?? Guid.Empty;
    }

    // The page row of the affected item for its store, item, locale and
    // version; falls back to the affected item itself.
    private ContractRow MainRowOf( ContractRow affectedItem )
    {
        // Looks up the page row with the affected row's own store, item, locale and version. A
        // null row gives null, and a missing lookup or a lookup miss gives the affected row
        // itself.
        return affectedItem == null ? null : _pageItemLookup?.FindPageRow( affectedItem.StoreId, affectedItem.ItemId, affectedItem.Locale, affectedItem.Version ) ?? affectedItem;
    }

    // The place of the page a change belongs to, for trigger scope.
    // Person-read stores have no place.
    private static string PlaceOfPage( ContentRef page, ContractRow mainItem )
    {
        // Person-read stores never expose a place, even when a page is known.
        if( page == null || PersonReadRoute.ReadsAsPerson( page.StoreId ) )
        {
            return null;
        }

        // Reuses the main row's place when it is the same item in the same store (store ids
        // compared ordinally), which avoids a second read.
        if( mainItem != null && mainItem.ItemId == page.ItemId && string.Equals( mainItem.StoreId, page.StoreId, StringComparison.Ordinal ) )
        {
            return mainItem.Place;
        }

        // Read failures leave the trigger without a page place rather than dropping the trigger.
        try
        {
            return ContractRowReads.Describe( page.StoreId, page.ItemId, page.Locale, null )?.Place;
        }
        catch( Exception )
        {
            return null;
        }
    }

    private ItemDescriptor GetMainItemDescriptor( ContractRow affectedItem )
    {
        // Null in, null out; otherwise the history descriptor of the page row found by MainRowOf.
        return affectedItem == null ? null : ToHistoryDescriptor( MainRowOf( affectedItem ) );
    }

    // History wire descriptor for a CONTRACT row; null passes through.
    private ItemDescriptor ToHistoryDescriptor( ContractRow row )
    {
        if( row == null )
        {
            return null;
        }

        // In catalog mode a row from a store that is not listed throws. Each handler catches the
        // exception, logs it and abandons its remaining work for that event.
        if( _catalogAttached && !ContractStoreList.IsListed( _stores, row.StoreId ) )
        {
            throw new InvalidOperationException( "An explicit known store is required for event history." );
        }

        var descriptor = row.ToWireDescriptor();
        // The wire descriptor's Database is replaced with the store id, so history records always
        // name stores by id.
        descriptor.Database = row.StoreId;
        return descriptor;
    }

    private ItemDescriptor ToHistoryDescriptor( ContentItemDescriptor item )
    {
        if( item == null )
        {
            return null;
        }

        if( _catalogAttached && !ContractStoreList.IsListed( _stores, item.StoreId ) )
        {
            throw new InvalidOperationException( "An explicit known store is required for event history." );
        }

        return new ItemDescriptor
        {
            Id = item.Id.ToString(),
            Name = item.Name,
            Path = item.Path,
            Version = item.Version,
            Language = item.LanguageName,
            Database = _catalogAttached ? item.StoreId : ContractPublishReads.StoreIdNamed( item.StoreId ),
        };
    }

    // Human display path of any item for notification text and
    // event-history labels, falling back to its place.
    internal static string DisplayPathOf( ContractRow row )
    {
        // Null rows give null. A null display path, or any failure while resolving the store or
        // its browse view, falls back to the row's place.
        if( row == null )
        {
            return null;
        }

        try
        {
            return ContentDisplayPaths.Get( ContractPublishReads.Stores?.Resolve( row.StoreId )?.Browse, row.Stub.Reference ) ?? row.Place;
        }
        catch( Exception )
        {
            return row.Place;
        }
    }

    // Distinct ancestor ids of an item, nearest first.
    private IReadOnlyList<Guid> Ancestors( ContentItemDescriptor item )
    {
        // Returns an empty list for a null item. On a read failure it logs and returns whatever
        // ids were collected before the failure.
        var result = new List<Guid>();
        if( item == null )
        {
            return result;
        }

        try
        {
            var ancestry = ContractPublishReads.Ancestors( ReadStore( item ), item.Id, item.LanguageName, item.Version );
            if( ancestry != null )
            {
                // The item's own id is seeded as already seen, so it never appears in the result
                // and repeated ids are kept only once.
                var seen = new HashSet<Guid> { item.Id };
                // Walks the ancestry from its end. For a root-first list [root, A, B], the result
                // is [B, A, root].
                for( var i = ancestry.Count - 1; i >= 0; i-- )
                {
                    var id = ancestry[i].Reference.ItemId;
                    if( seen.Add( id ) )
                    {
                        result.Add( id );
                    }
                }
            }
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Error getting ancestors for {item?.Id}", ex );
        }

        return result;
    }

    private static string DescribeForLog( ContentItemDescriptor item )
    {
        // Prefers the path and falls back to the braced id when the path is null; a null item
        // gives null.
        return item?.Path ?? ( item == null ? null : ContentIdFormat.Braced( item.Id ) );
    }

    private static string DescribeForLog( ContractRow row )
    {
        return row?.Place ?? ( row == null ? null : ContentIdFormat.Braced( row.ItemId ) );
    }

    // Write failures must never break content edits - the edit has
    // already happened, so any failure is caught and logged.
    private void TryStoreOperation( EditOperation op, string logContext )
    {
        // A null operation is ignored. The catch keeps a storage failure from reaching the handler
        // that called this method.
        if( op == null )
        {
            return;
        }

        try
        {
            _editOpsStore.AddEditOperation( op );
        }
        catch( Exception ex )
        {
            TraceLogResolver.Resolve().Error<EventBroadcaster>( "[EventBroadcaster] Failed to add edit operation (" + op.Type + ") for " + logContext, ex );
        }
    }

    /// <summary>
    ///     Subscribes once over every store in the content store registry.
    /// </summary>
    public void AttachStores()
    {
        // The registry check happens before locking, so a missing registry throws even when
        // catalog mode is already active.
        if( _stores == null )
        {
            throw new InvalidOperationException( "Catalog event attachment requires a content store registry." );
        }

        lock( _attachLock )
        {
            // Calling this again is a no-op while catalog mode holds.
            if( _catalogAttached )
            {
                return;
            }

            // DetachCore resets _catalogAttached, so the flag is set only after it runs; a
            // previously attached single database is dropped at the same step.
            DetachCore();
            _catalogAttached = true;
            SubscribeCore();
        }
    }

    public void Attach( string dbName )
    {
        try
        {
            var logger1 = TraceLogResolver.Resolve();
            logger1.Debug<EventBroadcaster>( "[EventBroadcaster] Attaching to database: " + dbName );

            // A blank name leaves the current attachment untouched and only logs. Attach never
            // throws, because its failures are logged instead.
            if( string.IsNullOrWhiteSpace( dbName ) )
            {
                var logger = TraceLogResolver.Resolve();
                logger.Debug<EventBroadcaster>( "[EventBroadcaster] No database name - event broadcasting will not work" );
                return;
            }

            // Re-attaching to the same database must not register the
            // handlers a second time.
            lock( _attachLock )
            {
                // The same name in any letter case is a no-op. Any other name, including a switch
                // out of catalog mode where the name is null, replaces the current subscriptions.
                if( string.Equals( _attachedDatabaseName, dbName, StringComparison.OrdinalIgnoreCase ) )
                {
                    return;
                }

                DetachCore();
                _attachedDatabaseName = dbName;
                SubscribeCore();
            }

            var logger2 = TraceLogResolver.Resolve();
            logger2.Debug<EventBroadcaster>( "[EventBroadcaster] Successfully attached event handlers to database: " + dbName );
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Failed to attach to database '{dbName}'", ex );
        }
    }

    /// <summary>
    /// Must run under _attachLock after the mode fields are set, because the handlers read those
    /// fields from the first event onwards. Every handle is kept so DetachCore can dispose it.
    /// </summary>
    private void SubscribeCore()
    {
        // After commit, so the history write and the broadcast follow the
        // stored change.
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemSavedEvent>( ContentEventPhase.Notification, OnContentItemSaved ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemCreatedEvent>( ContentEventPhase.Notification, OnContentItemCreated ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemDeletingEvent>( ContentEventPhase.Notification, OnContentItemDeleting ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemDeletedEvent>( ContentEventPhase.Notification, OnContentItemDeleted ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemMovedEvent>( ContentEventPhase.Notification, OnContentItemMoved ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemRenamedEvent>( ContentEventPhase.Notification, OnContentItemRenamed ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemVersionAddedEvent>( ContentEventPhase.Notification, OnContentItemVersionAdded ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentItemVersionRemovedEvent>( ContentEventPhase.Notification, OnContentItemVersionRemoved ) );
        _contentEventSubscriptions.Add( _contentEvents.Subscribe<ContentStoreInvalidatedEvent>( ContentEventPhase.Notification, OnContentStoreInvalidated ) );
        // The layout broadcaster needs the store registry. It is kept in the same list because it
        // is disposable and must be detached with the other subscriptions.
        if( _stores != null )
        {
            _contentEventSubscriptions.Add( new LayoutChangeBroadcaster( _contentEvents, _stores, ( payload, item ) => Websockets.BroadcastMessageToEveryoneWithReadAccessToItem( "layoutChanged", payload, item ) ) );
        }
    }

    public void Detach()
    {
        lock( _attachLock )
        {
            DetachCore();
        }
    }

    /// <summary>
    /// Expects _attachLock to be held. It returns the instance to the unattached state: neither
    /// mode is active, no handlers are registered, and no debounced or captured state remains.
    /// </summary>
    private void DetachCore()
    {
        _catalogAttached = false;
        foreach( var subscription in _contentEventSubscriptions )
        {
            subscription.Dispose();
        }

        _contentEventSubscriptions.Clear();
        _attachedDatabaseName = null;

        // Disposing the flush handles cancels pending timers. A flush that has already started
        // finds no matching entry and returns without broadcasting, so nothing armed before a
        // detach goes out.
        lock( _debounceLock )
        {
            foreach( var pending in _debounced.Values )
            {
                pending.Flush?.Dispose();
            }

            _debounced.Clear();
        }

        // The capture map and its order queue are cleared separately because the two are not
        // updated atomically.
        _pendingDeleteMainItems.Clear();
        while( _pendingDeleteMainItemOrder.TryDequeue( out _ ) )
        {
        }
    }

    private bool ShouldHandle( ContentItemEvent contentEvent )
    {
        // Drops null events, events whose notifications are suppressed, and events from stores
        // outside the current attachment.
        return contentEvent != null
            && !contentEvent.NotificationsSuppressed
            && MatchesAttachedStore( contentEvent.DatabaseName );
    }

    private bool MatchesAttachedStore( string storeId )
    {
        // In catalog mode the store must be listed in the registry. Otherwise the name must equal
        // the attached database ignoring case, so with "Master" attached, an event for "master"
        // matches.
        return _catalogAttached
            ? ContractStoreList.IsListed( _stores, storeId )
            : string.Equals( storeId, _attachedDatabaseName, StringComparison.OrdinalIgnoreCase );
    }

    /// <summary>
    /// Three routes: a person-read store without a current person route yields nothing; catalog
    /// mode reads by store id at the event's exact coordinates; single-database mode converts the
    /// name to a store id first.
    /// </summary>
    private ContractRow ResolveItem( ContentItemEvent contentEvent )
    {
        var storeId = contentEvent.DatabaseName;

        // A person-read store resolves nothing without a current person route.
        if( PersonReadRoute.ReadsAsPerson( storeId ) && PersonReadRoute.Current == null )
        {
            return null;
        }

        // Catalog events name the store id; the row must come from that store.
        if( _catalogAttached )
        {
            // In catalog mode a row from a different store than the event named throws. The
            // calling handler then logs the failure and skips its remaining work.
            var row = ContractRowReads.Describe( storeId, contentEvent.ItemId, contentEvent.LanguageName, contentEvent.Version );
            if( row != null && !string.Equals( row.StoreId, storeId, StringComparison.Ordinal ) )
            {
                throw new InvalidOperationException( "The event reader returned an item from another store." );
            }

            return row;
        }

        // The event names the database's NAME; the contract reader takes
        // the store id. Unregistered database names resolve to nothing.
        var storeId2 = ContractPublishReads.StoreIdNamed( storeId );
        if( storeId2 == null )
        {
            return null;
        }

        // The event's language/version when named, else the default row.
        if( !string.IsNullOrWhiteSpace( contentEvent.LanguageName ) && contentEvent.Version > 0 )
        {
            var exact = ContractRowReads.Describe( storeId2, contentEvent.ItemId, contentEvent.LanguageName, contentEvent.Version );
            return exact ?? ContractRowReads.Describe( storeId2, contentEvent.ItemId );
        }

        return ContractRowReads.Describe( storeId2, contentEvent.ItemId );
    }

    private static ContentTypeView TypeOf( ContractRow row )
    {
        try
        {
            // Null for a null registry, an unknown store or a failed type read. The save handler
            // then records field edits without field names or types.
            return ContractRowReads.Stores?.Resolve( row.StoreId )?.Types?.DescribeTypeOf( row.Stub.Reference );
        }
        catch( Exception )
        {
            return null;
        }
    }

    // Ancestor walks keep the item's store.
    private string ReadStore( ContentItemDescriptor item )
    {
        return item.StoreId;
    }

    /// <summary>
    /// With no row, the event's own identity is used. Its name and path are blanked for person-read
    /// stores, and Database keeps the event's store value as given.
    /// </summary>
    private ItemDescriptor ToDescriptor( ContentItemEvent contentEvent, ContractRow item = null )
    {
        // Without a resolved row, the event's own identity is used so the
        // broadcast still goes out.
        return item != null
            ? ToHistoryDescriptor( item )
            : new ItemDescriptor( contentEvent.ItemId, contentEvent.LanguageName, contentEvent.Version ) { Name = FactOf( contentEvent, contentEvent.Name ), Path = FactOf( contentEvent, contentEvent.Path ), Database = contentEvent.DatabaseName };
    }

    private static string FactOf( ContentItemEvent contentEvent, string fact )
    {
        // Hides a name or path whenever the event's store reads as a person.
        return contentEvent != null && PersonReadRoute.ReadsAsPerson( contentEvent.DatabaseName ) ? null : fact;
    }

    private static string TitleNameOf( ContentItemEvent contentEvent )
    {
        // Falls back to the braced item id when the name is hidden or missing.
        return FactOf( contentEvent, contentEvent.Name ) ?? ContentIdFormat.Braced( contentEvent.ItemId );
    }

    /// <summary>
    /// For person-read stores, returns a new descriptor holding only id, store, language and
    /// version. Any other descriptor, or null, is returned as the same instance.
    /// </summary>
    internal static ItemDescriptor NoticeItem( ItemDescriptor descriptor )
    {
        return descriptor == null || !PersonReadRoute.ReadsAsPerson( descriptor.Database )
            ? descriptor
            : new ItemDescriptor { Id = descriptor.Id, Database = descriptor.Database, Language = descriptor.Language, Version = descriptor.Version };
    }

    // A related item (parent, move source) named only by its id in the
    // event: its name and path are not known here, so they stay empty.
    private ItemDescriptor RelatedItem( ContentItemEvent contentEvent, Guid itemId )
    {
        // Version 0 means that every change reported on a parent, from any child or event type,
        // merges under one debounce key per store, parent and language.
        var item = ToDescriptor( contentEvent );
        item.Id = itemId.ToString();
        item.Name = null;
        item.Path = null;
        item.Version = 0;
        return item;
    }

    private static void InvalidateAgentCatalogIfRelevant( ContentItemEvent contentEvent )
    {
        if( InvalidatesAgentCatalog( contentEvent, SettingsStoreEvents.IsFromSettingsStore ) )
        {
            TraceLogResolver.Resolve().Debug<EventBroadcaster>( "[EventBroadcaster] Agent skill/tool changed (" + contentEvent.Path + ") - invalidating skill catalog cache" );
            AgentSkillHelper.InvalidateSkillCatalog();
        }
    }

    /// <summary>
    /// Returns true for skill and tool templates and false for any other non-empty template. An
    /// empty template id defers to the settings-store predicate, or counts as relevant when no
    /// predicate is given.
    /// </summary>
    internal static bool InvalidatesAgentCatalog( ContentItemEvent contentEvent, Func<ContentItemEvent, bool> isSettingsStore )
    {
        if( contentEvent == null )
        {
            return false;
        }

        var templateId = contentEvent.TemplateId;
        if( templateId == Ids.AgentSkillTemplateId || templateId == Ids.AiToolTemplateId )
        {
            return true;
        }

        return templateId != Guid.Empty ? false : isSettingsStore == null ? true : isSettingsStore( contentEvent );
    }

    private static ISystemFieldsExtension SystemFieldsOf( string storeId )
    {
        // Null for a blank store id or a lookup failure, which makes every field count as content
        // in RoleOf.
        if( string.IsNullOrWhiteSpace( storeId ) )
        {
            return null;
        }

        try
        {
            return PersonReadRoute.Extensions?.Of<ISystemFieldsExtension>( storeId );
        }
        catch( Exception )
        {
            return null;
        }
    }

    private static SystemFieldRole RoleOf( ISystemFieldsExtension systemFields, Guid fieldId )
    {
        // The empty field id or a missing extension counts as having no role.
        return fieldId == Guid.Empty || systemFields == null ? SystemFieldRole.None : systemFields.RoleOf( fieldId );
    }

    // A field with a system role is provenance written by the save, not
    // content visible to editors.
    private static bool IsSaveStamp( ISystemFieldsExtension systemFields, Guid fieldId )
    {
        return RoleOf( systemFields, fieldId ) != SystemFieldRole.None;
    }

    // Sort order is structural - a change is reported on the parent's children.
    private static bool IsSortOrder( ISystemFieldsExtension systemFields, Guid fieldId )
    {
        return RoleOf( systemFields, fieldId ) == SystemFieldRole.SortOrder;
    }

    /// <summary>
    /// Order: resolve the row, forward to agent settings and the skill catalog, split the field
    /// changes into content and system roles, write history, record activity, queue a trigger, then
    /// debounce broadcasts for the item and, when sort order changed, for its parent.
    /// </summary>
    private void OnContentItemSaved( ContentItemSavedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        try
        {
            var item = ResolveItem( contentEvent );
            var descriptor = ToDescriptor( contentEvent, item );

            _agentSettingsEvents?.OnSaved( contentEvent );
            InvalidateAgentCatalogIfRelevant( contentEvent );

            var systemFields = SystemFieldsOf( contentEvent.DatabaseName );
            // Null when the event carries no field list. Otherwise it is the changed ids minus
            // every field with a system role.
            var changedContentFieldIds = contentEvent.FieldChanges?.Select( change => change.FieldId )
                .Where( id => !IsSaveStamp( systemFields, id ) )
                .ToList();
            // Sort order has a system role, so it never counts as a content change. It is reported
            // as a children change on the parent instead.
            var sortOrderChanged = contentEvent.FieldChanges?.Any( change => IsSortOrder( systemFields, change.FieldId ) ) == true;

            // Agent profile changes refresh the catalog for every listener with
            // a data-free invalidation.
            if( contentEvent.TemplateId == Ids.IxrovikSettingsTemplateId && ( contentEvent.FieldChanges?.Any( change => change.FieldId == Ids.DefaultAgentProfileFieldId ) == true ) )
            {
                Websockets.BroadcastDataFreeInvalidationToEveryone( "agent-profiles-changed" );
            }

            // History, activity and triggers need a user-origin save, a resolved row and an
            // explicit field list. Saves from any other origin still reach the broadcasts below.
            if( contentEvent.Origin == ContentEventOrigin.User && item != null && contentEvent.FieldChanges != null )
            {
                var main = MainRowOf( item );

                // System-field changes stay out of the history. One batch
                // write for the whole save.
                if( ShouldTrackEditOperations() )
                {
                    // The type is read once per save and reused to name each changed field.
                    var operationType = TypeOf( item );
                    var storedFieldOperations = new List<EditOperation>();
                    foreach( var change in contentEvent.FieldChanges )
                    {
                        if( IsSaveStamp( systemFields, change.FieldId ) )
                        {
                            continue;
                        }

                        var fieldType = operationType?.Field( change.FieldId );
                        // A removed field is stored with a null value. When no type name is known,
                        // the title uses the field id as text.
                        storedFieldOperations.Add( new EditFieldOperation
                        {
                            Type = "edit-field",
                            FieldId = change.FieldId,
                            ItemId = item.ItemId,
                            OldValue = change.OriginalValue,
                            Value = change.RemoveField ? null : change.Value,
                            Date = DateTime.UtcNow,
                            Id = Guid.NewGuid().ToString(),
                            SessionId = GetOperationSessionId(),
                            User = BuildOperationUser(),
                            FieldName = fieldType?.Name,
                            FieldType = fieldType?.TypeKey,
                            Title = EditHistoryLabels.ForFieldEdit( item.Name, fieldType?.Name ?? change.FieldId.ToString() ),
                            Description = DisplayPathOf( item ),
                            MainItem = ToHistoryDescriptor( main ),
                            MainItemPath = DisplayPathOf( main ),
                        } );
                    }

                    // If the batch write fails, each operation is retried on
                    // its own.
                    try
                    {
                        // One batch call per save. On failure, each operation is retried alone, so
                        // one bad record does not lose the rest.
                        _editOpsStore.AddEditOperations( storedFieldOperations );
                    }
                    catch( Exception ex )
                    {
                        var storeCatalog = DescribeForLog( item );
                        TraceLogResolver.Resolve().Error<EventBroadcaster>( $"[EventBroadcaster] Failed to add {storedFieldOperations.Count} edit operations for {storeCatalog}; retrying individually", ex );
                        foreach( var fieldOperation in storedFieldOperations )
                        {
                            TryStoreOperation( fieldOperation, storeCatalog );
                        }
                    }
                }

                // A save that touches only system fields does not count as recent activity.
                if( changedContentFieldIds?.Count > 0 )
                {
                    _activityCache?.OnItemModified( new ContentItemAddress( item.StoreId, item.ItemId ), DateTime.UtcNow );
                }

                // Page-scoped item-modified trigger; the evaluation runs on
                // the trigger queue.
                if( _triggerEvaluations != null && changedContentFieldIds?.Count > 0 )
                {
                    // The trigger is scoped to the page of the item. Its path is hidden for
                    // person-read stores, and ancestor ids are sent only for stores whose places
                    // follow content.
                    var pageRef = TriggerPageScope.PageOf( item.Stub );
                    var triggerSpec = new TriggerEventData
                    {
                        TriggerName = "item-modified",
                        CoordinateVersion = 1,
                        Store = item.StoreId,
                        Language = item.Locale,
                        ItemVersion = item.Version,
                        OccurredAtUtc = DateTime.UtcNow,
                        Source = "EventBroadcaster.OnContentItemSaved",
                        UserId = AmbientAccounts.DescribeAmbient()?.Name,
                        ItemId = item.ItemId,
                        ItemPath = PersonReadRoute.ReadsAsPerson( item.StoreId ) ? null : item.Place,
                        AncestorIds = TriggerPathAnchors.PlacesFollowContent( item.StoreId ) ? ContractBrowseTree.AncestorIdsOf( item.StoreId, item.ItemId )?.ToList() : null,
                    };
                    triggerSpec.Metadata["itemId"] = item.ItemId.ToString( "D" );
                    TriggerPageScope.Name( triggerSpec, pageRef, PlaceOfPage( pageRef, main ) );
                    triggerSpec.Metadata["templateId"] = contentEvent.TemplateId.ToString();
                    // Counts only the content fields, not the system stamps that came with the
                    // same save.
                    triggerSpec.Metadata["fieldChangeCount"] = changedContentFieldIds.Count.ToString();
                    _triggerEvaluations.Enqueue( "item-modified", triggerSpec );
                }
            }

            // The saved item is announced only when content fields changed
            // (or the save carried no field list at all).
            if( contentEvent.FieldChanges == null || changedContentFieldIds.Count > 0 )
            {
                // Only user-origin saves can lead to subscriber notifications; other saves still
                // broadcast.
                DebouncedNotifyItemChanged( descriptor, changedContentFieldIds, sendNotifications: contentEvent.Origin == ContentEventOrigin.User );
            }

            if( sortOrderChanged )
            {
                DebouncedNotifyItemChanged(
                    RelatedItem( contentEvent, contentEvent.ParentId ),
                    childrenChanged: true,
                    sendNotifications: contentEvent.Origin == ContentEventOrigin.User );
            }
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( "[EventBroadcaster] Error handling Core saved event", ex );
        }
    }

    /// <summary>
    /// Only the parent is announced (as a children change), and only when the event names a parent.
    /// The created item's own row is read only when its history will be written.
    /// </summary>
    private void OnContentItemCreated( ContentItemCreatedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        try
        {
            _agentSettingsEvents?.OnCreated( contentEvent );
            InvalidateAgentCatalogIfRelevant( contentEvent );

            // The row is committed - resolve once for the edit-operation log.
            var item = contentEvent.Origin == ContentEventOrigin.User && ShouldTrackEditOperations() ? ResolveItem( contentEvent ) : null;

            if( contentEvent.Origin == ContentEventOrigin.User && item != null )
            {
                if( ShouldTrackEditOperations() )
                {
                    TryStoreOperation(
                        new CreateItemOperation
                        {
                            Id = Guid.NewGuid().ToString(),
                            Type = "create-item",
                            Date = DateTime.UtcNow,
                            SessionId = GetOperationSessionId(),
                            User = BuildOperationUser(),
                            MainItem = ToHistoryDescriptor( item ),
                            MainItemPath = DisplayPathOf( item ),
                            ParentId = contentEvent.ParentId,
                            TemplateId = contentEvent.TemplateId,
                            Name = item.Name,
                            ItemId = item.ItemId,
                            CreatedItemId = item.ItemId.ToString(),
                            Title = "Create " + item.Name,
                            Description = DisplayPathOf( item ),
                            Focus = item.ItemId.ToString(),
                        }, DescribeForLog( item ) );
                }

                // A created item has recent activity.
                _activityCache?.OnItemModified( new ContentItemAddress( item.StoreId, item.ItemId ), DateTime.UtcNow );
            }

            // The parent gained a child.
            if( contentEvent.ParentId != Guid.Empty )
            {
                DebouncedNotifyItemChanged(
                    RelatedItem( contentEvent, contentEvent.ParentId ),
                    childrenChanged: true,
                    sendNotifications: contentEvent.Origin == ContentEventOrigin.User );
            }
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( "[EventBroadcaster] Error handling Core created event", ex );
        }
    }

    /// <summary>
    /// A rename only reaches the agent-settings adapter; this handler writes no history and sends
    /// no broadcast.
    /// </summary>
    private void OnContentItemRenamed( ContentItemRenamedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        try
        {
            _agentSettingsEvents?.OnRenamed( contentEvent );
        }
        catch( Exception ex )
        {
            TraceLogResolver.Resolve().Error<EventBroadcaster>( "[EventBroadcaster] Error handling Core renamed event", ex );
        }
    }

    /// <summary>
    /// The row is resolved before the agent-settings forwarding, so the history record reflects the
    /// item as it is after the move.
    /// </summary>
    private void OnContentItemMoved( ContentItemMovedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        try
        {
            // Resolve once, before any other work.
            var item = ResolveItem( contentEvent );

            _agentSettingsEvents?.OnMoved( contentEvent );
            InvalidateAgentCatalogIfRelevant( contentEvent );

            if( contentEvent.Origin == ContentEventOrigin.User && item != null )
            {
                if( ShouldTrackEditOperations() )
                {
                    // The target parent is read in the item's store at its default coordinates. No
                    // parent, or a missing one, gives the plain "Move name" title and the item's
                    // place as description.
                    var targetItem = contentEvent.ParentId == Guid.Empty ? null : ContractRowReads.Describe( item.StoreId, contentEvent.ParentId );
                    TryStoreOperation( new MoveItemsOperation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "move-items",
                        Date = DateTime.UtcNow,
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        MainItem = GetMainItemDescriptor( item ),
                        ItemIds = new List<Guid> { contentEvent.ItemId },
                        TargetParentId = contentEvent.ParentId,
                        OriginalParentIds = contentEvent.OldParentId == Guid.Empty ? new Dictionary<Guid, Guid>() : new Dictionary<Guid, Guid> { { contentEvent.ItemId, contentEvent.OldParentId } },
                        Title = targetItem == null ? "Move " + item.Name : $"Move {item.Name} to '{targetItem.Name}'",
                        Description = targetItem == null ? item.Place : "To: " + targetItem.Place,
                        Focus = item.ItemId.ToString(),
                    }, DescribeForLog( item ) );
                }

                _activityCache?.OnItemModified( new ContentItemAddress( item.StoreId, item.ItemId ), DateTime.UtcNow );
            }

            // Both the new parent and the old parent changed children.
            DebouncedNotifyItemChanged(
                RelatedItem( contentEvent, contentEvent.ParentId ),
                childrenChanged: true,
                sendNotifications: contentEvent.Origin == ContentEventOrigin.User );
            DebouncedNotifyItemChanged(
                RelatedItem( contentEvent, contentEvent.OldParentId ),
                childrenChanged: true,
                sendNotifications: contentEvent.Origin == ContentEventOrigin.User );
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( "[EventBroadcaster] Error handling Core moved event", ex );
        }
    }

    /// <summary>
    /// Takes the main item captured before the delete for the same store and
    /// item id; a capture from a store registration that is no longer
    /// current is discarded.
    /// </summary>
    private ItemDescriptor TakePendingDeleteMainItem( ContentItemDeletedEvent contentEvent )
    {
        // The capture is removed whether or not it is still valid, so a stale capture is never
        // reused.
        if( !_pendingDeleteMainItems.TryRemove( ( contentEvent.DatabaseName, contentEvent.ItemId ), out var pending ) )
        {
            return null;
        }

        if( pending.Binding != null )
        {
            // A catalog capture counts only while catalog mode holds and the store token is still
            // current; a recreated store drops it.
            return _catalogAttached && ContractStoreList.IsCurrent( _stores, pending.Binding ) ? pending.Item : null;
        }

        // A capture without a token belongs to single-database mode and is discarded once catalog
        // mode is on.
        return _catalogAttached ? null : pending.Item;
    }

    /// <summary>
    /// Runs before the row is removed, so the page row of the item can still be found. It stores
    /// only the main-item descriptor for the deleted handler.
    /// </summary>
    private void OnContentItemDeleting( ContentItemDeletingEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        try
        {
            var snapshot = contentEvent.Snapshot;
            ItemDescriptor main;
            // Without a snapshot, the live row is read while it still exists.
            if( snapshot == null )
            {
                // Without an explicit snapshot, the item remains available
                // while the pre-delete handler runs.
                var captured = ResolveItem( contentEvent );
                main = GetMainItemDescriptor( captured );
            }
            else
            {
                var item = snapshot.Item;
                // A lookup that can resolve pages from a snapshot is preferred. Otherwise the
                // snapshot item itself goes through the ordinary page-item lookup, and a miss
                // keeps the snapshot item.
                var deleted = _pageItemLookup as IDeletedPageItemLookup;
                if( deleted != null )
                {
                    var row = deleted.FindPageRow( snapshot );
                    main = row == null ? ToHistoryDescriptor( item ) : ToHistoryDescriptor( row );
                }
                else
                {
                    main = ToHistoryDescriptor( _pageItemLookup?.FindPageItem( item ) ?? item );
                }
            }
            // Nothing is captured when no main item is found; the deleted handler then uses the
            // deleted item as the main item.
            if( main == null )
            {
                return;
            }

            var key = ( contentEvent.DatabaseName, contentEvent.ItemId );
            // A second delete of the same key overwrites the earlier capture. The key is also
            // enqueued again, which is why pruning skips the current key.
            _pendingDeleteMainItems[key] = (
                main,
                _catalogAttached ? ContractStoreList.TokenOf( _stores, key.DatabaseName ) : null );
            _pendingDeleteMainItemOrder.Enqueue( key );
            // Bound the map: captures never consumed are pruned oldest first.
            while( _pendingDeleteMainItemOrder.Count > MaxPendingDeleteMainItems
                && _pendingDeleteMainItemOrder.TryDequeue( out var stale ) )
            {
                if( !stale.Equals( key ) )
                {
                    _pendingDeleteMainItems.TryRemove( stale, out _ );
                }
            }
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( "[EventBroadcaster] Error handling Core deleting event", ex );
        }
    }

    /// <summary>
    /// The deleted row can no longer be read, so the descriptor comes from the event. The main item
    /// comes from the capture made by the deleting handler.
    /// </summary>
    private void OnContentItemDeleted( ContentItemDeletedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        try
        {
            var deletedItem = ToDescriptor( contentEvent );
            var mainItem = TakePendingDeleteMainItem( contentEvent );
            _agentSettingsEvents?.OnDeleted( contentEvent );
            InvalidateAgentCatalogIfRelevant( contentEvent );

            if( contentEvent.Origin == ContentEventOrigin.User && ShouldTrackEditOperations() )
            {
                TryStoreOperation(
                    new DeleteItemsOperation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "delete-items",
                        Date = DateTime.UtcNow,
                        SessionId = GetOperationSessionId(),
                        User = BuildOperationUser(),
                        MainItem = mainItem ?? deletedItem,
                        Items = new List<ItemDescriptor> { deletedItem },
                        Title = "Delete " + TitleNameOf( contentEvent ),
                        Description = FactOf( contentEvent, contentEvent.Path ),
                        Focus = contentEvent.ItemId.ToString(),
                    }, contentEvent.Path ?? contentEvent.ItemId.ToString() );
            }

            // Deletes are broadcast at once, not debounced, and this happens even when no history
            // is written.
            NotifyItemDeleted( deletedItem, contentEvent.ParentId, contentEvent.DatabaseName );

            // Remove notification subscriptions for the deleted subtree.
            if( contentEvent.Origin == ContentEventOrigin.User && _subscriptionStore != null )
            {
                // Uses the subtree ids when the event lists any; otherwise just the item's id. All
                // ids are sent as strings.
                var affectedIds = ( contentEvent.SubtreeIds.Count > 0
                    ? (IReadOnlyList<Guid>) contentEvent.SubtreeIds
                    : new[] { contentEvent.ItemId } ).Select( id => id.ToString() ).ToList();
                // The store value is taken from the event's descriptor, which is the event's store
                // as given.
                var storeName = deletedItem.Database;
                // Runs without being awaited, so the handler returns before cleanup ends. Failures
                // are logged inside the task itself.
                _ = Task.Run( async () =>
                {
                    try
                    {
                        await _subscriptionStore.DeleteByTargetIdsAsync( "item", affectedIds, storeName );
                    }
                    catch( Exception ex )
                    {
                        TraceLogResolver.Resolve().Error<EventBroadcaster>( $"[EventBroadcaster] Failed to clean notification subscriptions for deleted item {contentEvent.ItemId}", ex );
                    }
                } );
            }
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( "[EventBroadcaster] Error handling Core deleted event", ex );
        }
    }

    private void OnContentItemVersionRemoved( ContentItemVersionRemovedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        // An already-deleted row falls back to the event's own identity.
        var versionItem = ResolveItem( contentEvent );

        // History names the page row as main item when the row still resolves; otherwise both main
        // item and item use the event's identity.
        if( contentEvent.Origin == ContentEventOrigin.User && ShouldTrackEditOperations() )
        {
            TryStoreOperation(
                new RemoveVersionOperation
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = "remove-version",
                    Date = DateTime.UtcNow,
                    SessionId = GetOperationSessionId(),
                    User = BuildOperationUser(),
                    MainItem = versionItem == null ? ToDescriptor( contentEvent ) : GetMainItemDescriptor( versionItem ),
                    Item = ToDescriptor( contentEvent, versionItem ),
                    ItemId = contentEvent.ItemId,
                    Version = contentEvent.Version,
                    Title = $"Remove version {contentEvent.Version} from {TitleNameOf( contentEvent )}",
                    Description = FactOf( contentEvent, contentEvent.Path ),
                    Focus = contentEvent.ItemId.ToString(),
                }, contentEvent.Path ?? contentEvent.ItemId.ToString() );
        }

        // Marks versions changed with the "removed" action; the version is already part of the
        // debounce key.
        DebouncedNotifyItemChanged( ToDescriptor( contentEvent, versionItem ), versionsChanged: true, versionAction: "removed", sendNotifications: contentEvent.Origin == ContentEventOrigin.User );
    }

    private void OnContentItemVersionAdded( ContentItemVersionAddedEvent contentEvent )
    {
        if( !ShouldHandle( contentEvent ) )
        {
            return;
        }

        // The row is read before history and broadcast so both describe the same item.
        var item = ResolveItem( contentEvent );
        var itemDescriptor = ToDescriptor( contentEvent, item );

        if( contentEvent.Origin == ContentEventOrigin.User && ShouldTrackEditOperations() )
        {
            TryStoreOperation(
                new AddVersionOperation
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = "add-version",
                    Date = DateTime.UtcNow,
                    SessionId = GetOperationSessionId(),
                    User = BuildOperationUser(),
                    MainItem = item == null ? itemDescriptor : GetMainItemDescriptor( item ),
                    Item = itemDescriptor,
                    ItemId = contentEvent.ItemId,
                    NewVersion = contentEvent.Version,
                    Title = $"Add version {contentEvent.Version} to {TitleNameOf( contentEvent )}",
                    Description = FactOf( contentEvent, contentEvent.Path ),
                    Focus = contentEvent.ItemId.ToString(),
                }, contentEvent.Path ?? contentEvent.ItemId.ToString() );
        }

        // Inside a VersionAddedNotificationDisabler scope, both broadcasts are skipped, but the
        // history record has already been written.
        if( AmbientScope<bool, Ixrovik.Operations.VersionAddedNotificationDisabler>.CurrentValue )
        {
            return;
        }

        // Subscribers get an immediate item-version-added message with person-read facts stripped.
        // The debounced item-changed that follows never sends notifications.
        var facts = NoticeItem( itemDescriptor );
        Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
            "item-version-added",
            new ItemVersionAddedPayload { Item = facts, SessionId = GetOperationSessionId().ToString() },
            facts );
        DebouncedNotifyItemChanged( itemDescriptor, versionsChanged: true, versionAction: "added", sendNotifications: false );
    }

    /// <summary>
    /// Called by FlushDebounced with the merged change. It checks the store binding, reads the
    /// item, broadcasts item-changed filtered by read access, and notifies subscribers.
    /// </summary>
    private void NotifyItemChanged( ItemDescriptor itemDescriptor, PendingChange change )
    {
        try
        {
            // A change bound to a store registration that is no longer
            // current is dropped.
            if( change?.StoreBinding != null && ( !_catalogAttached || !ContractStoreList.IsCurrent( _stores, change.StoreBinding ) ) )
            {
                return;
            }

            // Person-read stores are not read at all and their descriptor keeps only its
            // coordinates.
            var personReads = PersonReadRoute.ReadsAsPerson( itemDescriptor?.Database );
            if( personReads )
            {
                itemDescriptor = NoticeItem( itemDescriptor );
            }

            var item = personReads ? null
                : ContractServiceReads.Read( itemDescriptor, _stores, false );

            // A successful read is the authority for the path.
            if( item != null )
            {
                // A name already on the descriptor is kept, but the path is always replaced by the
                // read item's path.
                if( string.IsNullOrEmpty( itemDescriptor.Name ) )
                {
                    itemDescriptor.Name = item.Name;
                }

                itemDescriptor.Path = item.Path;
            }
            else
            {
                var logger2 = TraceLogResolver.Resolve();
                logger2.Debug<EventBroadcaster>( $"[EventBroadcaster] Could not retrieve the item for ItemDescriptor: Id={itemDescriptor?.Id}, Language={itemDescriptor?.Language}, Version={itemDescriptor?.Version}" );
            }

            // Null when no fields were recorded, so the payload can tell "no field list" apart
            // from an empty one.
            var changedFieldIds = change?.FieldIds != null && change.FieldIds.Count > 0 ? change.FieldIds.Select( id => id.ToString() ).ToArray() : null;
            // Each flag is sent only when known; absent means unknown.
            bool? broadcastChildrenChanged = change?.ChildrenChanged == true ? true : changedFieldIds != null ? false : default(bool?);
            bool? broadcastVersionsChanged = change?.VersionsChanged == true ? true : (bool?)default;
            // The version action is sent only together with a versions flag.
            string broadcastVersionAction = change?.VersionsChanged == true ? change.VersionAction : null;

            var logPath = itemDescriptor.Path ?? itemDescriptor.Id ?? "unknown";
            var logFields = changedFieldIds != null ? changedFieldIds.Length : 0;
            var logItem = DescribeForLog( item ) ?? "null";
            TraceLogResolver.Resolve().Debug<EventBroadcaster>( $"[EventBroadcaster] Broadcasting item-changed for: {logPath} (fields: {logFields}, children: {broadcastChildrenChanged}, versions: {broadcastVersionsChanged}), readAccessFilterItem: {logItem}" );
            Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
                "item-changed",
                new ItemChangedPayload
                {
                    Item = itemDescriptor,
                    Action = "update",
                    SessionId = change?.SessionId,
                    Changes = new ItemChangedDetails
                    {
                        Fields = changedFieldIds,
                        Children = broadcastChildrenChanged,
                        Properties = change != null
                            ? change.ChildrenChanged && ( change.FieldIds == null || change.FieldIds.Count == 0 ) ? false : (bool?)true
                            : (bool?)true,
                        Versions = broadcastVersionsChanged,
                        VersionAction = broadcastVersionAction,
                    },
                },
                itemDescriptor);
            TraceLogResolver.Resolve().Debug<EventBroadcaster>( $"[EventBroadcaster] Successfully broadcasted item-changed for: {logPath}" );

            // Notify the item's subscribers. Person-read stores are
            // notified by store, id, language and version only.
            if( _notificationService != null && item != null )
            {
                if( change?.SendNotifications ?? true )
                {
                    var language = item.LanguageName ?? string.Empty;
                    _notificationService.NotifyItemSubscribersAsync(
                        item,
                        "item-changed",
                        "Item changed: " + item.Name,
                        "Changes were detected on " + (item.Path ?? item.Name),
                        new ItemChangedNotificationContext { ContextStoreId = item.StoreId, ItemId = item.Id.ToString(), ItemPath = item.Path, Language = language },
                        AmbientAccounts.DescribeAmbient()?.Name,
                        priority: "low",
                        deduplicationKey: $"item-changed:{item.Id}:{language}" );
                }
            }
            else if( _notificationService != null && personReads )
            {
                if( ( change?.SendNotifications ?? true ) && Guid.TryParse( itemDescriptor.Id, out var itemId ) )
                {
                    var language = itemDescriptor.Language ?? string.Empty;
                    _notificationService.NotifyItemSubscribersAsync(
                        itemDescriptor.Database,
                        itemId,
                        language,
                        itemDescriptor.Version,
                        "item-changed",
                        "Item changed",
                        "Changes were detected on an item you follow",
                        new ItemChangedNotificationContext { ContextStoreId = itemDescriptor.Database, ItemId = itemId.ToString(), Language = language },
                        AmbientAccounts.DescribeAmbient()?.Name,
                        priority: "low",
                        deduplicationKey: $"item-changed:{itemId}:{language}" );
                }
            }
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Error broadcasting item-changed for: {(itemDescriptor?.Path ?? itemDescriptor?.Id ?? "unknown")}", ex );
        }
    }

    /// <summary>
    /// Sends an immediate delete notice. Read access is checked against the parent at version 0,
    /// and no filter item is passed when the parent is unknown.
    /// </summary>
    private void NotifyItemDeleted( ItemDescriptor itemDescriptor, Guid parentId, string storeId )
    {
        try
        {
            var personReads = PersonReadRoute.ReadsAsPerson( storeId );
            itemDescriptor = NoticeItem( itemDescriptor );

            var logPath = itemDescriptor?.Path ?? itemDescriptor?.Id ?? "unknown";

            string logParent;
            if( parentId == Guid.Empty )
            {
                logParent = "unknown";
            }
            else
            {
                // The parent's place is only used for the log. Person-read stores and failed
                // lookups fall back to the braced parent id.
                logParent = personReads ? null : ContractPublishReads.DescribeInStoreDefault( storeId, parentId )?.Place;
                if( logParent == null )
                {
                    logParent = ContentIdFormat.Braced( parentId );
                }
            }
            TraceLogResolver.Resolve().Debug<EventBroadcaster>( $"[EventBroadcaster] Broadcasting item-deleted for: {logPath} (parent: {logParent})" );
            Websockets.BroadcastMessageToEveryoneWithReadAccessToItem(
                "item-changed",
                new ItemChangedPayload
                {
                    Item = itemDescriptor,
                    Action = "delete",
                    ParentId = parentId,
                    Changes = new ItemChangedDetails { ParentId = parentId },
                },
                parentId != Guid.Empty ? new ItemDescriptor { Id = parentId.ToString(), Database = storeId, Language = itemDescriptor.Language, Version = 0 } : null);
            TraceLogResolver.Resolve().Debug<EventBroadcaster>( $"[EventBroadcaster] Successfully broadcasted item-deleted for: {logPath}" );
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Error broadcasting item-deleted for: {(itemDescriptor?.Path ?? itemDescriptor?.Id ?? "unknown")}", ex );
        }
    }

    /// <summary>
    /// Merges one update into the pending entry for its key and re-arms the flush. Nothing is
    /// broadcast here; FlushDebounced does that after the quiet window.
    /// </summary>
    private void DebouncedNotifyItemChanged( ItemDescriptor itemDescriptor, IEnumerable<Guid> changedFieldIds = null, bool? childrenChanged = default, bool? versionsChanged = default, string versionAction = null, bool sendNotifications = true )
    {
        try
        {
            // Store, item, language and version form the identity: pending
            // changes never merge across versions.
            var itemId = itemDescriptor.Id;
            // The store registration token makes a recreated store start
            // its pending entry fresh.
            var storeId = itemDescriptor.Database ?? _attachedDatabaseName;
            // Falls back to the attached database when the descriptor names no store. In catalog
            // mode a store without a current token drops the update.
            var storeBinding = _catalogAttached ? ContractStoreList.TokenOf( _stores, storeId ) : null;
            if( _catalogAttached && storeBinding == null )
            {
                return;
            }

            // Two saves of item X, language "en", version 2 in one store share a key, while
            // version 3 gets a separate entry.
            var key = ( storeId ?? string.Empty, itemId, itemDescriptor.Language ?? string.Empty, itemDescriptor.Version );
            var fieldIds = changedFieldIds != null ? new List<Guid>( changedFieldIds ) : null;
            var sessionId = GetOperationSessionId().ToString();

            var logger = TraceLogResolver.Resolve();
            logger.Debug<EventBroadcaster>( $"[EventBroadcaster] Debouncing notification for item: {itemId} (fields: {fieldIds?.Count ?? 0}, children: {childrenChanged}, versions: {versionsChanged})" );

            lock( _debounceLock )
            {
                // A missing entry, or one bound to another store registration, is replaced and its
                // pending flush cancelled, so changes never merge across store registrations.
                if( !_debounced.TryGetValue( key, out var entry ) || !ReferenceEquals( entry.StoreBinding, storeBinding ) )
                {
                    // An entry from another store registration is replaced.
                    entry?.Flush?.Dispose();
                    entry = new PendingChange { StoreBinding = storeBinding };
                    _debounced[key] = entry;
                }

                // The latest descriptor wins, so the broadcast uses the most recent name and path.
                entry.Item = itemDescriptor;

                if( fieldIds != null )
                {
                    foreach( var fieldId in fieldIds )
                    {
                        entry.FieldIds.Add( fieldId );
                    }
                }

                if( childrenChanged == true )
                {
                    entry.ChildrenChanged = true;
                }

                if( versionsChanged == true )
                {
                    entry.VersionsChanged = true;
                    // The latest non-null action wins: "added" followed by "removed" in one burst
                    // is broadcast as "removed".
                    entry.VersionAction = versionAction ?? entry.VersionAction;
                }

                // The latest session id speaks for the burst.
                entry.SessionId = sessionId;
                // One user-origin update in a burst is enough for subscribers to be notified.
                entry.SendNotifications |= sendNotifications;

                // (Re-)schedule the quiet-window flush with a fresh arming stamp.
                entry.Flush?.Dispose();
                var arming = new object();
                entry.Arming = arming;
                // The flush closes over this entry and its arming stamp. FlushDebounced compares
                // both, so an earlier timer that still fires is ignored.
                entry.Flush = _scheduleDebounce( DebounceTime, () => FlushDebounced( key, entry, arming ) );
            }

            logger.Debug<EventBroadcaster>( $"[EventBroadcaster] Armed the debounce window for item: {itemId} (delay: {DebounceTime.TotalMilliseconds}ms)" );
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Error in DebouncedNotifyItemChanged for item: {(itemDescriptor?.Id ?? "unknown")}", ex );
        }
    }

    /// <summary>
    /// Runs on the scheduler's thread. It removes the entry under the lock, then calls
    /// NotifyItemChanged outside the lock, so an update arriving during the broadcast starts a new
    /// entry.
    /// </summary>
    private void FlushDebounced( ( string database, string itemId, string language, int version ) key, PendingChange pending, object arming )
    {
        try
        {
            lock( _debounceLock )
            {
                // A stale flush superseded by a later update (new arming
                // stamp or replaced entry) must not broadcast.
                if( pending.Arming != arming || !_debounced.TryGetValue( key, out var current ) || !ReferenceEquals( current, pending ) )
                {
                    return;
                }

                _debounced.Remove( key );
                // Disposes this flush's own timer, which has already fired.
                pending.Flush?.Dispose();
            }

            var logger = TraceLogResolver.Resolve();
            logger.Debug<EventBroadcaster>( $"[EventBroadcaster] Debounce window closed for item: {key.itemId}, notifying change" );
            NotifyItemChanged( pending.Item, pending );
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Error in debounce flush for item: {key.itemId}", ex );
        }
    }

    /// <summary>
    /// Stops only the trigger queue. Event subscriptions and pending flushes stay until Detach is
    /// called.
    /// </summary>
    public void Dispose()
    {
        _triggerEvaluations?.Stop();
    }

    private static IDisposable ScheduleOnTimer( TimeSpan due, Action callback )
    {
        // One-shot timer: the period is infinite, and disposing the timer cancels a callback that
        // has not yet run.
        return new Timer( _ => callback(), null, due, Timeout.InfiniteTimeSpan );
    }

    /// <summary>
    /// Sends a message to users on the item's page without debouncing. Failures are logged.
    /// </summary>
    public void SendMessageToPageEditors( ItemDescriptor item, Message message )
    {
        try
        {
            var logger1 = TraceLogResolver.Resolve();
            var logPath = item?.Path ?? item?.Id ?? "unknown";
            var logMessageType = message?.Type ?? "unknown";
            logger1.Debug<EventBroadcaster>( $"[EventBroadcaster] Sending message to page editors: {logMessageType} for item: {logPath}" );
            Websockets.BroadcastMessageToUsersOnPage( message, item );
            var logger = TraceLogResolver.Resolve();
            logger.Debug<EventBroadcaster>( $"[EventBroadcaster] Successfully sent message {logMessageType} to page editors for item: {logPath}" );
        }
        catch( Exception ex )
        {
            var logger = TraceLogResolver.Resolve();
            logger.Error<EventBroadcaster>( $"[EventBroadcaster] Error sending message {(message?.Type ?? "unknown")} to page editors for item: {(item?.Path ?? item?.Id ?? "unknown")}", ex );
        }
    }

    // Store-wide invalidation: a notice to the store's viewers, a skill
    // catalog reset for the settings store, and a store-wide trigger.
    private readonly Func<string, object, string, bool> _broadcastToStoreViewers;

    /// <summary>
    /// Serialised as {"store", "reason"} for the store-invalidated notice.
    /// </summary>
    [SuppressMessage( "ReSharper", "ClassNeverInstantiated.Local" )]
    internal sealed class StoreInvalidatedNotice
    {
        [JsonProperty( "store" )]
        public string Store { get; set; }

        // history-lost | restored | repointed | requested
        [JsonProperty( "reason" )]
        public string Reason { get; set; }
    }

    /// <summary>
    /// Matches on the store name and does not check NotificationsSuppressed. It resets the skill
    /// catalog for the settings store, sends one notice and queues a store-wide trigger.
    /// </summary>
    private void OnContentStoreInvalidated( ContentStoreInvalidatedEvent invalidated )
    {
        if( invalidated == null || !MatchesAttachedStore( invalidated.StoreName ) )
        {
            return;
        }

        try
        {
            if( InvalidatesAgentCatalog( invalidated, SettingsStoreEvents.IsFromSettingsStore ) )
            {
                AgentSkillHelper.InvalidateSkillCatalog();
            }

            // Reason values that are not mapped become "requested".
            var reasonWord = ReasonWord( invalidated.Invalidation.Reason );
            // One notice per invalidation.
            _broadcastToStoreViewers( StoreInvalidatedMessage,
                new StoreInvalidatedNotice { Store = invalidated.StoreName, Reason = reasonWord },
                invalidated.StoreName );

            // The trigger carries no item. Its metadata marks it as store-wide with the reason,
            // and the invalidation's hash serves as its key.
            if( _triggerEvaluations != null )
            {
                var data = new TriggerEventData
                {
                    TriggerName = "item-modified",
                    CoordinateVersion = 1,
                    Store = invalidated.StoreName,
                    OccurredAtUtc = invalidated.OccurredAtUtc.UtcDateTime,
                    Source = "EventBroadcaster.OnContentStoreInvalidated",
                };
                data.Metadata["storeWide"] = "true";
                data.Metadata["storeWideReason"] = reasonWord;
                _triggerEvaluations.Enqueue( "item-modified", data, TriggerKey( invalidated ) );
            }
        }
        catch( Exception ex )
        {
            TraceLogResolver.Resolve().Error<EventBroadcaster>( "[EventBroadcaster] Error handling a store-wide invalidation", ex );
        }
    }

    // Stable SHA-256 of the store name plus the invalidation's key.
    internal static string TriggerKey( ContentStoreInvalidatedEvent invalidated )
    {
        // The same store name and invalidation key always give the same key. The newline keeps
        // "ab"+"c" distinct from "a"+"bc". The result is "store-invalidated:" followed by 64
        // lowercase hex digits.
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash( Encoding.UTF8.GetBytes( invalidated.StoreName + "\n" + invalidated.Invalidation.Key ) );
        return "store-invalidated:" + BitConverter.ToString( bytes ).Replace( "-", string.Empty ).ToLowerInvariant();
    }

    // Any other reason falls to "requested".
    internal static string ReasonWord( StoreInvalidationReason reason )
    {
        // Maps the three named reasons to their wire words; every other value becomes "requested".
        switch( reason )
        {
            case StoreInvalidationReason.HistoryLost: return "history-lost";
            case StoreInvalidationReason.Restored: return "restored";
            case StoreInvalidationReason.Repointed: return "repointed";
            default: return "requested";
        }
    }

    internal static bool InvalidatesAgentCatalog( ContentStoreInvalidatedEvent invalidated, Func<ContentStoreInvalidatedEvent, bool> isSettingsStore )
    {
        // Unlike the item overload, a missing predicate means not relevant, so only a positive
        // settings-store check resets the catalog.
        return invalidated != null && isSettingsStore != null && isSettingsStore( invalidated );
    }
}
