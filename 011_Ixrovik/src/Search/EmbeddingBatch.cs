using System.Collections.Generic;

namespace Ixrovik.Search;

/// <summary>One provider batch of embedding requests as the index status shows it.</summary>
public class EmbeddingBatch
{
    public string Id { get; set; }
    public string Status { get; set; }
    public int NumberOfItems { get; set; }
    /// <summary>
    /// Created is a string, so its format is whatever the producer writes.
    /// </summary>
    public string Created { get; set; }
    public string ErrorMessage { get; set; }
    public IList<string> FirstErrors { get; set; }
    public int ErrorCount { get; set; }
}
