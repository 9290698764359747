#nullable enable
namespace Ixrovik.TreeIndicators;
/// <summary>
/// An indicator result for a single item, as reported by a provider.
/// </summary>
[PreserveNames]
public class IndicatorItemResult
{
    /// <summary>
    /// Severity null means the result is dropped by the streaming service and never reaches the
    /// client.
    /// </summary>
    public Guid ItemId { get; set; }
    public string? Severity { get; set; }
    public string? Tooltip { get; set; }
    public string? CustomIcon { get; set; }
    public int? Count { get; set; }
}
