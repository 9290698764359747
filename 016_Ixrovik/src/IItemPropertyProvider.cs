/*
 * Contract for supplying the ItemProperty values of a single referenced content item.
 */
using Ixrovik.ComponentProviders;
using Ixrovik.Search;
using System.Collections.Generic;

namespace Ixrovik
{
    public interface IItemPropertyProvider
    {
        IEnumerable<ItemProperty> GetProperties(ContentItemReference item);
    }
}
