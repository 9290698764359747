using Ixrovik.Content;

namespace Ixrovik.Operations;

/// <summary>The item descriptors an edit operation records, taken from the items the content
/// seam describes.</summary>
public static class ItemDescriptors
{
    /// <summary>The descriptor of one described item: its id, name, path, version, language and
    /// store; <see langword="null"/> for no item.</summary>
    public static ItemDescriptor? From(ContentItemDescriptor? item)
    {
        if (item is null)
        {
            return null;
        }

        return new ItemDescriptor
        {
            Id = item.Id.ToString(),
            Name = item.Name,
            Path = item.Path,
            Version = item.Version,
            Language = item.LanguageName,
            Database = item.StoreId,
        };
    }
}
