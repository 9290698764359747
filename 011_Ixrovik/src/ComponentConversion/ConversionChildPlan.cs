namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// What happens to one child of a converted component: moved, converted or removed.
    /// </summary>
    public sealed class ConversionChildPlan
    {
        public string? ComponentId { get; set; }
        public string? ParentComponentId { get; set; }
        public string? Name { get; set; }
        public Guid TypeId { get; set; }
        public string? TypeName { get; set; }
        /// <summary>The target placeholders that accept the child as it is.</summary>
        public List<string> MovePlaceholders { get; set; } = new List<string>();
        public string? Action { get; set; }
        public string? TargetPlaceholder { get; set; }
        public Guid? TargetTypeId { get; set; }
        public string? TargetTypeName { get; set; }
        public ConversionNestedPlan? Nested { get; set; }
        public string? Reason { get; set; }
    }
}
