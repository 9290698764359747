using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Mixin for EditOperation root types whose JSON payload includes an
    /// itemId (GUID) referencing an existing Sitecore item.
    /// </summary>
    public interface IPromoteItemId {
        /// <summary>
        /// Settable, so the itemId read from the JSON payload can be assigned after construction.
        /// </summary>
        Guid ItemId { get; set; }
    }
}
