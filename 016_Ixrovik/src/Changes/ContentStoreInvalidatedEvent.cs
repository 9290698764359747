/*
 * Signals that a whole store is invalidated, carrying the store name, an invalidation descriptor
 * and the time.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Changes;

/// <summary>Invalidates one whole store rather than one observed change.</summary>
public sealed class ContentStoreInvalidatedEvent
{
    public ContentStoreInvalidatedEvent(
        string storeName,
        StoreInvalidation invalidation,
        DateTimeOffset occurredAtUtc)
    {
        // Null, empty or whitespace-only names throw ArgumentException; a null invalidation throws
        // ArgumentNullException.
        if (string.IsNullOrWhiteSpace(storeName))
            throw new ArgumentException("A store-wide invalidation names its store.", nameof(storeName));
        StoreName = storeName;
        Invalidation = invalidation ?? throw new ArgumentNullException(nameof(invalidation));
        OccurredAtUtc = occurredAtUtc;
    }

    public string StoreName { get; }
    public StoreInvalidation Invalidation { get; }
    public DateTimeOffset OccurredAtUtc { get; }
}
