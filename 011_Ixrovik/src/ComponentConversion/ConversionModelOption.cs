namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A model the user may choose for the conversion's AI steps.
    /// </summary>
    public sealed class ConversionModelOption
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
