namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A placeholder of the target type and the component types it takes; none listed means any.
    /// </summary>
    public sealed class ConversionPlaceholderInfo
    {
        public string? Name { get; set; }
        public List<ConversionTypeRef> AllowedTypes { get; set; } = new List<ConversionTypeRef>();
    }
}
