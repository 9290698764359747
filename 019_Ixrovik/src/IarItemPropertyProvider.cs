/*
 * Adds item properties by asking the item's database data source where the item is stored. When
 * the locations report a resource origin, it yields one "Item Source" property; otherwise, or when
 * any link to the data source is null, it yields nothing.
 */
using System.Collections.Generic;
using Sitecore.Data.DataProviders.ItemLocations;
using Sitecore.Data.Items;

namespace Ixrovik
{
    public class IarItemPropertyProvider : IItemPropertyProvider
    {
        public IEnumerable<ItemProperty> GetProperties(Item item)
        {
            var dataSource = item?.Database?.DataManager?.DataSource;
            if (dataSource == null) yield break;

            AggregatedItemLocations locations = dataSource.GetItemLocations(item.ID);
            if (locations != null && locations.IsResource())
            {
                yield return new ItemProperty
                {
                    Key = "itemSource",
                    Label = "Item Source",
                    Value = "Resource (IAR)"
                };
            }
        }
    }
}
