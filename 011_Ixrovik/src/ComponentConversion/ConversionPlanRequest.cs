using Ixrovik.Operations;

namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// What the client asks to plan: the page, the components and the target type, with what the user has set so far.
    /// </summary>
    public sealed class ConversionPlanRequest
    {
        public ItemDescriptor? Page { get; set; }
        public List<string>? ComponentIds { get; set; }
        public Guid TargetTypeId { get; set; }
        public string? Mode { get; set; }
        public bool UseAi { get; set; }
        public List<string>? Instructions { get; set; }
        public Guid? ModelId { get; set; }
        public bool IncludeAiDebug { get; set; }
        /// <summary>The mapping rows the client holds, each naming its group.</summary>
        public List<ConversionMappingRow>? CurrentMappings { get; set; }
        /// <summary>The values the user holds, by item key, then language, then target field id.</summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>>? CurrentValues { get; set; }
        /// <summary>The item the client shows for each group, by group key.</summary>
        public Dictionary<string, string>? ActiveItems { get; set; }
    }
}
