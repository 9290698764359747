#nullable enable
namespace Ixrovik.TreeIndicators;
/// <summary>
/// Base type for streamed indicator chunks.
/// </summary>
[PreserveNames]
public class IndicatorStreamChunk
{
    /// <summary>
    /// Discriminator the client reads: "providers", "indicator", "complete" and so on.
    /// </summary>
    public string Type { get; set; }
}

/// <summary>
/// Chunk containing provider metadata.
/// </summary>
[PreserveNames]
public class IndicatorProvidersChunk : IndicatorStreamChunk
{
    /// <summary>
    /// Sent first, so the client knows which providers may report before any results arrive.
    /// </summary>
    public List<IndicatorProviderInfo> Data { get; set; }
}

/// <summary>
/// Chunk containing results from a single provider.
/// </summary>
[PreserveNames]
public class IndicatorResultChunk : IndicatorStreamChunk
{
    public string ProviderId { get; set; }
    public string ItemId { get; set; }
    /// <summary>
    /// Holds one result for one item from one provider; ItemId is the guid as a string.
    /// </summary>
    public IndicatorResultData Data { get; set; }
}

/// <summary>
/// Individual indicator result data.
/// </summary>
[PreserveNames]
public class IndicatorResultData
{
    /// <summary>
    /// Never null when sent, since results without a severity are filtered out before writing.
    /// </summary>
    public string Severity { get; set; }
    public string? Tooltip { get; set; }
    public string? CustomIcon { get; set; }
    public int? Count { get; set; }
}

/// <summary>
/// Chunk indicating all processing is complete.
/// </summary>
[PreserveNames]
public class IndicatorCompleteChunk : IndicatorStreamChunk
{
}

/// <summary>
/// Chunk indicating an error occurred.
/// </summary>
[PreserveNames]
public class IndicatorErrorChunk : IndicatorStreamChunk
{
    public string Message { get; set; }
}
