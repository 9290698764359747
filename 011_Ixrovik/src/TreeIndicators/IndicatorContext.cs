#nullable enable
namespace Ixrovik.TreeIndicators;
/// <summary>
/// Session information passed to indicator providers.
/// </summary>
[PreserveNames]
public class IndicatorContext
{
    /// <summary>
    /// Both values are optional; providers must cope with either being null.
    /// </summary>
    public Guid? SessionId { get; set; }
    public string? UserName { get; set; }
}
