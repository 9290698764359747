/*
 * An edit operation that clones source items under one target parent, optionally at an index, and
 * keeps the ids it creates.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Operations
{
    public class CloneItemsOperation : EditOperation
    {
        public List<Guid> SourceItemIds { get; set; }
        public Guid TargetParentId { get; set; }
        public int? TargetIndex { get; set; }
        public List<Guid> CreatedItemIds { get; set; }
        public bool CloneChildren { get; set; } = true;
        public string Name { get; set; }
    }
}
