/*
 * Defines immutable value-equality records: one entry's raw field values with provenance, and one
 * link from an entry field to a target.
 */
namespace Ixrovik.Contentful;

public sealed record ContentfulEntryValues(
    Guid ItemId,
    string EntrySysId,
    string ContentTypeId,
    ContentfulRawFields Fields,
    ContentfulValueProvenance Provenance);

/// <summary>
/// Each row identifies source and target by both item Guid and sys id, scoped to one field and
/// locale.
/// </summary>
public sealed record ContentfulLinkRow(
    Guid SourceItemId,
    string SourceSysId,
    string FieldId,
    string Locale,
    ContentfulLinkTargetKind TargetKind,
    string TargetSysId,
    Guid TargetItemId,
    ContentfulLinkPlacement Placement,
    string SourceContentTypeId);
