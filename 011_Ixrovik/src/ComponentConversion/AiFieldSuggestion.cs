namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The model's choice for one target field.
    /// </summary>
    public sealed class AiFieldSuggestion
    {
        public Guid TargetFieldId { get; set; }
        public string? Mode { get; set; }
        public string? SourceKey { get; set; }
        public List<string>? Uses { get; set; }
        /// <summary>Generated values by component key, then language.</summary>
        public Dictionary<string, Dictionary<string, string>> Values { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public string? Reason { get; set; }
    }
}
