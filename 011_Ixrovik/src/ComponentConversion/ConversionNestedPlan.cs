namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The field mapping for a child converted into another component type, with its generated values per language.
    /// </summary>
    public sealed class ConversionNestedPlan
    {
        public List<ConversionFieldInfo> TargetFields { get; set; } = new List<ConversionFieldInfo>();
        public List<ConversionSourceOption> SourceFields { get; set; } = new List<ConversionSourceOption>();
        public List<ConversionMappingRow> Mappings { get; set; } = new List<ConversionMappingRow>();
        /// <summary>Generated values by language, then by target field id.</summary>
        public Dictionary<string, Dictionary<string, string>> Values { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
