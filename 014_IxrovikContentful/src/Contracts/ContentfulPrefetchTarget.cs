namespace Ixrovik.Contentful.Contracts;

/// <summary>
///     One prefetch input: the entry identity and, when known, its native sys.id. ItemOnly targets are placed
///     without expanding their link neighborhood at the first level. Presence marks a presence-only probe target.
/// </summary>
public sealed record ContentfulPrefetchTarget(
    Guid ItemId,
    string? NativeId = null,
    bool ItemOnly = false,
    bool Presence = false);
