namespace Ixrovik.Search;

/// <summary>Index coverage descriptor for a content store.</summary>
public class StoreIndexCoverage {
    /// <summary>Content store name.</summary>
    public string Store { get; set; }
    /// <summary>
    /// Only Store is documented; the other fields are plain strings with no constraint enforced
    /// here.
    /// </summary>
    public string Name { get; set; }
    public string Coverage { get; set; }
    public string Reason { get; set; }
}
