using System;

namespace Ixrovik.Contentful;

/// <summary>
/// A portable listing row for a Contentful asset block or root picker.
/// </summary>
public sealed record AssetListingProjection(
    Guid Id,
    string Name,
    string Path,
    string MimeType,
    string Extension,
    string FileName,
    long? Size,
    int? Width,
    int? Height,
    DateTimeOffset? UpdatedUtc,
    ContentfulSpaceSnapshot.PublicationState Publication = null);
