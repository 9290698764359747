namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// What a field holds or will hold, shown in the conversion window.
    /// </summary>
    public sealed class ConversionValuePreview
    {
        public bool HasValue { get; set; }
        public string? Text { get; set; }
        public string? ImageUrl { get; set; }
        /// <summary>The unformatted value written for rewrites and generated text.</summary>
        public string? Raw { get; set; }
    }
}
