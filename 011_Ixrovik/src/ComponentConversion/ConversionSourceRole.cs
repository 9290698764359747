namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// In a merge, whether a selected component is merged into the new one or placed inside it as a child.
    /// </summary>
    public sealed class ConversionSourceRole
    {
        public string? ComponentId { get; set; }
        public string? Name { get; set; }
        public string? TypeName { get; set; }
        /// <summary>The target placeholders that accept the component as a child.</summary>
        public List<string> ChildPlaceholders { get; set; } = new List<string>();
        public string? Role { get; set; }
        public string? TargetPlaceholder { get; set; }
        public Guid? TargetTypeId { get; set; }
        public string? TargetTypeName { get; set; }
        public ConversionNestedPlan? Nested { get; set; }
    }
}
