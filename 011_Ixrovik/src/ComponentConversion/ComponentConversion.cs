namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// One field's content rewrite, handed to the AI on its own: the source text, the target field
    /// it goes into and the instruction for what should go there.
    /// </summary>
    public sealed class ConversionRewriteJob
    {
        public string? Key { get; set; }
        public string? ComponentName { get; set; }
        public string? TargetTypeName { get; set; }
        public string? TargetFieldName { get; set; }
        public string? TargetType { get; set; }
        public string? SourceFieldName { get; set; }
        public string? SourceType { get; set; }
        public string? SourceText { get; set; }
        /// <summary>What should go into the target field.</summary>
        public string? Instruction { get; set; }
    }

    /// <summary>
    /// Compact summary of the target and source fields, components and current mapping handed to
    /// the AI mapping step.
    /// </summary>
    public sealed class ConversionAiMappingInput
    {
        public string? Mode { get; set; }
        public string? Language { get; set; }
        public string? TargetTypeName { get; set; }
        public string? SourceTypeName { get; set; }
        public List<string> Instructions { get; set; } = new List<string>();
        public List<object> TargetFields { get; set; } = new List<object>();
        public List<object> SourceFields { get; set; } = new List<object>();
        public List<object> Components { get; set; } = new List<object>();
        public List<object> ComponentTypes { get; set; } = new List<object>();
        public List<object> Compatible { get; set; } = new List<object>();
        public List<object> CurrentMapping { get; set; } = new List<object>();
        public List<object> Placeholders { get; set; } = new List<object>();
        public List<object> Children { get; set; } = new List<object>();
        public List<object> MergeSources { get; set; } = new List<object>();
    }
}
