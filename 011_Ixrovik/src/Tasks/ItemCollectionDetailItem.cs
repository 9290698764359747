namespace Ixrovik.Tasks;

/// <summary>
/// One member of an item collection as the collection details list it.
/// </summary>
[PreserveNames]
public class ItemCollectionDetailItem
{
    public string ItemId { get; set; }
    public string? Store { get; set; }
    public int? ItemVersion { get; set; }
    public string Language { get; set; }
    public bool IncludeSubitems { get; set; }
}
