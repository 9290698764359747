using System.Collections.Generic;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Synchronizes parameters for a specified component, or all of them if not specified
    /// </summary>
    public class SynchronizeComponentsOperation : EditOperation
    {
        public PlaceholderToSynchronize[] Placeholders { get; set; }
        /// <summary>
        /// PopulateUndoSupport has no check for this type, so it stays undoable even when
        /// ItemsCreated is null or empty.
        /// </summary>
        public List<ItemDescriptor> ItemsCreated { get; set; }
        public bool Delete { get; set; }
    }

    public class PlaceholderToSynchronize
    {
        public string Name { get; set; }
        public ItemDescriptor Item { get; set; }
    }
}
