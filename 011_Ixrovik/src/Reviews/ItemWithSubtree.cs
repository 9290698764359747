/*
 * Wraps an item descriptor with a flag for including its subitems.
 */
using Ixrovik.Operations;

namespace Ixrovik.Reviews
{
    public class ItemWithSubtree
    {
        public ItemDescriptor Descriptor { get; set; }
        public bool IncludeSubitems { get; set; }
    }
}
