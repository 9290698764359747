/*
 * Looks up content item descriptors by descriptor, selection, or path plus language; each lookup
 * may return null.
 */
using Ixrovik.Operations;

namespace Ixrovik.Content.Editor
{
    public interface IEditorContentItemLoader
    {
        ContentItemDescriptor? GetItem(ItemDescriptor descriptor);

        ContentItemDescriptor? GetSelectedItem(ItemDescriptor descriptor);

        ContentItemDescriptor? GetItemByPath(string path, string languageName);
    }
}
