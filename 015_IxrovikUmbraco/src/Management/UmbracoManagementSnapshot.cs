/*
 * Immutable records that hold documents and media items with their values and variants; document
 * variants add publish state and schedule dates that media variants lack.
 */
namespace Ixrovik.Umbraco.Management;

/// <summary>
/// Every member is nullable, so a missing culture, segment or date stays null.
/// </summary>
public sealed record UmbracoDocumentVariant(
    string? Culture,
    string? Segment,
    string? Name,
    string? State,
    DateTimeOffset? CreateDate,
    DateTimeOffset? UpdateDate,
    DateTimeOffset? PublishDate,
    DateTimeOffset? ScheduledPublishDate,
    DateTimeOffset? ScheduledUnpublishDate);

public sealed record UmbracoDocument(
    Guid Id,
    UmbracoReference? Template,
    bool IsTrashed,
    UmbracoTypeReference DocumentType,
    IReadOnlyList<UmbracoValue> Values,
    IReadOnlyList<UmbracoDocumentVariant> Variants);

/// <summary>
/// Unlike document variants, these have no state or publish and schedule dates.
/// </summary>
public sealed record UmbracoMediaVariant(
    string? Culture,
    string? Segment,
    string? Name,
    DateTimeOffset? CreateDate,
    DateTimeOffset? UpdateDate);

public sealed record UmbracoMedia(
    Guid Id,
    bool IsTrashed,
    UmbracoTypeReference MediaType,
    IReadOnlyList<UmbracoValue> Values,
    IReadOnlyList<UmbracoMediaVariant> Variants);
