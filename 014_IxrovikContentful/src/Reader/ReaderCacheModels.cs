/*
 * Declares two immutable records for reader results: one resolved document with its readability
 * and read time, and one page of kind/id rows with paging values.
 */
namespace Ixrovik.Contentful.Reader;

using System.Text.Json.Nodes;

public sealed record ContentfulTargetResolution
(// ContentfulTargetResolution reader model type
     ContentfulResourceKind Kind,
     string Id,
     bool Readable,
     JsonObject Document,
     DateTimeOffset ReadUtc
 );
/// <summary>
/// Total is nullable, so a page can be stored without a known total count.
/// </summary>
public sealed record ContentfulCachedPage
(// ContentfulCachedPage reader model type
     string Address,
     IReadOnlyList<(ContentfulResourceKind Kind, string Id)> Rows,
     int? Total,
     int Skip,
     int Limit,
     int IndexCount,
     string Next,
     DateTimeOffset ReadUtc,
     DateTimeOffset AsOf
 );
