/*
 * Builds the string value that assigns a media id to an item's image field, and picks the main
 * item from context, field and session items.
 */
using Ixrovik.Operations;

namespace Ixrovik.Content.Editor
{
    public interface IImageFieldAssignmentReader
    {
        string BuildFieldValue(ContentItemDescriptor item, Guid fieldId, Guid mediaId);

        ItemDescriptor GetMainItem(
            ContentItemDescriptor contextItem,
            ContentItemDescriptor fieldItem,
            ItemDescriptor sessionItem);
    }
}
