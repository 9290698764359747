namespace Ixrovik.Changes;

/// <summary>
///     The pre-delete item, carried on the deleting event so a consumer can still use it after the row is gone.
/// </summary>
public sealed class ContentDeletionSnapshot
{
    /// <summary>
    /// Item must not be null; HasLayout records whether the deleted item had a layout.
    /// </summary>
    public ContentDeletionSnapshot(Ixrovik.Content.ContentItemDescriptor item, bool hasLayout)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        HasLayout = hasLayout;
    }

    public Ixrovik.Content.ContentItemDescriptor Item { get; }
    public bool HasLayout { get; }
}
