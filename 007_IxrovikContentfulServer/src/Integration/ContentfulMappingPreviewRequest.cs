using Ixrovik.Contentful.Server.Mounts;

namespace Ixrovik.Contentful.Server.Integration;

/// <summary>Bounded public input for standalone Contentful mapping preview.</summary>
/// <param name="Mapping">Optional local authoring source; the persisted mount mapping
/// is used only when this source is absent.</param>
internal sealed record ContentfulMappingPreviewRequest(
    string Source,
    string AttemptId,
    string AttemptMountKey,
    string PreviewToken,
    string SpaceId,
    string Environment,
    int ExpectedMountRevision,
    ContentfulContentMapping? Mapping = null);
