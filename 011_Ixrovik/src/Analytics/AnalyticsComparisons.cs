using System;
using Ixrovik.Analytics.Google;

namespace Ixrovik.Analytics
{
  /// <summary>
  /// What an analytics window can be compared against.
  /// </summary>
  public static class AnalyticsComparisons
  {
    /// <summary>
    /// The same number of days directly before the current window.
    /// </summary>
    public const string Previous = "previous";
    /// <summary>
    /// Shifted 364 days, which keeps each date on the same weekday.
    /// </summary>
    public const string Year = "year";
    public const string None = "none";
    /// <summary>
    /// Never returned by Normalize; only Resolve sets it when explicit comparison dates are given.
    /// </summary>
    public const string Custom = "custom";

    /// <summary>
    /// Normalise a client-supplied value. Anything unrecognised falls back to
    /// the default rather than erroring, since this is a UI filter and not an API.
    /// </summary>
    public static string Normalize(string value)
    {
      switch ((value ?? "").Trim().ToLowerInvariant())
      {
        case Year:
          return Year;
        case None:
          return None;
        default:
          // Empty, null, unknown and "custom" all map to Previous.
          return Previous;
      }
    }
  }
}
