/*
 * Moves items by id under one target parent, optionally at an index, recording each item's
 * original parent.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Operations
{


    public class MoveItemsOperation : EditOperation
    {

        public List<Guid> ItemIds { get; set; }
        public Guid TargetParentId { get; set; }
        public int? TargetIndex { get; set; }
        public Dictionary<Guid, Guid> OriginalParentIds { get; set; }
    }
}
