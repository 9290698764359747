using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// A copy of one entry: the source, the parent to copy under, the name the copy takes (null keeps
/// the source's), whether the pages below come along, and the identities the caller asked the
/// copies to take, keyed by source item.
/// </summary>
internal sealed record ContentfulCopyRequest(
    ContentEditCoordinate Source,
    ContentEditCoordinate Parent,
    string? Name,
    bool IncludeDescendants,
    IReadOnlyDictionary<Guid, Guid> RequestedIdentities);
