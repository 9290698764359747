/*
 * Immutable records that carry Contentful data: content-type summaries with their fields, a
 * mapping preview with a flat node list, and entries whose field values stay as raw JSON.
 */
using System.Text.Json;

namespace Ixrovik.Contentful.Server.Mounts;

internal sealed record ContentfulFieldSummary(string Id, string Name, string Type);

internal sealed record ContentfulTypeSummary(
    string Id,
    string Name,
    string DisplayField,
    int? Entries,
    IReadOnlyList<ContentfulFieldSummary> Fields);

/// <summary>
/// Nodes hold no child lists; each points to its parent through the ParentId string.
/// </summary>
internal sealed record ContentfulPreviewNode(
    string Id,
    string Name,
    string ContentType,
    string ParentId,
    string Slug);

internal sealed record ContentfulMappingPreview(
    ContentfulContentMapping Detected,
    ContentfulContentMapping Mapping,
    string SpaceName,
    IReadOnlyList<ContentfulTypeSummary> ContentTypes,
    IReadOnlyList<ContentfulPreviewNode> Tree,
    bool Truncated);

/// <summary>
/// Field values are kept as unparsed JsonElement, keyed by string.
/// </summary>
internal sealed record ContentfulPreviewEntry(
    string Id,
    string ContentType,
    IReadOnlyDictionary<string, JsonElement> Fields);
