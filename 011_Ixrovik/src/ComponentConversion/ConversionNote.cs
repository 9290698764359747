namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A note the conversion window shows with the plan.
    /// </summary>
    public sealed class ConversionNote
    {
        public string? Code { get; set; }
        public string? Kind { get; set; }
        public string? Text { get; set; }
    }
}
