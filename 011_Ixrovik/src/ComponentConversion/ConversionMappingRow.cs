namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// Where one target field's value comes from: a source field, generated text or nothing.
    /// </summary>
    public sealed class ConversionMappingRow
    {
        /// <summary>The group a row sent back by the client belongs to.</summary>
        public string? GroupKey { get; set; }
        public Guid TargetFieldId { get; set; }
        public string? Mode { get; set; }
        public string? SourceKey { get; set; }
        /// <summary>The source keys generated text is based on.</summary>
        public List<string>? Uses { get; set; }
        public string? Instruction { get; set; }
        /// <summary>Who set the row: none, auto, user or ai.</summary>
        public string? Origin { get; set; }
        public string? Reason { get; set; }
    }
}
