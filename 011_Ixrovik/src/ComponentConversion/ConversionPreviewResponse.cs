namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// A previewed value, or why there is none.
    /// </summary>
    public sealed class ConversionPreviewResponse
    {
        public ConversionValuePreview? Preview { get; set; }
        public string? Error { get; set; }
    }
}
