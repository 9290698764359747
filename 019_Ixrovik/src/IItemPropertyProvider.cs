/*
 * Contract for producing extra properties that describe a given Sitecore item.
 */
using System.Collections.Generic;
using Sitecore.Data.Items;

namespace Ixrovik;

public interface IItemPropertyProvider
{
	IEnumerable<ItemProperty> GetProperties(Item item);
}
