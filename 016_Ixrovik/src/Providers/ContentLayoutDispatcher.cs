/*
 * Implements the layout reader and writer interfaces by forwarding each call to the same interface
 * as supplied by the store the call names. Capability<T> fetches that per-store implementation
 * from the registry and refuses a missing one, or one that is this dispatcher. Write and restore
 * calls first find the store's registration and check that the store can write, so read-only
 * stores are refused before any store code runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Providers
{
    public sealed class ContentLayoutDispatcher : ILayoutReader, ILayoutWriter, IEditableLayoutReader, IConditionalLayoutWriter, IConditionalLayoutRestoreWriter
    {
        private readonly IContentStoreRegistry _catalog;

        public ContentLayoutDispatcher(IContentStoreRegistry catalog)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        /// <summary>
        /// Reads carry no registration or writability check here. The capability the registry
        /// returns for the store alone decides the outcome.
        /// </summary>
        public LayoutDocument GetLayout(string storeId, Guid itemId, string language, int? version, LayoutKind kind)
            => Capability<ILayoutReader>(storeId).GetLayout(storeId, itemId, language, version, kind);

        public Guid? GetDefaultDeviceId(string storeId)
            => Capability<ILayoutReader>(storeId).GetDefaultDeviceId(storeId);

        public Task<ContentEditableLayoutSnapshot> GetEditableLayoutAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            CancellationToken cancellationToken = default(CancellationToken))
            => Capability<IEditableLayoutReader>(coordinate.Item.StoreId)
                .GetEditableLayoutAsync(coordinate, kind, cancellationToken);

        /// <summary>
        /// Not declared async, so an unknown or read-only store throws straight from this call
        /// rather than through the returned task.
        /// </summary>
        public Task<ContentConditionalWriteReceipt> SetLayoutAsync(
            ContentEditCoordinate coordinate,
            LayoutDocument layout,
            string expectedRevision,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ContentStoreRegistration registration = _catalog.Find(coordinate.Item.StoreId)
                ?? throw new System.Collections.Generic.KeyNotFoundException("Unknown content store: " + coordinate.Item.StoreId);
            if (!registration.Store.CanWrite)
            {
                throw new ContentReadOnlyException("The requested content store is read-only.");
            }
            return Capability<IConditionalLayoutWriter>(coordinate.Item.StoreId)
                .SetLayoutAsync(coordinate, layout, expectedRevision, cancellationToken);
        }

        /// <summary>
        /// Reports a read-only store with NotSupportedException, whereas the two asynchronous write
        /// paths use ContentReadOnlyException.
        /// </summary>
        public ContentLayoutWriteReceipt SetLayout(string storeId, Guid itemId, string language, int? version, LayoutDocument layout, string expectedRevision)
        {
            ContentStoreRegistration registration = _catalog.Find(storeId)
                ?? throw new System.Collections.Generic.KeyNotFoundException("Unknown content store: " + storeId);
            if (!registration.Store.CanWrite)
            {
                throw new NotSupportedException("The requested content store is read-only.");
            }
            return Capability<ILayoutWriter>(storeId)
                .SetLayout(storeId, itemId, language, version, layout, expectedRevision);
        }

        /// <summary>
        /// The preimage is handed to the store unchanged. As with SetLayoutAsync, the lookup and
        /// writability checks throw synchronously.
        /// </summary>
        public Task<ContentConditionalWriteReceipt> RestoreLayoutAsync(
            ContentEditCoordinate coordinate,
            LayoutKind kind,
            string expectedRevision,
            string opaquePreimage,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ContentStoreRegistration registration = _catalog.Find(coordinate.Item.StoreId)
                ?? throw new System.Collections.Generic.KeyNotFoundException("Unknown content store: " + coordinate.Item.StoreId);
            if (!registration.Store.CanWrite)
            {
                throw new ContentReadOnlyException("The requested content store is read-only.");
            }
            return Capability<IConditionalLayoutRestoreWriter>(coordinate.Item.StoreId)
                .RestoreLayoutAsync(coordinate, kind, expectedRevision, opaquePreimage, cancellationToken);
        }

        /// <summary>
        /// If the registry handed back this dispatcher, forwarding would call the same method again
        /// without end, so that case fails at once. A missing capability becomes
        /// NotSupportedException naming the interface, for example ILayoutWriter.
        /// </summary>
        private T Capability<T>(string storeId) where T : class
        {
            T capability = _catalog.GetCapability<T>(storeId);
            if (ReferenceEquals(capability, this))
            {
                throw new InvalidOperationException("A layout dispatcher cannot own its own capability.");
            }
            if (capability == null)
            {
                throw new NotSupportedException("The requested store does not support " + typeof(T).Name + ".");
            }
            return capability;
        }
    }
}
