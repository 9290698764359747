namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// A Contentful mount connected under Settings, as its stored row reads: the space and environment,
/// the API key it was made with, its tokens, where the connection came from, the row's revisions
/// and last writer, and the content mapping.
/// </summary>
/// <param name="Source">How the connection was made: <c>oauth</c> or <c>manual</c>.</param>
internal sealed record ContentfulConnectionRecord(
    string SpaceId,
    string Environment,
    string? ApiKeyId,
    string? ApiKeyName,
    string? DeliveryToken,
    string PreviewToken,
    string Source,
    int MountRevision,
    int Revision,
    Guid? LastMutationId,
    Guid UpdatedBy,
    DateTime UpdatedAtUtc,
    ContentfulContentMapping? Mapping);
