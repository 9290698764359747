using System;
using System.Collections.Generic;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Snapshot returned by GetStatus. A PendingCount of 0 can also mean the count query failed.
    /// </summary>
    public class QueueProcessorStatus
    {
        public bool IsRunning { get; set; }
        public string Status { get; set; }
        public DateTime? StartedAt { get; set; }
        public int ProcessedCount { get; set; }
        public int ErrorCount { get; set; }
        public int PendingCount { get; set; }
        public List<string> RecentErrors { get; set; } = new List<string>();
    }
}
