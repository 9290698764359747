using Ixrovik.Content;

namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// One field of a component type, as the conversion window offers it as a target or source.
    /// </summary>
    public sealed class ConversionFieldInfo
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Type { get; set; }
        public ContentFieldKind Kind { get; set; }
        public string? Category { get; set; }
        public string? Section { get; set; }
        public int SectionOrder { get; set; }
        public int SortOrder { get; set; }
        /// <summary>Whether a value for the field can be generated.</summary>
        public bool Writable { get; set; }
    }
}
