using System.Globalization;
using Ixrovik.Analytics.Google;

namespace Ixrovik.Analytics;

public static class AnalyticsWindows
{
    /// <summary>The latest complete reporting date is two calendar days before today in the Google property time zone.</summary>
    public const int CompleteDayOffset = 2;
    public const int DefaultDays = 28;

    /// <summary>Rolling GA4 ranges that end <see cref="CompleteDayOffset"/> days ago (<c>29daysAgo</c> through <c>2daysAgo</c> for 28 days).</summary>
    public static Ga4RelativeRanges RelativeRanges(int days)
    {
        // For 28 days this gives current 29daysAgo–2daysAgo and previous 57daysAgo–30daysAgo. The
        // previous window is the same length and ends the day before the current one starts.
        var currentEnd = CompleteDayOffset;
        var currentStart = currentEnd + days - 1;
        var previousEnd = currentStart + 1;
        var previousStart = previousEnd + days - 1;
        return new(
            new("current", $"{currentStart}daysAgo", $"{currentEnd}daysAgo"),
            new("previous", $"{previousStart}daysAgo", $"{previousEnd}daysAgo"));
    }

    /// <summary>The concrete calendar dates behind the same reports, resolved in the property time zone.</summary>
    public static AnalyticsWindowInfo Describe(int days, string? timeZone, DateTime utcNow)
    {
        // If the zone cannot be resolved, the UTC date is used and the reported zone is "UTC".
        var today = TodayIn(timeZone, utcNow, out var resolved);
        // If today is day D, a 28-day current window covers D-29 through D-2, matching
        // RelativeRanges.
        var lastComplete = today.AddDays(-CompleteDayOffset);
        var currentStart = lastComplete.AddDays(-(days - 1));
        var previousEnd = currentStart.AddDays(-1);
        return new()
        {
            Days = days,
            LastCompleteDay = Format(lastComplete),
            Current = new() { StartDate = Format(currentStart), EndDate = Format(lastComplete) },
            Previous = new() { StartDate = Format(previousEnd.AddDays(-(days - 1))), EndDate = Format(previousEnd) },
            TimeZone = resolved ? timeZone! : "UTC",
            TimeZoneResolved = resolved,
        };
    }

    /// <summary>
    /// Search Console data lags roughly three days and is reported on the Los Angeles day,
    /// so its windows end earlier than GA4's.
    /// </summary>
    public static (AnalyticsDateWindow Current, AnalyticsDateWindow Previous) SearchConsoleWindows(int days, DateTime utcNow)
    {
        // The Los Angeles day is used whatever the property's zone, with a fixed 3-day lag.
        var today = TodayIn("America/Los_Angeles", utcNow, out _);
        var currentEnd = today.AddDays(-3);
        var currentStart = currentEnd.AddDays(-(days - 1));
        var previousEnd = currentStart.AddDays(-1);
        return (
            new() { StartDate = Format(currentStart), EndDate = Format(currentEnd) },
            new() { StartDate = Format(previousEnd.AddDays(-(days - 1))), EndDate = Format(previousEnd) });
    }

