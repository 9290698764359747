namespace Ixrovik.Content.Contracts;

/// <summary>
/// How the editor presents an existing item: whether it renders its own
/// layout, its icon, and its thumbnail.
/// </summary>
public sealed class ContentPresentation
{
    public ContentPresentation(
        bool hasLayout,
        string? icon = null,
        string? thumbnail = null,
        RevisionToken? thumbnailRevision = null)
    {
        // Null means none; a blank icon or thumbnail word would look like a value, so it is
        // refused.
        if (icon is not null && icon.Trim().Length == 0)
            throw new ArgumentException(
                "An item either carries an icon or carries none; use null for none.",
                nameof(icon));
        if (thumbnail is not null && thumbnail.Trim().Length == 0)
            throw new ArgumentException(
                "An item either carries a thumbnail or carries none; use null for none.",
                nameof(thumbnail));

        HasLayout = hasLayout;
        Icon = icon;
        Thumbnail = thumbnail;
        // The thumbnail revision is not tied to Thumbnail; it may be stated even when there is no
        // thumbnail.
        ThumbnailRevision = thumbnailRevision;
    }

    /// <summary>True when the item renders its own layout.</summary>
    public bool HasLayout { get; }

    /// <summary>The icon word, or <c>null</c>.</summary>
    public string? Icon { get; }

    /// <summary>The thumbnail word, or <c>null</c> when there is none.</summary>
    public string? Thumbnail { get; }

    /// <summary>
    /// The revision of the thumbnail, or <c>null</c>.
    /// </summary>
    public RevisionToken? ThumbnailRevision { get; }
}
