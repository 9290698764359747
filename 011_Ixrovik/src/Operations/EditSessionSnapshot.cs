/*
 * Holds one edit session's state as settable properties: its Guid id, user, page and item
 * descriptors, field lock and color string.
 */
using System;

namespace Ixrovik.Operations
{
    [PreserveNames]
    public sealed class EditSessionSnapshot
    {
        public Guid SessionId { get; set; }
        public User User { get; set; }
        public ItemDescriptor Page { get; set; }
        public ItemDescriptor Item { get; set; }
        public FieldLock FieldLock { get; set; }
        public string Color { get; set; }
    }
}
