namespace Ixrovik.Tasks;

/// <summary>
/// An item collection's name and members.
/// </summary>
[PreserveNames]
public class ItemCollectionDetailsResponse
{
    public string? Name { get; set; }
    public List<ItemCollectionDetailItem> Items { get; set; }
}
