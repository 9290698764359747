/*
 * Assembles a Search Console page report from rows fetched elsewhere. The first totals row of each
 * period becomes four metrics with rounded values and a change figure. The query rows become up to
 * ten sanitized top queries. The status is no-data only when neither period has a totals row.
 */
using Ixrovik.Analytics.Google;

namespace Ixrovik.Analytics;

public static class SearchConsoleReportBuilder
{
    public const int TopQueryCount = 10;

    public static SearchConsoleReport Build(string property, AnalyticsDateWindow current, AnalyticsDateWindow previous, IReadOnlyList<SearchConsoleRow> currentTotals, IReadOnlyList<SearchConsoleRow> previousTotals, IReadOnlyList<SearchConsoleRow> queries)
    {
        // A null or empty totals list leaves the row null, which makes that period's value null in
        // every metric.
        var currentRow = currentTotals?.FirstOrDefault();
        var previousRow = previousTotals?.FirstOrDefault();
        var report = new SearchConsoleReport
        {
            Status = currentRow == null && previousRow == null ? "no-data" : "ok",
            Property = property,
            Current = current,
            Previous = previous,
        };
        report.Totals.Add(Total("clicks", "Search clicks", "Clicks from Google Search results to this page.", "count", currentRow?.Clicks, previousRow?.Clicks, null));
        report.Totals.Add(Total("impressions", "Search impressions", "Times this page appeared in Google Search results.", "count", currentRow?.Impressions, previousRow?.Impressions, null));
        // CTR and position are averages weighted by impressions, so they name impressions as their
        // denominator, while clicks and impressions name none.
        report.Totals.Add(Total("ctr", "Search CTR", "Clicks divided by impressions, from the same page-level query.", "ratio", currentRow?.Ctr, previousRow?.Ctr, "impressions"));
        report.Totals.Add(Total("position", "Average position", "Average topmost position in Google Search results (lower is better).", "position", currentRow?.Position, previousRow?.Position, "impressions"));

        // Sanitizing happens before Take, so a query that sanitizes to null, such as one made only
        // of tab characters, is skipped and the next row takes its place.
        report.TopQueries = (queries ?? Array.Empty<SearchConsoleRow>())
            .Select(row => new SearchQueryRow
            {
                Query = AnalyticsTextSanitizer.SearchQuery(row.Keys.FirstOrDefault()),
                Clicks = row.Clicks,
                Impressions = row.Impressions,
                Ctr = Math.Round(row.Ctr, 4),
                Position = Math.Round(row.Position, 1),
            })
            .Where(row => row.Query != null)
            .Take(TopQueryCount)
            .ToList();
        // When only one period has a row, the status is ok, no message is set, and the missing
        // side's values are null.
        if (report.Status == "no-data")
        {
            report.Message = "Search Console has no impressions for this page's URL in either period.";
        }
        return report;
    }

    /// <summary>
    /// Both values are rounded to four decimals, and ChangePercent is filled only when both periods
    /// have a value.
    /// </summary>
    private static AnalyticsMetric Total(string key, string label, string definition, string unit, double? current, double? previous, string? denominator) => new()
    {
        Key = key,
        Label = label,
        Definition = definition,
        Source = "searchAnalytics.query (page)",
        Unit = unit,
        Current = current.HasValue ? Math.Round(current.Value, 4) : null,
        Previous = previous.HasValue ? Math.Round(previous.Value, 4) : null,
        ChangePercent = current.HasValue && previous.HasValue ? Ga4PageReportBuilder.Change(current.Value, previous.Value) : null,
        Denominator = denominator,
    };
}
