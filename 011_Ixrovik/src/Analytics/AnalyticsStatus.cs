namespace Ixrovik.Analytics;

/// <summary>
/// Status values reported for analytics lookups.
/// </summary>
public static class AnalyticsStatus
{
    /// <summary>
    /// Values are lowercase hyphenated strings compared as-is; keep them stable.
    /// </summary>
    public const string Ok = "ok";
    public const string NotConfigured = "not-configured";
    public const string NoUrl = "no-url";
    public const string NoData = "no-data";
    public const string Error = "error";
}
