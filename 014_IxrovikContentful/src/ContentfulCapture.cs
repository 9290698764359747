using System.Text.Json.Nodes;

namespace Ixrovik.Contentful;

/// <summary>
/// What a delete's backup captured of the entry's published state: the state, the published
/// fields of a changed entry, and why a draft-only capture is incomplete.
/// </summary>
internal sealed record ContentfulCapture(ContentfulRestoreState State, JsonObject? PublishedFields = null,
    string? IncompleteReason = null);
