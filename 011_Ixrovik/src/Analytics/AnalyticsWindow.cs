using System;
using Ixrovik.Analytics.Google;

namespace Ixrovik.Analytics
{
  /// <summary>
  /// What a caller asked for. Every field is optional: nothing at all means the last 28 complete days.
  /// </summary>
  [PreserveNames]
  public class AnalyticsRangeRequest
  {
    /// <summary>Trailing complete days - the backward-compatible way to ask for a range.</summary>
    public int? Days { get; set; }
    /// <summary>Exact window start, yyyy-MM-dd in the site's time zone.</summary>
    public string StartDate { get; set; }
    /// <summary>
    /// Same format as StartDate. A custom range is used when either date is given, and ParseWindow
    /// then needs both.
    /// </summary>
    public string EndDate { get; set; }
    /// <summary>none, previous, year or custom.</summary>
    public string Compare { get; set; }
    /// <summary>The comparison window when <see cref="Compare"/> is custom.</summary>
    public string CompareStartDate { get; set; }
    public string CompareEndDate { get; set; }
  }

  /// <summary>
  /// Deriving from ArgumentException lets callers treat a bad range as bad input instead of a
  /// server fault.
  /// </summary>
  public class AnalyticsRangeException : ArgumentException
  {
    public AnalyticsRangeException(string message) : base(message) { }
  }

  /// <summary>
  /// A reporting window as GA4 is asked about it and as the tools describe it.
  /// Presets stay relative ("28daysAgo") so a cached report still names its days correctly.
  /// </summary>
  public sealed class AnalyticsRange
  {
    /// <summary>The longest window a caller may ask for.</summary>
    public const int MaxDays = 730;

    /// <summary>From this length on, the window is described by week instead of by day.</summary>
    public const int WeeklyFromDays = 90;

    /// <summary>
    /// How much earlier a year-over-year window is shifted. 364 days is exactly 52 weeks,
    /// so each day is compared with the same day of week.
    /// </summary>
    private const int YearShiftDays = 364;

    public int Days { get; private set; }
    public string Compare { get; private set; }
    public bool IsPreset { get; private set; }
    public Ga4DateRange Current { get; private set; }
    /// <summary>Null when there is no comparison.</summary>
    public Ga4DateRange Previous { get; private set; }

    public bool Weekly
    {
      get { return Days >= WeeklyFromDays; }
    }

    /// <summary>
    /// The cache key fragment for this window. Presets keep their relative form, so
    /// "p:29daysAgo..2daysAgo|previous:57daysAgo..30daysAgo" moves forward with the calendar on its
    /// own.
    /// </summary>
    public string Key
    {
      get
      {
        return (IsPreset ? "p" : "c") + ":" + Current.StartDate + ".." + Current.EndDate
          + "|" + Compare + ":" + (Previous == null ? "-" : Previous.StartDate + ".." + Previous.EndDate);
      }
    }

    public static AnalyticsRange Default()
    {
      // Uses UTC "now" and no time zone; a preset needs neither.
      return Resolve(null, null, DateTime.UtcNow);
    }

    /// <summary>
    /// Decide the GA4 window. A custom comparison window is honoured when given;
    /// otherwise the requested comparison applies, falling back to "previous".
    /// </summary>
    public static AnalyticsRange Resolve(AnalyticsRangeRequest request, string timeZone, DateTime utcNow)
    {
      request = request ?? new AnalyticsRangeRequest();
      var hasCustom = !string.IsNullOrWhiteSpace(request.StartDate) || !string.IsNullOrWhiteSpace(request.EndDate);
      var hasCustomCompare = !string.IsNullOrWhiteSpace(request.CompareStartDate) || !string.IsNullOrWhiteSpace(request.CompareEndDate);

      if (!hasCustom)
        return ResolvePreset(request.Days ?? 28, AnalyticsComparisons.Normalize(request.Compare));

      var today = AnalyticsWindows.TodayIn(timeZone, utcNow, out _);
      // GA4 still processes today and yesterday, so two days ago is the newest complete day.
      var lastCompleteDay = today.AddDays(-2);
      var window = ParseWindow(request.StartDate, request.EndDate, "Start and end date");
      var start = window.Item1;
      var end = window.Item2;

      if (start > lastCompleteDay)
        throw new AnalyticsRangeException("The range starts after the last complete day (" + AnalyticsWindows.Format(lastCompleteDay) + "); today and yesterday are still being processed.");
      // A custom end that falls too late is cut back quietly, but a start that falls too late is
      // rejected.
      if (end > lastCompleteDay)
        end = lastCompleteDay;

      // Both ends count: 2024-01-01 to 2024-01-07 is 7 days.
      var days = (int)(end - start).TotalDays + 1;
      if (days > MaxDays)
        throw new AnalyticsRangeException($"A range can be at most {MaxDays} days.");

      var range = new AnalyticsRange
      {
        Days = days,
        IsPreset = false,
        Current = new Ga4DateRange("current", AnalyticsWindows.Format(start), AnalyticsWindows.Format(end))
      };

      // Explicit comparison dates take priority over Compare, and they are not clamped to the last
      // complete day.
      if (hasCustomCompare)
      {
        var previous = ParseWindow(request.CompareStartDate, request.CompareEndDate, "Comparison start and end date");
        if ((int)(previous.Item2 - previous.Item1).TotalDays + 1 > MaxDays)
          throw new AnalyticsRangeException($"A comparison range can be at most {MaxDays} days.");

        range.Compare = AnalyticsComparisons.Custom;
        range.Previous = new Ga4DateRange("previous", AnalyticsWindows.Format(previous.Item1), AnalyticsWindows.Format(previous.Item2));
        return range;
      }

      range.Compare = AnalyticsComparisons.Normalize(request.Compare);
      if (range.Compare == AnalyticsComparisons.Previous)
      {
        // Takes the same number of days directly before: for 7 days from 2024-01-08, that is
        // 2024-01-01 to 2024-01-07.
        range.Previous = new Ga4DateRange("previous", AnalyticsWindows.Format(start.AddDays(-days)), AnalyticsWindows.Format(start.AddDays(-1)));
      }
      else if (range.Compare == AnalyticsComparisons.Year)
      {
        range.Previous = new Ga4DateRange("previous", AnalyticsWindows.Format(start.AddDays(-YearShiftDays)), AnalyticsWindows.Format(end.AddDays(-YearShiftDays)));
      }

      return range;
    }

