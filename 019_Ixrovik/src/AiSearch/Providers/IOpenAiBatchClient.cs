/*
 * Plain property bags describe a provider-side batch job and an uploaded file. The job's IDs link
 * it to its input, output and error files, alongside its request counts and timestamps.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Provider-agnostic batch job information.
    /// </summary>
    public class ProviderBatchInfo
    {
        public string? BatchId { get; set; }
        public string? InputFileId { get; set; }
        public string? OutputFileId { get; set; }
        public string? ErrorFileId { get; set; }
        public string? Status { get; set; }  // validating, in_progress, completed, failed, cancelled
        public int RequestCount { get; set; }
        public int CompletedCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// CreatedAt is non-nullable, so it reads as DateTime.MinValue if it is never set.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// FirstErrors has no initializer, so callers must expect null.
        /// </summary>
        public IList<string> FirstErrors { get; set; }
    }

    /// <summary>
    /// Provider-agnostic file information.
    /// </summary>
    public class ProviderFileInfo
    {
        public string? Id { get; set; }
        public string? Filename { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
