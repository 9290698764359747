namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// What a mapping reply may name: the ids, keys, types and slots sent to the model, used to check the reply.
    /// </summary>
    public sealed class AiMappingContext
    {
        /// <summary>Target field types by field id.</summary>
        public Dictionary<string, string> TargetFields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Source field types by source key.</summary>
        public Dictionary<string, string> SourceFields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The component types each target placeholder takes; empty means any.</summary>
        public Dictionary<string, HashSet<Guid>> Placeholders { get; set; } = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Merge sources' types by component key; empty outside a merge.</summary>
        public Dictionary<string, Guid> MergeSources { get; set; } = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The languages each component key may be written in.</summary>
        public Dictionary<string, HashSet<string>> Slots { get; set; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        public string? DefaultComponent { get; set; }
        public string? DefaultLanguage { get; set; }
        /// <summary>Field types by field id of every component type a placeholder takes.</summary>
        public Dictionary<Guid, Dictionary<string, string>> TypeFields { get; set; } = new Dictionary<Guid, Dictionary<string, string>>();
        /// <summary>Children's types by component id.</summary>
        public Dictionary<string, Guid> Children { get; set; } = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The field types of each described child or merge source, by component id.</summary>
        public Dictionary<string, Dictionary<string, string>> ComponentFields { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The languages each described child or merge source lists, by component id.</summary>
        public Dictionary<string, HashSet<string>> ComponentLanguages { get; set; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    }
}
