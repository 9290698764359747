namespace Ixrovik.ComponentConversion
{
    /// <summary>
    /// The record of one model call, returned when the client asks for AI debugging.
    /// </summary>
    public sealed class ConversionAiCall
    {
        public string? Title { get; set; }
        public string? Model { get; set; }
        public int MaxTokens { get; set; }
        public string? Payload { get; set; }
        public string? Content { get; set; }
        public string? RawResponse { get; set; }
        public string? Error { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public long DurationMs { get; set; }
    }
}
