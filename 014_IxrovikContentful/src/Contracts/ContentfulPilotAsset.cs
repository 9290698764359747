/*
 * Holds one Contentful asset as kept for the pilot, with publication defaulting to draft.
 */
using System;
using Ixrovik.Content;

namespace Ixrovik.Contentful.Contracts;

public sealed record ContentfulPilotAsset(
    Guid ItemId, string AssetSysId, string Name, string Place, string? MimeType, string? Extension,
    long? Size, int? Width, int? Height, string? Url, Guid? BlobId,
    DateTimeOffset? CreatedUtc = null, DateTimeOffset? UpdatedUtc = null,
    int? KnownVersion = null, ContentPublishState Publication = ContentPublishState.Draft)
{
    /// <summary>
    /// Computed on each read from MimeType and Extension.
    /// </summary>
    public string? TypeKey => ContentfulMediaRoles.AssetTypeKeyOf(MimeType, Extension);
}
