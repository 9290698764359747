using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.ContentMounts.Settings;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>Public mount connection intent for Contentful.</summary>
/// <param name="AttemptMountKey">The neutral attempt id used only for unsaved
/// preview rows; persisted mount identity remains transport metadata.</param>
/// <param name="Mapping">Optional local authoring source; the persisted mount mapping
/// is used only when this source is absent.</param>
internal sealed record ContentfulMountConnectionRequest(
    string Source,
    string AttemptId,
    string SpaceId,
    string Environment,
    string PreviewToken,
    int ExpectedMountRevision,
    int? ExpectedRevision,
    Guid MutationId,
    string? AttemptMountKey = null,
    ContentfulContentMapping? Mapping = null) : IMountConnectionRequest;
