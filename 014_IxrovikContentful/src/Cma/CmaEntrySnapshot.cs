using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// One saved state of an entry from its snapshot history: when and by whom it was made, the entry
/// fields it holds and, where the snapshot states it, the entry version it was taken at.
/// </summary>
public sealed record CmaEntrySnapshot(string Id, DateTimeOffset CreatedAt, string? CreatedBy,
    JsonObject Fields, int? Version);
