using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Newtonsoft.Json;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Moves a set of items under one target parent, optionally at a given index.
    /// </summary>
    public class MoveItemsOperation : EditOperation
    {
        public List<Guid> ItemIds { get; set; }
        public Guid TargetParentId { get; set; }
        public ContentEditCoordinate TargetParentCoordinate { get; set; }
        public int? TargetIndex { get; set; }

        /// <summary>Parent each moved item had before it was moved, keyed by item id.</summary>
        public Dictionary<Guid, Guid> OriginalParentIds { get; set; }

        /// <summary>
        /// Excluded from the database row by the attribute; held only while the operation is in
        /// memory.
        /// </summary>
        [DbIgnore]
        public Guid? BaseParentId { get; set; }
    }
}
