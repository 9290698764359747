/*
 * Holds the payload for renaming one item: the requested new name, the previous name and the
 * item's id.
 */
using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Renames an existing item
    /// </summary>
    public class RenameItemOperation : EditOperation, IPromoteItemId
    {
        public string NewName { get; set; }
        public string OldName { get; set; }
        [DbIgnore] public Guid ItemId { get; set; }
    }
}
