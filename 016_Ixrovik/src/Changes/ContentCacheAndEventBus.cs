using System;
using System.Security.Cryptography;

namespace Ixrovik.Changes;

/// <summary>
/// Handlers run grouped by phase. The order of the members follows the intended sequence: caches
/// are cleared before projections rebuild, and projections rebuild before external effects.
/// </summary>
public enum ContentEventPhase
{
    Invalidation, // clear caches/indexes
    Projection, // update in-memory projections
    Notification // external side-effects
}

public enum ContentEventOrigin
{
    Local,
    Remote,
    External,
    User,
    Automation,
    ServerPipeline
}

/// <summary>
/// Fans handlers out by phase.
/// </summary>
public interface IContentEventBus
{
    /// <summary>
    /// Dispose the returned handle to stop receiving events.
    /// </summary>
    IDisposable Subscribe<TEvent>(ContentEventPhase phase, Action<TEvent> handler);
    void Publish<TEvent>(TEvent contentEvent);
}

/// <summary>
/// Narrow invalidation contract for the domain-owned content cache.
/// </summary>
public interface IContentCacheInvalidator
{
    void InvalidateAll();
    void InvalidateDatabase(string databaseName);
    void InvalidateItem(string databaseName, Guid itemId);
    /// <summary>
    /// Clears path lookups for the whole database, not for a single item.
    /// </summary>
    void InvalidatePaths(string databaseName);
}
