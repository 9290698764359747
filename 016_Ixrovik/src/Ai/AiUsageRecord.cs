namespace Ixrovik.Ai;

/// <summary>
///     Represents an individual AI usage record with cost details
/// </summary>
public class AiUsageRecord
{
    public string? UserId { get; set; }
    public int Tokens { get; set; }
    public decimal TokenCost { get; set; }
    public int Images { get; set; }
    public decimal ImageCost { get; set; }
    public DateTime Timestamp { get; set; }
}

/// <summary>
///     Daily usage aggregate for analytics and charting
/// </summary>
public class DailyUsageAggregate
{
    /// <summary>
    /// One day's totals; Tokens and Images are long so sums of int records do not overflow.
    /// </summary>
    public DateTime Date { get; set; }
    public long Tokens { get; set; }
    public long Images { get; set; }
    public decimal TokenCost { get; set; }
    public decimal Cost { get; set; }
    public decimal ImageCost { get; set; }
}

/// <summary>
///     Usage aggregate per user
/// </summary>
public class UserUsageAggregate
{
    public string? UserId { get; set; }
    public string? DisplayName { get; set; }
    public decimal TotalCost { get; set; }
    public long TotalTokens { get; set; }
    public long TotalImages { get; set; }
}

/// <summary>
///     Profile usage entry for listing profiles with usage information
/// </summary>
public class ProfileUsageEntry
{
    public Guid ProfileId { get; set; }
    public string? ProfileName { get; set; }
}
