/*
 * Builds the GA4 page ranking. BuildRequest asks for views, active users, engagement duration and
 * key events per page path over the current rolling window. Parse turns the report into path rows.
 * Rank receives those rows after the caller has paired each one with a resolved page, then merges
 * the URL variants of each item and language, filters, sorts and cuts the list.
 */
using Newtonsoft.Json.Linq;
using Ixrovik.Analytics.Google;

namespace Ixrovik.Analytics;

public static class Ga4RankingBuilder
{
    /// <summary>
    /// Parse marks the result Truncated when the report's RowCount exceeds this cap, so paths past
    /// the first 1000 are absent from the ranking.
    /// </summary>
    public const int MaxRows = 1000;

    /// <summary>
    /// Only the current range is requested, so for 28 days the window is 29daysAgo through
    /// 2daysAgo, with no comparison period.
    /// </summary>
    public static JObject BuildRequest(Ga4PageScope siteScope, int days) => Ga4Request.Create(
        new[] { AnalyticsWindows.RelativeRanges(days).Current },
        new[] { "pagePath" },
        new[] { "screenPageViews", "activeUsers", "userEngagementDuration", "keyEvents" },
        siteScope.SiteFilter(), MaxRows, "screenPageViews", true, null);

    /// <summary>
    /// Rows with a blank pagePath are dropped, so Rows can be shorter than the report even when it
    /// is not truncated.
    /// </summary>
    public static Ga4SiteRows Parse(Ga4Report report) => new()
    {
        Rows = report.Rows.Select(row => new Ga4PathRow
        {
            Path = report.Dimension(row, "pagePath"),
            Views = report.Metric(row, "screenPageViews"),
            Users = report.Metric(row, "activeUsers"),
            EngagementSeconds = report.Metric(row, "userEngagementDuration"),
            KeyEvents = report.Metric(row, "keyEvents"),
        }).Where(row => !string.IsNullOrWhiteSpace(row.Path)).ToList(),
        Quality = Ga4PageReportBuilder.Quality(new[] { report }),
        TimeZone = report.Metadata.TimeZone,
        Truncated = report.RowCount > MaxRows,
    };

    /// <summary>Collapses GA4's URL variants into one item+language row, filters, sorts, and limits. <paramref name="sort"/> is one of <see cref="PageRankingSorts"/>.</summary>
    public static List<RankedPage> Rank(IEnumerable<(RankedPage Page, Ga4PathRow Row)> resolved, string sort, int minViews, int limit)
    {
        var rows = resolved
            .GroupBy(row => $"{row.Page.ItemId}|{row.Page.Language}")
            .Select(group =>
            {
                // A group is never empty, so ordered[0] is the variant with the most views; its
                // RankedPage object is reused and overwritten with that variant's metrics.
                var ordered = group.OrderByDescending(row => row.Row.Views).ToList();
                var primary = ordered[0];
                var page = primary.Page;
                page.Views = primary.Row.Views;
                page.Users = primary.Row.Users;
                page.KeyEvents = primary.Row.KeyEvents;
                // For example, 300 engagement seconds over 40 users gives 7.5; zero users gives
                // null.
                page.AverageEngagementSeconds = primary.Row.Users > 0 ? Math.Round(primary.Row.EngagementSeconds / primary.Row.Users, 1) : null;
                // Variants with 120, 30 and 5 views give Views 120 and OtherUrlVariantViews 35,
                // and minViews is tested against the 120 alone.
                page.OtherUrlVariantViews = ordered.Skip(1).Sum(row => row.Row.Views);
                return page;
            })
            .Where(page => page.Views >= minViews);

        // The engagement-time sorts drop pages with no average, and any other normalized value
        // sorts by most views.
        rows = PageRankingSorts.Normalize(sort) switch
        {
            "fewest-views" => rows.OrderBy(page => page.Views),
            "lowest-engagement-time" => rows.Where(page => page.AverageEngagementSeconds.HasValue).OrderBy(page => page.AverageEngagementSeconds).ThenByDescending(page => page.Views),
            "highest-engagement-time" => rows.Where(page => page.AverageEngagementSeconds.HasValue).OrderByDescending(page => page.AverageEngagementSeconds),
            "most-key-events" => rows.OrderByDescending(page => page.KeyEvents).ThenByDescending(page => page.Views),
            _ => rows.OrderByDescending(page => page.Views),
        };
        // A limit of zero or less still returns up to one page.
        return rows.Take(Math.Max(1, limit)).ToList();
    }
}
