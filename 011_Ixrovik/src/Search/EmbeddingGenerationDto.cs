/*
 * Carries data about one embedding generation with no behaviour of its own: its model, optional
 * dimensions, image support, indexed item count, request counts by state, an activation flag and
 * timestamps.
 */
using System;

namespace Ixrovik.Search
{
    public class EmbeddingGenerationDto
    {
        public int GenerationId { get; set; }
        public string Status { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Nullable, so a generation can have no dimension count set.
        /// </summary>
        public int? Dimensions { get; set; }
        public bool SupportsImages { get; set; }
        public int IndexedItemCount { get; set; }
        public int PendingRequests { get; set; }
        public int ProcessingRequests { get; set; }
        public int FailedRequests { get; set; }
        public bool CanActivate { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? ActivatedUtc { get; set; }
    }
}