    /// <summary>
    /// The Search Console analogue of <see cref="Describe"/>: resolves a requested range against
    /// the property's own 3-day lag and the Los Angeles reporting day. A preset shares the rolling
    /// current window and may request the prior or prior-year comparison; custom dates must stay in
    /// the currently available past and their end dates are clipped to the same boundary.
    /// </summary>
    public static (AnalyticsDateWindow Current, AnalyticsDateWindow? Previous) SearchConsoleWindows(AnalyticsRange range, string? timeZone, DateTime utcNow)
    {
        var today = TodayIn("America/Los_Angeles", utcNow, out _);
        var lastComplete = today.AddDays(-3);
        if (range.IsPreset)
        {
            var currentStart = lastComplete.AddDays(-(range.Days - 1));
            AnalyticsDateWindow? previous = null;
            if (range.Compare == "previous")
            {
                // "previous" is the same number of days, ending the day before the current start.
                previous = new AnalyticsDateWindow { StartDate = Format(currentStart.AddDays(-range.Days)), EndDate = Format(currentStart.AddDays(-1)) };
            }
            else if (range.Compare == "year")
            {
                // 364 days is exactly 52 weeks, so each compared day falls on the same weekday.
                previous = new AnalyticsDateWindow { StartDate = Format(currentStart.AddDays(-364)), EndDate = Format(lastComplete.AddDays(-364)) };
            }
            return (new AnalyticsDateWindow { StartDate = Format(currentStart), EndDate = Format(lastComplete) }, previous);
        }

        // Custom ranges are resolved with the GA4 rules first, then clipped to the Search Console
        // boundary.
        var info = range.Describe(timeZone, utcNow);
        if (!TryParse(info.Current.StartDate, out var currentStartDate) || currentStartDate > lastComplete)
        {
            // A null Current tells callers that no part of the range has data yet.
            return (null!, null); // The whole range is still in the ingestion window.
        }
        TryParse(info.Current.EndDate, out var currentEndDate);
        var current = new AnalyticsDateWindow { StartDate = info.Current.StartDate, EndDate = Format(currentEndDate > lastComplete ? lastComplete : currentEndDate) };

        AnalyticsDateWindow? compare = null;
        // The comparison is dropped when its start is unparseable or falls after the last complete
        // day.
        if (info.Previous != null && TryParse(info.Previous.StartDate, out var previousStart) && previousStart <= lastComplete)
        {
            TryParse(info.Previous.EndDate, out var previousEnd);
            compare = new AnalyticsDateWindow { StartDate = info.Previous.StartDate, EndDate = Format(previousEnd > lastComplete ? lastComplete : previousEnd) };
        }
        return (current, compare);
    }

    /// <summary>Every date of a window in ascending order; empty for an unparseable window.</summary>
    public static System.Collections.Generic.IEnumerable<string> EachDay(AnalyticsDateWindow? window)
    {
        // A null window, an unparseable date, or a start after the end yields nothing.
        if (!TryParse(window?.StartDate, out var start) || !TryParse(window?.EndDate, out var end))
        {
            yield break;
        }
        for (var day = start; day <= end; day = day.AddDays(1))
        {
            yield return Format(day);
        }
    }

    /// <summary>ISO week-start dates (Monday) inside a window; empty for an unparseable window.</summary>
    public static System.Collections.Generic.IEnumerable<string> EachWeek(AnalyticsDateWindow? window)
    {
        if (!TryParse(window?.StartDate, out var start) || !TryParse(window?.EndDate, out var end))
        {
            yield break;
        }
        // Counting starts at the Monday of the start date's week, so the first Monday can fall
        // before the window begins.
        for (var monday = MondayOf(start); monday <= end; monday = monday.AddDays(7))
        {
            yield return Format(monday);
        }
    }

    /// <summary>GA4's ISO "yyyyww" week dimension as a Monday <c>yyyy-MM-dd</c> date; null when malformed.</summary>
    public static string? FromIsoWeek(string? value)
    {
        // The year bounds keep the week arithmetic below inside DateTime's range. Week 53 is
        // accepted even in years that have only 52.
        if (value == null || value.Length != 6 ||
            !int.TryParse(value.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ||
            !int.TryParse(value.AsSpan(4, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var week) ||
            week is < 1 or > 53 || year is < 2000 or > 9998)
        {
            return null;
        }
        // ISO week 1 is the week containing January 4th; its Monday starts the ISO year.
        return Format(MondayOf(new DateTime(year, 1, 4)).AddDays(7 * (week - 1)));
    }

    /// <summary>
    /// DayOfWeek counts from Sunday as 0. (0+6)%7 = 6 steps Sunday back 6 days, and Monday moves 0.
    /// </summary>
    public static DateTime MondayOf(DateTime date) => date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    public static string? FromGa4Date(string? value) => DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? Format(date) : null;
    public static string Format(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only exact yyyy-MM-dd parses. Culture does not affect this.
    /// </summary>
    public static bool TryParse(string? value, out DateTime date) => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static DateTime TodayIn(string? timeZone, DateTime utcNow, out bool resolved)
    {
        var zone = FindZone(timeZone);
        resolved = zone != null;
        // SpecifyKind is needed because ConvertTimeFromUtc throws for a Local-kind value. Only the
        // date part is returned.
        return (zone == null ? utcNow : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone)).Date;
    }

    /// <summary>
    /// A blank id returns null. The id is tried directly first, and the Windows table is used only
    /// if that lookup fails.
    /// </summary>
    private static TimeZoneInfo? FindZone(string? timeZone)
    {
        if (string.IsNullOrWhiteSpace(timeZone))
        {
            return null;
        }
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        }
        catch (TimeZoneNotFoundException)
        {
        }
        catch (InvalidTimeZoneException)
        {
        }
        // GA4 names IANA zones (America/New_York); .NET on Windows only knows the Windows zone ids.
        return WindowsZones.TryGetValue(timeZone, out var windowsId) && TryFindZone(windowsId, out var zone) ? zone : null;
    }

    /// <summary>
    /// Lookup failures become false rather than exceptions, so an unknown zone falls back to UTC.
    /// </summary>
    private static bool TryFindZone(string windowsId, out TimeZoneInfo? zone)
    {
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(windowsId);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            zone = null;
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            zone = null;
            return false;
        }
    }

