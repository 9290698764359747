namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// One component the conversion creates, from one or more selected components, with the values it will hold.
    /// </summary>
    public sealed class ConversionPlanItem
    {
        public string? Key { get; set; }
        public string? GroupKey { get; set; }
        public List<string> SourceComponentIds { get; set; } = new List<string>();
        public string? AnchorComponentId { get; set; }
        public string? Name { get; set; }
        public string? SourceTypeName { get; set; }
        public string? PlaceholderKey { get; set; }
        public int PlaceholderIndex { get; set; }
        public bool IsShared { get; set; }
        /// <summary>Every source field's value in the page language, by source key.</summary>
        public Dictionary<string, ConversionValuePreview> SourceValues { get; set; } = new Dictionary<string, ConversionValuePreview>(StringComparer.OrdinalIgnoreCase);
        /// <summary>What each target field will hold in the page language, by target field id.</summary>
        public Dictionary<string, ConversionValuePreview> TargetValues { get; set; } = new Dictionary<string, ConversionValuePreview>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Generated values of the other languages, by language, then by target field id.</summary>
        public Dictionary<string, Dictionary<string, string>> LanguageValues { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public List<string> Languages { get; set; } = new List<string>();
        public List<ConversionChildPlan> Children { get; set; } = new List<ConversionChildPlan>();
        public List<ConversionSourceRole> SourceRoles { get; set; } = new List<ConversionSourceRole>();
        public List<string> CarriedParameters { get; set; } = new List<string>();
        public List<string> DroppedParameters { get; set; } = new List<string>();
        public int PersonalizationRulesKept { get; set; }
        public int PersonalizationRulesDropped { get; set; }
        public int ExternalReferrerCount { get; set; }
        public List<string> ExternalReferrers { get; set; } = new List<string>();
        public int FieldComments { get; set; }
        public int ComponentComments { get; set; }
        public int SuggestedEdits { get; set; }
    }
}
