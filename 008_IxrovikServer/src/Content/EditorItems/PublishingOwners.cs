using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.Content.EditorItems;

/// <summary>
/// The item an item's publishing is attributed to, asked of its store's browse contract
/// (<see cref="IContentBrowse.PublishingOwnerOf"/>).
/// </summary>
internal static class PublishingOwners
{
    /// <summary>
    /// The owner of <paramref name="item"/> at its version, a blank language read in the store's
    /// default; null when the item cannot be addressed, the store has no browse contract or no
    /// answer, or the read faulted.
    /// </summary>
    public static ContentRef? Of(IContentStores stores, ContentItemDescriptor item, Func<string, IContentBrowse> browseOf)
    {
        if (item is null)
            return null;
        var reference = AccessRefs.ForRead(stores, item.StoreId, item.Id, item.LanguageName, item.Version, defaultForBlankLocale: true);
        if (reference is null)
            return null;
        try
        {
            return browseOf(reference.StoreId)?.PublishingOwnerOf(reference);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }
}
