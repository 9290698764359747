namespace Ixrovik.PersonPreview;

/// <summary>
/// The feature's own limits.
/// </summary>
/// <remarks>
/// Every rate limit is per minute, so the window is explicit. Concurrency is
/// a count rather than a rate and needs none.
/// </remarks>
public sealed class PreviewOptions
{
    public const string SectionName = "Ixrovik:Preview";
    public const string OriginsSettingName = "Ixrovik.Preview.Origins";

    /// <summary>
    /// Origins allowed to embed the surface.
    /// </summary>
    public List<string> Origins { get; set; } = new();

    /// <summary>
    /// Each rate is a count per minute; 120 here means two mints a second on average for one
    /// person.
    /// </summary>
    public int MintsPerMinutePerPerson { get; set; } = 120;
    public int RedemptionsPerMinutePerKey { get; set; } = 300;
    public int RedemptionsPerMinutePerAddress { get; set; } = 120;
    public int ReadsPerMinutePerTicket { get; set; } = 1200;
    public int FailedTicketsPerMinutePerAddress { get; set; } = 120;
    /// <summary>
    /// Reads beyond this count on one ticket wait up to the wait seconds below for a slot.
    /// </summary>
    public int ConcurrentReadsPerTicket { get; set; } = 4;
    public int ConcurrentReadWaitSeconds { get; set; } = 10;
    /// <summary>
    /// 1048576 bytes is one mebibyte.
    /// </summary>
    public int MaxReadBodyBytes { get; set; } = 1048576;
}
