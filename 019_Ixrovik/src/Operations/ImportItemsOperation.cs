using System.Collections.Generic;
using Ixrovik.Operations.Undo;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Only Results and Summary are marked DbIgnore. The counts and CreatedItemIds beside them
    /// carry no such mark.
    /// </summary>
    public class ImportItemsOperation : EditOperation
    {
        public ItemDescriptor TargetItem { get; set; }
        public string Yaml { get; set; }
        public bool RestoreToOriginalParents { get; set; }
        
        /// <summary>
        /// Tracks items created during the operation for undo support.
        /// </summary>
        public List<System.Guid> CreatedItemIds { get; set; }

        /// <summary>
        /// Number of items successfully imported.
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// Number of items that failed to import.
        /// </summary>
        public int FailureCount { get; set; }

        /// <summary>
        /// Detailed results for each item.
        /// </summary>
        [DbIgnore]
        public List<ImportItemResult> Results { get; set; }

        /// <summary>
        /// Overall summary message.
        /// </summary>
        [DbIgnore]
        public string Summary { get; set; }
    }

    /// <summary>
    /// Result of importing a single item.
    /// </summary>
    public class ImportItemResult
    {
        /// <summary>
        /// Item identity is a string here, but CreatedItemIds holds Guids, so matching the two
        /// needs a conversion.
        /// </summary>
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public bool Success { get; set; }
        public ItemDescriptor CreatedItem { get; set; }
        public string ErrorMessage { get; set; }
    }
}
