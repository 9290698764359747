#nullable enable
namespace Ixrovik.TreeIndicators;
/// <summary>
/// Metadata describing an indicator provider.
/// </summary>
[PreserveNames]
public class IndicatorProviderInfo
{
    /// <summary>
    /// Priority sets the order in which providers are listed and streamed, lowest first.
    /// </summary>
    public string? Id { get; set; }
    public string? Label { get; set; }
    public string? Icon { get; set; }
    public int Priority { get; set; }
}
