namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One area a template declares. Name is the area's path below the page, its segments joined by
/// <c>/</c>; Type is the area type ("single", "noComponent", or a list type); Available names the
/// component templates the area offers, and MaxComponents, where positive, bounds a list area.
/// </summary>
public sealed record SchemaArea(
    string Name,
    string? Type,
    IReadOnlyList<string>? Available = null,
    int? MaxComponents = null);
