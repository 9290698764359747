namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The usable part of the model's mapping reply, with the entries it had to drop.
    /// </summary>
    public sealed class AiMappingReply
    {
        public List<AiFieldSuggestion> Fields { get; set; } = new List<AiFieldSuggestion>();
        public List<AiChildSuggestion> Children { get; set; } = new List<AiChildSuggestion>();
        public List<AiSourceSuggestion> Sources { get; set; } = new List<AiSourceSuggestion>();
        /// <summary>Why entries were dropped, one line each.</summary>
        public List<string> Rejected { get; set; } = new List<string>();
    }
}
