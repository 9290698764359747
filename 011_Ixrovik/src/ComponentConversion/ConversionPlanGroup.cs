namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// Selected components that share one field mapping: one source type, or all sources of a merge.
    /// </summary>
    public sealed class ConversionPlanGroup
    {
        public string? Key { get; set; }
        public Guid SourceTypeId { get; set; }
        public string? SourceTypeName { get; set; }
        public List<ConversionSourceOption> SourceFields { get; set; } = new List<ConversionSourceOption>();
        public List<ConversionMappingRow> Mappings { get; set; } = new List<ConversionMappingRow>();
        public List<string> ItemKeys { get; set; } = new List<string>();
        /// <summary>By target field id, the deterministic mode of every source key.</summary>
        public Dictionary<string, Dictionary<string, string>> Compatibility { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>By target field id, the source keys that can be rewritten into it.</summary>
        public Dictionary<string, List<string>> RewriteSources { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }
}
