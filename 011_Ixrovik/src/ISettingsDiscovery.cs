/*
 * Looks up settings items by settings name, relative to a context content item.
 */
using Ixrovik.Content;

namespace Ixrovik;

public interface ISettingsDiscovery
{
    IReadOnlyList<ContentItemDescriptor> GetSettingsItems(string settingsName, ContentItemDescriptor contextItem);
}
