using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// One comment, suggested edit or comment tag that a component conversion must carry over
    /// from a converted item: the table it was read from, its id, the item it is attached to,
    /// and, where it has them, the field, text range and version it targets.
    /// </summary>
    public sealed class ConversionCommentRow
    {
        public string Table { get; set; }
        public Guid Id { get; set; }
        public Guid ItemId { get; set; }
        public Guid? FieldId { get; set; }
        public int? RangeStart { get; set; }
        public int? RangeEnd { get; set; }
        public string TargetKind { get; set; }
        public int? TargetVersion { get; set; }
    }
}
