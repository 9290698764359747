namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The conversion of the selected components into one target type, as the window shows it before anything changes.
    /// </summary>
    public sealed class ConversionPlan
    {
        public ConversionTargetInfo? Target { get; set; }
        public string? CurrentLanguage { get; set; }
        /// <summary>each or merge.</summary>
        public string? Mode { get; set; }
        public bool CanMerge { get; set; }
        public string? CannotMergeReason { get; set; }
        public List<ConversionPlanGroup> Groups { get; set; } = new List<ConversionPlanGroup>();
        public List<ConversionPlanItem> Items { get; set; } = new List<ConversionPlanItem>();
        public List<string> Languages { get; set; } = new List<string>();
        public List<ConversionNote> Notes { get; set; } = new List<ConversionNote>();
        public bool AiAvailable { get; set; }
        public bool AiApplied { get; set; }
        public bool AiSuggested { get; set; }
        public string? AiError { get; set; }
        public List<ConversionModelOption>? Models { get; set; }
        public Guid? ModelId { get; set; }
        /// <summary>The model calls made for the plan; null unless the client asked for them.</summary>
        public List<ConversionAiCall>? AiCalls { get; set; }
    }
}
