namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The component type the selection is converted to.
    /// </summary>
    public sealed class ConversionTargetInfo
    {
        public Guid TypeId { get; set; }
        public string? Name { get; set; }
        public string? Thumbnail { get; set; }
        public List<ConversionFieldInfo> Fields { get; set; } = new List<ConversionFieldInfo>();
        public List<ConversionPlaceholderInfo> Placeholders { get; set; } = new List<ConversionPlaceholderInfo>();
    }
}
