using System;

namespace Ixrovik.Search;

/// <summary>A recently embedded content item; Name and Path are null when it cannot be described.</summary>
public class LatestEmbeddedItem
{
    public Guid ItemId { get; set; }
    /// <summary>The content store the item belongs to.</summary>
    public string Store { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public string Created { get; set; }
}
