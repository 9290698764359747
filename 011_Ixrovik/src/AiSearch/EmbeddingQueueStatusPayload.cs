using System.Collections.Generic;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// The "embedding-queue-status" message sent to administrators while the queue works.
    /// </summary>
    [PreserveNames]
    public class EmbeddingQueueStatusPayload
    {
        public string Phase { get; set; }
        public bool IsActive { get; set; }
        public string Status { get; set; }
        public int ProcessedCount { get; set; }
        public int ErrorCount { get; set; }
        public int PendingCount { get; set; }
        public List<string> RecentErrors { get; set; }
        public string BatchId { get; set; }
    }
}
