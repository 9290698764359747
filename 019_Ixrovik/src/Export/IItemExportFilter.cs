/*
 * Declares a yes or no check for skipping an item during export.
 */
using Sitecore.Data.Items;

namespace Ixrovik.Export;

public interface IItemExportFilter
{
    bool ShouldSkipItem(Item item);
}
