using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// Metadata for one variant of a document. Every value is carried, including the
/// culture-invariant variant (<c>Culture</c> null), since a consumer may render
/// the invariant variant.
/// </summary>
public sealed record IxrovikDocumentVariant(
    string? Culture,
    string? Segment,
    string Name,
    string State,
    [property: JsonConverter(typeof(UtcInstantJsonConverter))] DateTimeOffset? UpdateDate,
    [property: JsonConverter(typeof(UtcInstantJsonConverter))] DateTimeOffset? PublishDate);
