/*
 * Names a review by ID and the items, with subtree flags, to add.
 */
using Ixrovik.Operations;
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class AddItemsRequest
    {
        public string ReviewId { get; set; }
        public List<ItemWithSubtree> Items { get; set; }
    }
}