    /// <summary>
    /// Keys ignore case. A zone that is not listed and not known to the system resolves to UTC.
    /// </summary>
    private static readonly Dictionary<string, string> WindowsZones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Etc/UTC"] = "UTC",
        ["UTC"] = "UTC",
        ["Europe/London"] = "GMT Standard Time",
        ["Europe/Dublin"] = "GMT Standard Time",
        ["Europe/Lisbon"] = "GMT Standard Time",
        ["Europe/Berlin"] = "W. Europe Standard Time",
        ["Europe/Amsterdam"] = "W. Europe Standard Time",
        ["Europe/Vienna"] = "W. Europe Standard Time",
        ["Europe/Zurich"] = "W. Europe Standard Time",
        ["Europe/Rome"] = "W. Europe Standard Time",
        ["Europe/Stockholm"] = "W. Europe Standard Time",
        ["Europe/Oslo"] = "W. Europe Standard Time",
        ["Europe/Paris"] = "Romance Standard Time",
        ["Europe/Brussels"] = "Romance Standard Time",
        ["Europe/Madrid"] = "Romance Standard Time",
        ["Europe/Copenhagen"] = "Romance Standard Time",
        ["Europe/Warsaw"] = "Central European Standard Time",
        ["Europe/Prague"] = "Central Europe Standard Time",
        ["Europe/Budapest"] = "Central Europe Standard Time",
        ["Europe/Helsinki"] = "FLE Standard Time",
        ["Europe/Athens"] = "GTB Standard Time",
        ["Europe/Istanbul"] = "Turkey Standard Time",
        ["Europe/Moscow"] = "Russian Standard Time",
        ["America/New_York"] = "Eastern Standard Time",
        ["America/Chicago"] = "Central Standard Time",
        ["America/Denver"] = "Mountain Standard Time",
        ["America/Phoenix"] = "US Mountain Standard Time",
        ["America/Los_Angeles"] = "Pacific Standard Time",
        ["America/Toronto"] = "Eastern Standard Time",
        ["America/Sao_Paulo"] = "E. South America Standard Time",
        ["America/Mexico_City"] = "Central Standard Time (Mexico)",
        ["Asia/Tokyo"] = "Tokyo Standard Time",
        ["Asia/Shanghai"] = "China Standard Time",
        ["Asia/Singapore"] = "Singapore Standard Time",
        ["Asia/Kolkata"] = "India Standard Time",
        ["Asia/Dubai"] = "Arabian Standard Time",
        ["Australia/Sydney"] = "AUS Eastern Standard Time",
        ["Pacific/Auckland"] = "New Zealand Standard Time",
    };
}

/// <summary>The current and previous GA4 date ranges.</summary>
public sealed class Ga4RelativeRanges
{
    public Ga4RelativeRanges(Google.Ga4DateRange current, Google.Ga4DateRange previous)
    {
        Current = current;
        Previous = previous;
    }

    public Google.Ga4DateRange Current { get; }
    public Google.Ga4DateRange Previous { get; }
}
