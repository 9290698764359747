/*
 * Bundles a person item cache and a model cache with two lookups: a selector that picks the cache
 * key for a read session, and an optional lookup from item id to resource kind and sys id. Of
 * builds the host from a ContentfulPersonItems instance, reusing that instance's cache, models and
 * key selector.
 */
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

public sealed class ContentfulScopedReadHost
{
    private readonly Func<ContentfulReadSession, ContentfulReadCacheKey> _keyOf;
    private readonly Func<Guid, (ContentfulResourceKind Kind, string SysId)?>? _knownId;

    internal ContentfulScopedReadHost(ContentfulPersonItemCache items, ContentfulModelCache models,
        Func<ContentfulReadSession, ContentfulReadCacheKey>? keyOf = null,
        Func<Guid, (ContentfulResourceKind Kind, string SysId)?>? knownId = null)
    {
        Items = items ?? throw new ArgumentNullException(nameof(items));
        Models = models ?? throw new ArgumentNullException(nameof(models));
        // Without a selector, a session is keyed by its own CacheKey.
        _keyOf = keyOf ?? (session => session.CacheKey);
        _knownId = knownId;
    }

    internal static ContentfulScopedReadHost Of(ContentfulPersonItems items,
        Func<Guid, (ContentfulResourceKind Kind, string SysId)?>? knownId = null)
    {
        ArgumentNullException.ThrowIfNull(items);

        return new ContentfulScopedReadHost(items.Cache, items.Models, items.KeyOf, knownId);
    }

    internal ContentfulPersonItemCache Items { get; }

    internal ContentfulModelCache Models { get; }

    internal ContentfulReadCacheKey KeyOf(ContentfulReadSession session)
        => _keyOf(session);

    /// <summary>
    /// Yields null when no lookup was supplied, so every id then counts as unknown.
    /// </summary>
    internal (ContentfulResourceKind Kind, string SysId)? KnownId(Guid itemId)
        => _knownId?.Invoke(itemId);
}
