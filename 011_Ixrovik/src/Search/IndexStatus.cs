using System.Collections.Generic;

namespace Ixrovik.Search;

/// <summary>
/// The state of the search index. The error path of the status call sets only
/// NumberOfIndexedItems, Rebuilding and Messages, so Batches, LatestEmbeddedItems and
/// StoreCoverage can be null.
/// </summary>
public class IndexStatus
{
    public int NumberOfIndexedItems { get; set; }
    public bool Rebuilding { get; set; }
    public int PendingCount { get; set; }
    public List<EmbeddingBatch> Batches { get; set; }
    public List<LatestEmbeddedItem> LatestEmbeddedItems { get; set; }
    public List<StatusMessage> Messages { get; set; }
    /// <summary>Which content stores the index covers, one entry per store.</summary>
    public List<StoreIndexCoverage> StoreCoverage { get; set; }
}
