/*
 * Records that pair a value's or snapshot's source with its origin or scope and optional as-of
 * time.
 */
namespace Ixrovik.Contentful;

public sealed record ContentfulValueProvenance(
        ContentfulValueSource Source,
        ContentfulValueOrigin Origin,
        DateTimeOffset? AsOfUtc);

public sealed record ContentfulSnapshotOrigin(
        ContentfulValueSource Source,
        ContentfulSnapshotScope Scope,
        DateTimeOffset? AsOfUtc);
