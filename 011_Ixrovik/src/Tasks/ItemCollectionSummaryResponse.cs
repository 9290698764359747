namespace Ixrovik.Tasks;

/// <summary>
/// A short description of an item collection: its stored name, or up to three item names with HasMore set when there are more items.
/// </summary>
[PreserveNames]
public class ItemCollectionSummaryResponse
{
    public string? Name { get; set; }
    public int ItemCount { get; set; }
    public List<string> ItemNames { get; set; }
    public bool HasMore { get; set; }
}
