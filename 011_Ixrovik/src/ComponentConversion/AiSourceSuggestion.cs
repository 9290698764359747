namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The model's choice of role for one merge source.
    /// </summary>
    public sealed class AiSourceSuggestion
    {
        public string? ComponentId { get; set; }
        public string? Role { get; set; }
        public string? Placeholder { get; set; }
        public Guid? TargetTypeId { get; set; }
        /// <summary>The nested field choices of a source placed as a child of another type.</summary>
        public List<AiFieldSuggestion>? Fields { get; set; }
    }
}
