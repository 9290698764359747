/*
 * Contract for finding settings items by name relative to a context item.
 */
using System.Collections.Generic;
using Sitecore.Data.Items;

namespace Ixrovik;

public interface ISettingsDiscovery
{
	IList<Item> GetSettingsItems(string settingsName, Item contextItem);
}
