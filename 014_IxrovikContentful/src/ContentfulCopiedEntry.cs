using System.Text.Json.Nodes;

namespace Ixrovik.Contentful;

/// <summary>
/// One entry a copy made: the item it was copied from, the copy's item and entry ids, its type,
/// name, parent and locale, the revision it was written at, the fields written, its depth below
/// the copied root (0 for the root) and any warning its creation reported.
/// </summary>
internal sealed record ContentfulCopiedEntry(
    Guid SourceItemId,
    Guid ItemId,
    string EntryId,
    string ContentTypeId,
    string Name,
    Guid ParentItemId,
    string Locale,
    string Revision,
    JsonObject Fields,
    int Depth,
    string? Warning);
