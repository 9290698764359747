namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The model's choice for one child component.
    /// </summary>
    public sealed class AiChildSuggestion
    {
        public string? ComponentId { get; set; }
        public string? Action { get; set; }
        public string? Placeholder { get; set; }
        public Guid? TargetTypeId { get; set; }
        /// <summary>The nested field choices of a converted child.</summary>
        public List<AiFieldSuggestion>? Fields { get; set; }
    }
}
