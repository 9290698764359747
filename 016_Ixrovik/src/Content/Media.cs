namespace Ixrovik.Content;

/// <summary>A finalized upload request. One invocation never creates parent and child together.</summary>
public sealed class MediaUploadRequest
{
    /// <param name="fileName">Name or full path used to select the format; the provider does not read it from the stream.</param>
    public MediaUploadRequest(string databaseName, Guid parentId, string name, Stream data, string fileName)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        ParentId = parentId;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // The stream is held, not copied or read here, so the caller owns it and must keep it open
        // until the upload completes.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
    }

    public string DatabaseName { get; }
    public Guid ParentId { get; }
    public string Name { get; }
    public Stream Data { get; }
    public string FileName { get; }
    /// <summary>
    /// Guid.Empty means no identity was requested for the created item.
    /// </summary>
    public Guid ItemId { get; set; }
    public string? AlternateText { get; set; }
    public string? LanguageName { get; set; }
    public bool Versioned { get; set; }
    public bool OverwriteExisting { get; set; }

    /// <summary>Whether the file extension is kept in the created item name.</summary>
    public bool IncludeExtensionInItemName { get; set; }

    /// <summary>The size the consumer declared for the upload.</summary>
    public long? DeclaredSize { get; set; }
}

public sealed class MediaReplaceRequest
{
    public MediaReplaceRequest(string databaseName, Guid itemId, Stream data, string fileName)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        ItemId = itemId;
        // The stream is held, not copied, so its position and lifetime stay with the caller.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
    }

    public string DatabaseName { get; }
    public Guid ItemId { get; }
    public Stream Data { get; }
    public string FileName { get; }
    public string? LanguageName { get; set; }
    /// <summary>
    /// Zero is the default when no version is set.
    /// </summary>
    public int Version { get; set; }

    /// <summary>Expected bytes from a prior client-side selection, preserved rather than conflated with consumed bytes.</summary>
    public long? DeclaredSize { get; set; }

    /// <summary>Text verified on the same item descriptor as the write.</summary>
    public string? AlternateText { get; set; }
}

public sealed class MediaItemReceipt
{
    public MediaItemReceipt(
        Guid itemId, Guid blobId, string extension, string mimeType, long consumedSize, string revision)
    {
        ItemId = itemId;
        BlobId = blobId;
        Extension = extension;
        MimeType = mimeType;
        // The number of bytes actually read from the upload stream, as opposed to any size the
        // consumer declared.
        ConsumedSize = consumedSize;
        Revision = revision;
    }

    public Guid ItemId { get; }
    public Guid BlobId { get; }
    public string Extension { get; }
    public string MimeType { get; }
    public long ConsumedSize { get; }
    public string Revision { get; }
    public int? Width { get; set; }
    public int? Height { get; set; }

    /// <summary>
    /// Consumer URL only; null for a higher assembly to construct from the request's base path.
    /// </summary>
    public string? Url { get; set; }
}

/// <summary>Pinned attributes for one media-library item; method and extension presentation remain consumer-owned.</summary>
public sealed class MediaInfo
{
    public MediaInfo(Guid itemId, Guid blobId, string extension, string mimeType, long size)
    {
        ItemId = itemId;
        BlobId = blobId;
        Extension = extension;
        MimeType = mimeType;
        Size = size;
    }

    public Guid ItemId { get; }
    public Guid BlobId { get; }
    public string Extension { get; }
    public string MimeType { get; }
    public long Size { get; }
    public string? AltText { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? Revision { get; set; }
    public string? Url { get; set; }
}
