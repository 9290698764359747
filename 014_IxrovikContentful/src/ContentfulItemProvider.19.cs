/*
 * Supplies disposable tokens for ContentfulItemProvider: a lease that releases a refresh write
 * gate semaphore, a lease that does nothing, and a subscription token that removes its own entry
 * from the provider's shown-change subscriber registry.
 */
using Ixrovik.Content;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider : IContentfulMediaUploadStatement,
    IContentfulPublishingStatement, IContentfulHierarchyReadStatement,
    IContentfulHierarchyWriteStatement, IContentfulCreationStatement, IContentfulLocalesStatement,
    IContentfulLayoutReadStatement, IContentfulLayoutWriteStatement, Preview.IContentfulCurrentEntries, IDisposable
{
    private sealed partial record CreationFields;

    /// <summary>Holds a refresh's write gate and releases it exactly once.</summary>
    private sealed class RefreshWriteGateLease : IDisposable
    {
        private SemaphoreSlim? _gate;

        public RefreshWriteGateLease(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        /// <summary>
        /// Exchange atomically swaps the gate to null, so only the first Dispose, even under
        /// concurrent calls, receives the semaphore and releases it; later calls see null and do
        /// nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }

    /// <summary>A lease that holds nothing and releases nothing.</summary>
    private sealed class NoLease : IDisposable
    {
        /// <summary>
        /// Dispose does nothing, so one shared instance serves every caller.
        /// </summary>
        public static readonly NoLease Instance = new();

        public void Dispose()
        {
        }
    }

    /// <summary>An idempotent token that detaches only its registry entry.</summary>
    private sealed class ShownChangeSubscription : IDisposable
    {
        private long _id;
        private ContentfulItemProvider? _owner;

        public ShownChangeSubscription(ContentfulItemProvider owner, long id)
        {
            _owner = owner;
            _id = id;
        }

        public void Dispose()
        {
            // Atomically clearing the owner makes Dispose idempotent: only the first call removes
            // the id, and the token stops referencing the provider afterwards.
            ContentfulItemProvider? owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null) owner._shownChangeSubscribers.TryRemove(_id, out _);
        }
    }
}
