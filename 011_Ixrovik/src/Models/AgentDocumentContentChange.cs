namespace Ixrovik.Models
{
    /// <summary>
    /// Content mutation for an <see cref="AgentDocument"/> performed atomically while
    /// holding the store lock. A null property means "leave the current value unchanged";
    /// non-null values replace it. Null <see cref="FileContent"/> preserves the stored
    /// file bytes; non-null values replace the file bytes.
    /// </summary>
    [PreserveNames]
    public sealed class AgentDocumentContentChange
    {
        /// <summary>
        /// Null keeps the stored bytes. An empty array is not null, so it replaces the file with
        /// empty content.
        /// </summary>
        public byte[] FileContent { get; set; }
        public string ExtractedText { get; set; }
        public string Title { get; set; }
    }
}
