namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// A data type that configures a block's element type, with the thumbnail it stores for it
/// (null when it stores none).
/// </summary>
internal sealed record UmbracoThumbnailHolder(Guid DataTypeId, string? Thumbnail);
