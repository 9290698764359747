/*
 * An edit operation recording an item's move from one template id to another.
 */
using System;

namespace Ixrovik.Operations
{
    public class ChangeTemplateOperation : EditOperation, IPromoteItemId
    {
        [DbIgnore]
        public Guid ItemId { get; set; }
        public Guid NewTemplateId { get; set; }
        public Guid OldTemplateId { get; set; }
    }
}
