/*
 * Subscribes at construction to layout-change events in the notification phase and forwards each
 * qualifying one through the supplied callback, passing both the payload and the item descriptor.
 * Each event is filtered, turned into an item descriptor, and wrapped in a payload naming the
 * store, the layout kind and the originating session. The subscription stays active until Dispose
 * is called.
 */
using System;
using Ixrovik.Changes;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Realtime;

namespace Ixrovik.Operations;

/// <summary>
/// Publishes content-layout changes to browser tabs currently reading the changed item.
/// </summary>
public sealed class LayoutChangeBroadcaster : IDisposable
{
    private readonly IDisposable _subscription;

    public LayoutChangeBroadcaster(
        IContentEventBus events,
        IContentStores stores,
        Action<LayoutChangedPayload, ItemDescriptor> sendWithReadAccess)
    {
        if (events is null) throw new ArgumentNullException(nameof(events));
        if (stores is null) throw new ArgumentNullException(nameof(stores));
        if (sendWithReadAccess is null) throw new ArgumentNullException(nameof(sendWithReadAccess));
        _subscription = events.Subscribe<ContentLayoutChangedEvent>(ContentEventPhase.Notification, change =>
        {
            // Events are dropped when they are suppressed, when the item id, store or language is
            // missing, when the kind is neither shared nor final, or when the target store lacks
            // layout support.
            if (change is null || change.NotificationsSuppressed || change.ItemId == Guid.Empty
                || string.IsNullOrWhiteSpace(change.StoreId)
                || string.IsNullOrWhiteSpace(change.Language)
                || (change.Kind != LayoutKind.Shared && change.Kind != LayoutKind.Final)
                || !HasLayout(stores, change.StoreId))
                return;
            var item = new ItemDescriptor
            {
                Id = change.ItemId.ToString("D"),
                Database = change.StoreId,
                Language = change.Language,
                Version = change.Version ?? 0
            };
            sendWithReadAccess(new LayoutChangedPayload
            {
                StoreId = change.StoreId,
                Item = item,
                Kind = change.Kind == LayoutKind.Shared ? "shared" : "final",
                SessionId = change.SessionId?.ToString("D")
            }, item);
        });
    }

    private static bool HasLayout(IContentStores stores, string storeId)
    {
        // A store must be listed and report a nonzero layout capability. Any exception while
        // reading capabilities counts as no layout, so the event handler never throws here.
        if (!ContractStoreList.IsListed(stores, storeId)) return false;
        try
        {
            return stores.CapabilitiesOf(storeId).Capabilities.Layout != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose() => _subscription.Dispose();
}
