using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Removes one pending item's publishing schedule - the audited removal
    /// for a desired state whose time has not arrived. Not applied
    /// immediately: recorded like any other operation, participating in
    /// undo/redo, and executed once confirmed.
    ///
    /// <see cref="At"/> is the moment the schedule states for its
    /// <see cref="Action"/>. The cancel is compare-and-clear: the operation
    /// takes effect only when the item's stated time still equals this,
    /// which is what makes execution idempotent.
    ///
    /// <see cref="Scope"/> tightens compare-and-clear to the occurrence
    /// the publisher read, so a state change made between the read and
    /// the write blocks the cancel instead of removing a schedule the
    /// person never saw. Null keeps the original semantics, which a sole
    /// writer holding the item's editing lock relies on.
    /// </summary>
    public class CancelPublicationScheduleOperation : EditOperation, IPromoteItemId
    {
        public const string OperationType = "cancel-publication-schedule";

        public ItemDescriptor Item { get; set; }
        /// <summary>
        /// ItemId is kept out of storage and is filled from Item by way of IPromoteItemId.
        /// </summary>
        [DbIgnore]
        public Guid ItemId { get; set; }
        public string ScheduleKey { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// Null At gives nothing to compare against. Compare-and-clear needs it to equal the item's
        /// stated time exactly.
        /// </summary>
        public DateTime? At { get; set; }
        public string Scope { get; set; }
    }
}
