using Ixrovik.Settings;

namespace Ixrovik.AiSearch.Providers
{
    /// <remarks>
    /// Provider batch metadata.
    /// </remarks>
    public class ProviderBatchInfo
    {
        /// <summary>
        /// Gets or sets the provider batch id.
        /// </summary>
        public string BatchId { get; set; } = null!;
        /// <summary>
        /// Gets or sets the uploaded provider input file id.
        /// </summary>
        public string? InputFileId { get; set; }
        /// <summary>
        /// Gets or sets the provider output file id when completed.
        /// </summary>
        public string? OutputFileId { get; set; }
        /// <summary>
        /// Gets or sets the provider error file id when present.
        /// </summary>
        public string? ErrorFileId { get; set; }
        /// <summary>
        /// Gets or sets the provider status string.
        /// </summary>
        public string Status { get; set; } = null!;
        /// <summary>
        /// Gets or sets the number of requests included in the batch.
        /// </summary>
        public int RequestCount { get; set; }
        /// <summary>
        /// Gets or sets the number of completed requests.
        /// </summary>
        public int CompletedCount { get; set; }
        /// <summary>
        /// Gets or sets the number of failed requests.
        /// </summary>
        public int FailedCount { get; set; }
        /// <summary>
        /// Gets or sets when the batch was created.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Gets or sets when the batch completed, if applicable.
        /// </summary>
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// Gets or sets a provider-level error message.
        /// </summary>
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Gets or sets the first error messages surfaced by the provider.
        /// </summary>
        public IList<string> FirstErrors { get; set; } = null!;
    }

    /// <remarks>
    /// Uploaded provider file metadata needed by downstream import.
    /// </remarks>
    public class ProviderFileInfo
    {
        /// <summary>
        /// Gets or sets the provider file id.
        /// </summary>
        public string Id { get; set; } = null!;
        /// <summary>
        /// Gets or sets the original filename recorded by the provider.
        /// </summary>
        public string? Filename { get; set; }
        /// <summary>
        /// Gets or sets when the provider created or registered the file.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }
}
