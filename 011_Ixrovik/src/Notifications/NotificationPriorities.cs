namespace Ixrovik.Notifications;

/// <summary>
/// Notification priority values.
/// </summary>
public static class NotificationPriorities
{
    /// <summary>
    /// Stored and compared as lowercase strings; Normal is the default of every notify call.
    /// </summary>
    public const string Low = "low";
    public const string Normal = "normal";
    public const string High = "high";
}