    private static AnalyticsRange ResolvePreset(int days, string compare)
    {
      // Rejected, never clamped, unlike a custom end date.
      if (days < 1 || days > MaxDays)
        throw new AnalyticsRangeException($"Days must be between 1 and {MaxDays}.");

      // The window ends on the last complete day, two days ago.
      var endOffset = 2;
      // A 28-day preset gives 29daysAgo to 2daysAgo.
      var startOffset = endOffset + days - 1;
      var range = new AnalyticsRange
      {
        Days = days,
        IsPreset = true,
        Compare = compare,
        Current = new Ga4DateRange("current", startOffset.ToString() + "daysAgo", endOffset.ToString() + "daysAgo")
      };

      if (compare == AnalyticsComparisons.Previous)
      {
        // The complete-day window one full window earlier.
        range.Previous = new Ga4DateRange(
          "previous",
          (startOffset + days).ToString() + "daysAgo",
          (endOffset + days).ToString() + "daysAgo");
      }
      else if (compare == AnalyticsComparisons.Year)
      {
        // 52 weeks back keeps the same weekday.
        range.Previous = new Ga4DateRange(
          "previous",
          (startOffset + YearShiftDays).ToString() + "daysAgo",
          (endOffset + YearShiftDays).ToString() + "daysAgo");
      }

      return range;
    }

    /// <summary>The window as the tools see it: dates, never GA4's "NdaysAgo" shorthand.</summary>
    public AnalyticsWindowInfo Describe(string timeZone, DateTime utcNow)
    {
      // Turns relative offsets into dates against today in the site's time zone; the out value
      // reports whether that zone was resolved.
      DateTime today = AnalyticsWindows.TodayIn(timeZone, utcNow, out bool resolved);

      return new AnalyticsWindowInfo
      {
        Days = Days,
        Compare = Compare,
        Granularity = Weekly ? "week" : "day",
        LastCompleteDay = AnalyticsWindows.Format(today.AddDays(-2)),
        Current = ToDates(Current, today),
        Previous = Previous == null ? null : ToDates(Previous, today),
        TimeZone = resolved ? timeZone : "UTC",
        TimeZoneResolved = resolved
      };
    }

    private static AnalyticsDateWindow ToDates(Ga4DateRange range, DateTime today)
    {
      return new AnalyticsDateWindow
      {
        StartDate = ToDate(range.StartDate, today),
        EndDate = ToDate(range.EndDate, today)
      };
    }

    private static string ToDate(string value, DateTime today)
    {
      // Values in any other form, such as yyyy-MM-dd, are passed through unchanged.
      if (value != null && value.EndsWith("daysAgo", StringComparison.Ordinal)
        && int.TryParse(value.Substring(0, value.Length - "daysAgo".Length), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var offset))
        return AnalyticsWindows.Format(today.AddDays(-offset));

      return value;
    }

    private static (DateTime, DateTime) ParseWindow(string startValue, string endValue, string label)
    {
      if (!AnalyticsWindows.TryParse(startValue, out var start) || !AnalyticsWindows.TryParse(endValue, out var end))
        throw new AnalyticsRangeException(label + " must both be given as yyyy-MM-dd.");
      if (end < start)
        throw new AnalyticsRangeException(label + ": the end is before the start.");
      // This lower bound applies to both the current and the comparison window.
      if (start < new DateTime(2015, 8, 14))
        throw new AnalyticsRangeException("GA4 has no data before 2015-08-14.");

      return (start, end);
    }
  }
}
