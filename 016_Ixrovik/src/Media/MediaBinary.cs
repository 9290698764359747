namespace Ixrovik.Media;

/// <summary>
/// A resolved media item's binary: the item and language it was found under, the revision it was read at,
/// its content type, and a way to open its bytes. Each <see cref="Open"/> call opens a new stream.
/// </summary>
public sealed class MediaBinary
{
    public MediaBinary(Guid itemId, string languageName, string revision, string contentType, Func<Stream> open)
    {
        ItemId = itemId;
        LanguageName = languageName;
        Revision = revision;
        ContentType = contentType;
        Open = open ?? throw new ArgumentNullException(nameof(open));
    }

    public Guid ItemId { get; }
    public string LanguageName { get; }
    public string Revision { get; }
    public string ContentType { get; }
    public Func<Stream> Open { get; }
}
