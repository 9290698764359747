using System;

namespace Ixrovik.Analytics;

/// <summary>
/// Refusal for content that cannot be reported to the caller. Its status decides whether the controller
/// answers 403 or 404.
/// </summary>
public class AnalyticsAccessException : Exception
{
    public AnalyticsAccessException(AnalyticsLookupStatus status, string message) : base(message)
    {
        // Status selects the response code: Denied gives 403 and anything else gives 404.
        Status = status;
    }

    public AnalyticsLookupStatus Status { get; }
}
