namespace Ixrovik.Content;

/// <summary>
/// A potential publish destination. Advertised targets are only configured choices: Sitecore can later
/// enable or disable a selectable target without changing its health. The adapter validates the
/// immutable key again before every invocation.
/// </summary>
public sealed class PublishTargetInfo
{
    public PublishTargetInfo(string name, string targetKey, bool isSpiRoute, PublishCapabilities capabilities)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        TargetKey = targetKey ?? throw new ArgumentNullException(nameof(targetKey));
        IsSpiRoute = isSpiRoute;
        Capabilities = capabilities;
        // Every target starts as available; a caller clears Available and sets UnavailableReason
        // when a target should not be offered.
        Available = true;
    }

    public string Name { get; }
    public string TargetKey { get; }
    public bool IsSpiRoute { get; }
    public PublishCapabilities Capabilities { get; }
    public bool Available { get; set; }
    public string? UnavailableReason { get; set; }
}

/// <summary>A publish command potentially covering one item and optionally its whole descendant tree.</summary>
public sealed class PublishItemRequest
{
    public PublishItemRequest(string databaseName, Guid itemId, string languageName, string targetKey)
    {
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        ItemId = itemId;
        LanguageName = languageName ?? throw new ArgumentNullException(nameof(languageName));
        TargetKey = targetKey ?? throw new ArgumentNullException(nameof(targetKey));
    }

    public string DatabaseName { get; }
    public Guid ItemId { get; }
    public string LanguageName { get; }
    public string TargetKey { get; }
    /// <summary>
    /// Deep, Smart and PublishRelatedItems all default to false, so only the single item is
    /// published unless they are set.
    /// </summary>
    public bool Deep { get; set; }
    public bool Smart { get; set; }
    public bool PublishRelatedItems { get; set; }
}

/// <summary>An image-like asset; <see cref="Width"/> and <see cref="Height"/> are nullable for non-images.</summary>
public sealed class MediaContent
{
    public MediaContent(string name, string extension, string mimeType)
    {
        Name = string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("A media name is required.", nameof(name)) : name;
        // Normalized so that " .PNG" and "png" both become "png". Null throws, but an empty or
        // blank extension is stored as an empty string.
        Extension = (extension ?? throw new ArgumentNullException(nameof(extension))).Trim().TrimStart('.').ToLowerInvariant();
        MimeType = string.IsNullOrWhiteSpace(mimeType) ? throw new ArgumentException("A media MIME type is required.", nameof(mimeType)) : mimeType;
    }

    public string Name { get; }
    public string Extension { get; }
    public string MimeType { get; }
    public long? DeclaredSize { get; set; }
    public string? AltText { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? LanguageName { get; set; }
}

/// <summary>Identity and consumed size returned only after content, item, and parent revisions reconcile.</summary>
public sealed class MediaWriteReceipt
{
    public MediaWriteReceipt(Guid itemId, Guid blobId, long consumedSize)
    {
        // Empty identities are refused, so a receipt always names a real item and a real blob.
        if (itemId == Guid.Empty)
        {
            throw new ArgumentException("A media item id is required.", nameof(itemId));
        }

        if (blobId == Guid.Empty)
        {
            throw new ArgumentException("A media blob id is required.", nameof(blobId));
        }

        // Zero is allowed, so an empty file yields a valid receipt; only negative sizes are
        // rejected.
        if (consumedSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(consumedSize));
        }

        ItemId = itemId;
        BlobId = blobId;
        ConsumedSize = consumedSize;
    }

    public Guid ItemId { get; }
    public Guid BlobId { get; }
    public long ConsumedSize { get; }
    public string? Url { get; set; }
}

/// <summary>A remote media write outcome, including completion when the receipt proof attempt fails.</summary>
public sealed class MediaRemoteWriteException : ContentWriteException
{
    public MediaRemoteWriteException(MediaRemoteOutcome outcome, string message) : base(message)
    { Outcome = outcome; }
    public MediaRemoteWriteException(MediaRemoteOutcome outcome, string message, Exception innerException)
        : base(message, innerException) { Outcome = outcome; }
    public MediaRemoteOutcome Outcome { get; }
}
