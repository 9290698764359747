using Ixrovik.Operations;

namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// One value to preview: a source field of a component written into a target field.
    /// </summary>
    public sealed class ConversionPreviewRequest
    {
        public ItemDescriptor? Page { get; set; }
        public string? SourceComponentId { get; set; }
        public Guid SourceFieldId { get; set; }
        public Guid TargetTypeId { get; set; }
        public Guid TargetFieldId { get; set; }
        public string? Mode { get; set; }
        public string? Instruction { get; set; }
        public Guid? ModelId { get; set; }
    }
}
