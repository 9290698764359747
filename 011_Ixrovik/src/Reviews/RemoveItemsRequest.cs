/*
 * Names a review by ID and the items to remove from it.
 */
using System.Collections.Generic;

namespace Ixrovik.Reviews
{
    public class RemoveItemsRequest
    {
        public string ReviewId { get; set; }
        public List<ReviewRemovalItem> Items { get; set; }
    }
}
