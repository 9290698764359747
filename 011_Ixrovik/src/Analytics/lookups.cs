/*
 * Turns a page's GA4 data into a page analytics report, and holds the small types that describe a
 * page scope, a site's settings and a lookup result. BuildRequests emits nine GA4 request bodies
 * in a fixed order. Build then reads the matching reports by list position, so the two methods
 * must keep the same order. Build maps the reports to headline and session metrics, key events, a
 * daily or weekly trend, breakdowns, scroll and outbound-click counts, and data-quality flags.
 * Ga4PageScope supplies the host, stream and path filters that every request shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Analytics
{
    /// <summary>
    /// Stateless builder whose two halves are paired: the index of each request in BuildRequests is
    /// the index Build uses to read its report.
    /// </summary>
    public static class Ga4PageReportBuilder
    {
        /// <summary>
        /// Convenience overload that resolves a day-count range against the current UTC time. Tests
        /// wanting a fixed clock should use the AnalyticsRange overload.
        /// </summary>
        public static IReadOnlyList<Newtonsoft.Json.Linq.JObject> BuildRequests(Ga4PageScope scope, int days)
        {
            return BuildRequests(scope, AnalyticsRange.Resolve(new AnalyticsRangeRequest(){Days=days}, null, DateTime.UtcNow));
        }
        
        /// <summary>
        /// Request order is significant: totals, trend, key events, landing sessions, channels,
        /// devices, countries, scroll, outbound clicks. Reordering these means changing every
        /// reports[n] index in Build.
        /// </summary>
        public static IReadOnlyList<Newtonsoft.Json.Linq.JObject> BuildRequests(Ga4PageScope scope, AnalyticsRange range)
        {
            // Only some requests get the previous period. When the range has none, these requests
            // carry just the current period.
            var dates = range.Previous == null ? new[] { range.Current } : new[] { range.Current, range.Previous };
            var current = new[] { range.Current };
            // One page filter on pagePath is shared by every request except landing sessions,
            // which must match on landingPage instead.
            var filter = scope.PageFilter("pagePath");
            return new[]
            {
                Google.Ga4Request.Create(dates, null,
                    new[] { "screenPageViews", "activeUsers", "userEngagementDuration", "keyEvents",
                            "sessions", "engagementRate", "bounceRate", "averageSessionDuration" },
                    filter, null, null, true),
                Google.Ga4Request.Create(current, new[] { range.Weekly ? "isoYearIsoWeek" : "date" },
                    new[] { "screenPageViews", "activeUsers" }, filter, 740, null, false,
                    range.Weekly ? "isoYearIsoWeek" : "date"),
                Google.Ga4Request.Create(dates, new[] { "eventName" }, new[] { "keyEvents" }, filter, 20, "keyEvents"),
                Google.Ga4Request.Create(dates, null, new[] { "sessions" },
                    scope.PageFilter("landingPage"), null, null, true),
                Google.Ga4Request.Create(current, new[] { "sessionDefaultChannelGroup" },
                    new[] { "screenPageViews", "activeUsers" }, filter, 10, "screenPageViews"),
                Google.Ga4Request.Create(current, new[] { "deviceCategory" },
                    new[] { "screenPageViews", "activeUsers" }, filter, 5, "screenPageViews"),
                Google.Ga4Request.Create(current, new[] { "country" },
                    new[] { "screenPageViews", "activeUsers" }, filter, 6, "screenPageViews"),
                Google.Ga4Request.Create(current, null, new[] { "eventCount" },
                    Google.Ga4Request.And(filter, Google.Ga4Request.StringFilter("eventName", "scroll")), null, null, true),
                Google.Ga4Request.Create(current, new[] { "linkUrl" }, new[] { "eventCount" },
                    Google.Ga4Request.And(filter, Google.Ga4Request.StringFilter("eventName", "click")), 5, "eventCount")
            };
        }
        
        /// <summary>
        /// Same as the other Build overload, but resolves the day-count range against the given
        /// utcNow, so the window and GeneratedAtUtc agree.
        /// </summary>
        public static PageAnalyticsReport Build(IReadOnlyList<Google.Ga4Report> reports, AnalyticsPageTarget target, int days, DateTime utcNow)
        {
            return Build(reports, target, AnalyticsRange.Resolve(new AnalyticsRangeRequest(){Days=days}, null, utcNow), utcNow);
        }
        
        /// <summary>
        /// Expects the reports in BuildRequests order and fills the report in place. A status of
        /// "ok" is later changed to "no-data" when views are zero in both periods.
        /// </summary>
        public static PageAnalyticsReport Build(IReadOnlyList<Google.Ga4Report> reports, AnalyticsPageTarget target, AnalyticsRange range, DateTime utcNow)
        {
            // Fewer than nine reports means an index below would be missing, so this fails early.
            // Extra reports past index 8 are read only by Quality.
            if (reports == null || reports.Count < 9)
            {
                throw new ArgumentException("Expected nine GA4 reports for a page.", nameof(reports));
            }
            var site = reports[0];
            var scroll = reports[7];
            var outbound = reports[8];
            // The first report with a non-blank time zone wins. If none has one, null goes to
            // Describe.
            var timeZone = reports.Select(r => r.Metadata.TimeZone).FirstOrDefault(z => !string.IsNullOrWhiteSpace(z));

            var report = new PageAnalyticsReport
            {
                Status = "ok",
                Page = target,
                Window = range.Describe(timeZone, utcNow),
                GeneratedAtUtc = utcNow
            };

            // Each total row is picked by its dateRange value. See ByDateRange for reports that
            // have no such dimension.
            var pageRow = ByDateRange(site, "current");
            var previousRow = ByDateRange(site, "previous");
            var views = Metric("views", "Views", "Page views of this page.", "screenPageViews",
                "—", "count", site, pageRow, previousRow, "screenPageViews");
            var users = Metric("users", "Users", "Distinct users who viewed this page.", "activeUsers",
                "—", "count", site, pageRow, previousRow, "activeUsers");
            report.Headline.Add(views);
            report.Headline.Add(users);
            // Average engagement is computed here as a ratio, not read from GA4. For example, 300
            // engagement seconds over 60 active users gives 5 seconds. With zero users the value
            // is null rather than a division by zero.
            report.Headline.Add(Ratio("avgEngagementTime", "Average engagement time",
                "Foreground seconds on this page per active user.",
                "userEngagementDuration / activeUsers", "active users", "seconds",
                site, pageRow, previousRow, "userEngagementDuration", "activeUsers"));
            report.Headline.Add(Metric("keyEvents", "Key events", "Key events fired while this page was shown.",
                "keyEvents", "—", "count", site, pageRow, previousRow, "keyEvents"));

            var landingReport = reports[3];
            // Landing sessions come from their own report (slot 3) with its own current and
            // previous rows, not from the shared totals rows.
            report.SessionContext.Add(Metric("landingSessions", "Landing sessions",
                "Sessions that started on this page.", "sessions by landingPage", "—", "count",
                landingReport, ByDateRange(landingReport, "current"), ByDateRange(landingReport, "previous"), "sessions"));
            report.SessionContext.Add(Metric("sessions", "Sessions including this page",
                "Sessions in which this page was viewed.", "sessions", "—", "count",
                site, pageRow, previousRow, "sessions"));
            report.SessionContext.Add(Metric("engagementRate", "Engagement rate (sessions including this page)",
                "Share of those sessions that were engaged; describes whole sessions, not this page.",
                "engagementRate", "sessions including this page", "ratio", site, pageRow, previousRow, "engagementRate"));
            report.SessionContext.Add(Metric("bounceRate", "Bounce rate (sessions including this page)",
                "Share of those sessions that were not engaged; describes whole sessions, not this page.",
                "bounceRate", "sessions including this page", "ratio", site, pageRow, previousRow, "bounceRate"));
            report.SessionContext.Add(Metric("averageSessionDuration", "Session duration (sessions including this page)",
                "Average length of those whole sessions.", "averageSessionDuration",
                "sessions including this page", "seconds", site, pageRow, previousRow, "averageSessionDuration"));
            // Key events for this page only.
            var keyEvents = new Dictionary<string, AnalyticsNamedCount>(StringComparer.Ordinal);
            var eventReport = reports[2];
            foreach (var row in eventReport.Rows)
            {
                // Names that the sanitizer rejects (null) are skipped, so they never form a
                // bucket.
                var name = AnalyticsTextSanitizer.EventName(eventReport.Dimension(row, "eventName"));
                if (name == null)
                {
                    continue;
                }
                // The same event name can appear in several rows, one per date range, so counts
                // are merged into one entry per name using ordinal, case-sensitive keys.
                if (!keyEvents.TryGetValue(name, out var item))
                {
                    keyEvents[name] = item = new AnalyticsNamedCount { Name = name };
                }
                var value = eventReport.Metric(row, "keyEvents");
                // Rows tagged "previous" add to Previous, which starts as null and becomes a
                // number only once such a row is seen. Every other row, including rows with no
                // dateRange, counts as current.
                if (eventReport.Dimension(row, "dateRange") == "previous")
                {
                    item.Previous = (item.Previous ?? 0) + value;
                }
                else
                {
                    item.Current += value;
                }
            }
            // Entries with zero in both periods are dropped, and the rest are sorted by current
            // count, highest first.
            report.KeyEvents = keyEvents.Values
                .Where(k => k.Current > 0 || (k.Previous ?? 0) > 0)
                .OrderByDescending(k => k.Current)
                .ToList();

            // Daily trend, or ISO weeks as reported by GA4 for weekly ranges.
            var dailyReport = reports[1];
            // Reported bucket keys are turned into date strings. Rows whose key cannot be parsed
            // are dropped. If two rows map to the same date, only the first is kept.
            var byDate = range.Weekly
                ? dailyReport.Rows.Select(r => new { Date = AnalyticsWindows.FromIsoWeek(dailyReport.Dimension(r, "isoYearIsoWeek")), Row = r })
                    .Where(r => r.Date != null).GroupBy(r => r.Date!).ToDictionary(g => g.Key, g => g.First().Row)
                : dailyReport.Rows.Select(r => new { Date = AnalyticsWindows.FromGa4Date(dailyReport.Dimension(r, "date")), Row = r })
                    .Where(r => r.Date != null).GroupBy(r => r.Date!).ToDictionary(g => g.Key, g => g.First().Row);
            // The expected buckets for the window are merged with any reported dates outside them,
            // then sorted by ordinal string order. A bucket with no row becomes a point with only
            // its date set.
            var buckets = range.Weekly ? AnalyticsWindows.EachWeek(report.Window.Current) : AnalyticsWindows.EachDay(report.Window.Current);
            report.Trend = buckets.Union(byDate.Keys).OrderBy(d => d, StringComparer.Ordinal).Select(date =>
            {
                if (!byDate.TryGetValue(date, out var row))
                {
                    return new AnalyticsTrendPoint { Date = date };
                }
                return new AnalyticsTrendPoint
                {
                    Date = date,
                    Views = dailyReport.Metric(row, "screenPageViews"),
                    Users = dailyReport.Metric(row, "activeUsers")
                };
            }).ToList();

            // Each breakdown passes its own sanitizer, so raw labels that clean to the same text
            // are merged into one row.
            report.Channels = Breakdown(reports[4], "sessionDefaultChannelGroup", AnalyticsTextSanitizer.ChannelGroup);
            report.Devices = Breakdown(reports[5], "deviceCategory", AnalyticsTextSanitizer.DeviceCategory);
            report.Countries = Breakdown(reports[6], "country", AnalyticsTextSanitizer.Country);
            // The scroll report is a single total, so only its first row is read. An empty report
            // counts as 0.
            report.Scroll90Events = scroll.Rows.Count == 0 ? 0 : scroll.Metric(scroll.Rows[0], "eventCount");
            // Links are sanitized, and rows with a null link or a zero count are dropped. Rows
            // that clean to the same link have their counts summed.
            report.OutboundClicks = outbound.Rows.Select(r => new AnalyticsNamedCount
            {
                Name = AnalyticsTextSanitizer.Url(outbound.Dimension(r, "linkUrl")),
                Current = outbound.Metric(r, "eventCount")
            }).Where(r => r.Name != null && r.Current > 0)
              .GroupBy(r => r.Name!)
              .Select(g => new AnalyticsNamedCount { Name = g.Key, Current = g.Sum(x => x.Current) })
              .ToList();
            report.Quality = Quality(reports);
            // Without a previous period, any previous values the rows happened to yield are
            // cleared, so no comparison or percent change is shown for headline or session
            // metrics.
            if (range.Previous == null)
            {
                foreach (var hit in report.Headline.Concat(report.SessionContext))
                {
                    hit.Previous = null;
                    hit.ChangePercent = null;
                }
            }
            // Only page views decide no-data; the rest of the report is still filled and returned.
            if ((views.Current ?? 0) == 0 && (views.Previous ?? 0) == 0)
            {
                report.Status = "no-data";
                report.Message = "GA4 has no views for this page's URLs in either period. Check that the URLs below " +
                                 "match what GA4 records.";
            }
            return report;
        }

        /// <summary>
        /// Null reports are skipped. Each flag is set if any report's metadata sets it, and each
        /// set flag adds one note.
        /// </summary>
        public static AnalyticsQualityFlags Quality(IEnumerable<Google.Ga4Report> reports)
        {
            var all = reports.Where(r => r != null).ToList();
            var flags = new AnalyticsQualityFlags
            {
                Thresholded = all.Any(r => r.Metadata.SubjectToThresholding),
                Sampled = all.Any(r => r.Metadata.Sampled),
                RowsGroupedIntoOther = all.Any(r => r.Metadata.DataLossFromOtherRow),
                EmptyReason = AnalyticsTextSanitizer.Text(
                    all.Select(r => r.Metadata.EmptyReason).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e)), 200)
            };
            if (flags.Thresholded)
            {
                flags.Notes.Add("GA4 applied data thresholds (Google Signals): small counts may be hidden.");
            }
            if (flags.Sampled)
            {
                flags.Notes.Add("GA4 sampled this report: values are estimates.");
            }
            if (flags.RowsGroupedIntoOther)
            {
                flags.Notes.Add("Some rows were grouped into (other) because of high cardinality.");
            }
            return flags;
        }

        /// <summary>
        /// Picks the row for "current" or "previous". If the report has no dateRange dimension, it
        /// was requested for a single period: "current" takes the first row and "previous" gets
        /// null.
        /// </summary>
        private static Google.Ga4Row? ByDateRange(Google.Ga4Report report, string name)
        {
            return report.DimensionIndex("dateRange") < 0
                ? (name == "current" ? report.Rows.FirstOrDefault() : null)
                : report.Rows.FirstOrDefault(r => report.Dimension(r, "dateRange") == name);
        }

        /// <summary>
        /// Reads one GA4 metric for both periods, using the report's Metric helper on possibly null
        /// rows. The "—" denominator marks a count with no denominator and is stored as null.
        /// </summary>
        private static AnalyticsMetric Metric(string key, string label, string definition, string source, string denominator, string unit, Google.Ga4Report report, Google.Ga4Row? current, Google.Ga4Row? previous, string metric)
        {
            var value = report.Metric(current, metric);
            var before = report.Metric(previous, metric);
            return new AnalyticsMetric
            {
                Key = key,
                Label = label,
                Definition = definition,
                Source = source,
                Denominator = denominator == "—" ? null : denominator,
                Unit = unit,
                Current = value,
                Previous = before,
                ChangePercent = Change(value, before)
            };
        }

        /// <summary>
        /// Builds a metric as numerator divided by divisor for each period. A period whose divisor
        /// is zero or less yields null, and change is computed only when both periods have a value.
        /// </summary>
        private static AnalyticsMetric Ratio(string key, string label, string definition, string source,
            string denominator, string unit, Google.Ga4Report report, Google.Ga4Row? current, Google.Ga4Row? previous,
            string numerator, string divisor)
        {
            double? Divide(Google.Ga4Row? row)
            {
                var divisorValue = report.Metric(row, divisor);
                return divisorValue > 0 ? report.Metric(row, numerator) / divisorValue : null;
            }
            var value = Divide(current);
            var before = Divide(previous);
            return new AnalyticsMetric
            {
                Key = key,
                Label = label,
                Definition = definition,
                Source = source,
                Denominator = denominator,
                Unit = unit,
                Current = value,
                Previous = before,
                ChangePercent = value.HasValue && before.HasValue ? Change(value.Value, before.Value) : null
            };
        }

        /// <summary>
        /// Percent change rounded to one decimal. Example: 120 now against 100 before gives (120 −
        /// 100) / 100 × 100 = 20.0. A previous value of zero or less returns null, so growth from
        /// nothing shows no percent.
        /// </summary>
        public static double? Change(double current, double previous)
        {
            if (previous <= 0)
            {
                return null;
            }
            var value = (current - previous) / previous * 100;
            return Math.Round(value, 1);
        }

        /// <summary>
        /// Builds one row per cleaned label, sorted by views with the highest first. When several
        /// raw rows share a label, views are summed but users takes the largest single value, not a
        /// sum.
        /// </summary>
        private static List<AnalyticsBreakdownRow> Breakdown(Google.Ga4Report report, string dimension, Func<string, string> label)
        {
            return report.Rows.Select(r => new AnalyticsBreakdownRow
            {
                Label = label(report.Dimension(r, dimension)),
                Views = report.Metric(r, "screenPageViews"),
                Users = report.Metric(r, "activeUsers")
            }).GroupBy(r => r.Label).Select(g => new AnalyticsBreakdownRow
            {
                Label = g.Key,
                Views = g.Sum(x => x.Views),
                Users = g.Max(x => x.Users)
            }).OrderByDescending(r => r.Views).ToList();
        }

        /// <summary>
        /// Names the list position of each report as BuildRequests orders them.
        /// </summary>
        private enum ReportSlot
        {
            Totals = 0,
            Daily = 1,
            KeyEvents = 2,
            Landing = 3,
            Channels = 4,
            Devices = 5,
            Countries = 6,
            Scroll = 7,
            Outbound = 8
        }
    }

    /// <summary>
    /// Describes which GA4 data belongs to one page: an optional host name, an optional stream id,
    /// and the page's path strings.
    /// </summary>
    public sealed class Ga4PageScope
    {
        public Ga4PageScope(string hostName, string streamId, IEnumerable<string> paths)
        {
            HostName = hostName;
            StreamId = streamId;
            // A null path list becomes empty. Blank paths are dropped, and duplicates that differ
            // only in case are removed, keeping the first spelling.
            Paths = (paths ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public string HostName { get; }
        public string StreamId { get; }
        public IReadOnlyList<string> Paths { get; }

        /// <summary>
        /// A blank host or stream is passed as null, so that condition is left out of the combined
        /// filter.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject SiteFilter()
        {
            return Google.Ga4Request.And(
                string.IsNullOrWhiteSpace(HostName) ? null : Google.Ga4Request.StringFilter("hostName", HostName),
                string.IsNullOrWhiteSpace(StreamId) ? null : Google.Ga4Request.StringFilter("streamId", StreamId));
        }

        /// <summary>
        /// The path dimension is a parameter so the same paths can match pagePath or landingPage.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject PageFilter(string pathDimension)
        {
            return Google.Ga4Request.And(SiteFilter(), Google.Ga4Request.InListFilter(pathDimension, Paths));
        }

        /// <summary>
        /// Yields the forms GA4 may record for one path. Query and fragment are cut off, and a
        /// leading slash is added. Then the path is yielded as is and with its trailing slash
        /// toggled. Example: "about/?x=1" yields "/about/" then "/about". Blank input yields
        /// nothing.
        /// </summary>
        public static IEnumerable<string> PathVariants(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                yield break;
            }
            var clean = path.Split(new[] { '?', '#' })[0];
            if (!clean.StartsWith("/", StringComparison.Ordinal))
            {
                clean = "/" + clean;
            }
            yield return clean;
            // The root has no other form, so "/" is yielded once. Input such as "?x=1" also
            // reduces to "/" here.
            if (clean == "/")
            {
                yield break;
            }
            // TrimEnd removes every trailing slash, so "/blog//" gives "/blog" as its second form.
            yield return clean.EndsWith("/") ? clean.TrimEnd('/') : clean + "/";
        }
    }

    /// <summary>
    /// Result of a lookup that can succeed, find nothing or be refused. Value is set only by Found,
    /// and Message only by NotFound and Denied.
    /// </summary>
    public sealed class AnalyticsLookup<T> where T : class
    {
        public AnalyticsLookupStatus Status { get; set; }
        public T? Value { get; set; }
        public string? Message { get; set; }

        public static AnalyticsLookup<T> Found(T value) { return new AnalyticsLookup<T> { Status = AnalyticsLookupStatus.Found, Value = value }; }
        public static AnalyticsLookup<T> NotFound(string message) { return new AnalyticsLookup<T> { Status = AnalyticsLookupStatus.NotFound, Message = message }; }
        /// <summary>
        /// Denied always carries the same fixed message, whatever caused the refusal.
        /// </summary>
        public static AnalyticsLookup<T> Denied() { return new AnalyticsLookup<T> { Status = AnalyticsLookupStatus.Denied, Message = "Access denied." }; }
    }

    /// <summary>
    /// One site's settings for analytics: its content root, language, URL roots and public origin,
    /// plus the GA4, Search Console and Clarity identifiers. Warnings collects problems noticed
    /// while these settings were gathered.
    /// </summary>
    public sealed class AnalyticsSiteConfig
    {
        public string SiteName { get; set; }
        public string? Store { get; set; }
        public Guid? RootItemId { get; set; }
        public string? Route { get; set; }
        public string Language { get; set; }
        public IReadOnlyList<string> SiteLanguages { get; set; } = new List<string>();
        public string? RootPath { get; set; }
        public string? StartPath { get; set; }
        public string? Origin { get; set; }
        /// <summary>
        /// Defaults to an empty string, not null, though the type still allows null.
        /// </summary>
        public string? LanguagePrefix { get; set; } = "";
        public IReadOnlyList<string> UrlRoots { get; set; } = new List<string>();
        public string? Ga4HostName { get; set; }
        public string? Ga4PropertyId { get; set; }
        public string? Ga4StreamId { get; set; }
        public string? SearchConsoleProperty { get; set; }
        public string? ClarityProjectId { get; set; }
        public string? SettingsRevision { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// A content item placed within its site, in one language, with the URL it is published at when
    /// one is known.
    /// </summary>
    public sealed class AnalyticsPageLocation
    {
        public AnalyticsSiteConfig Site { get; set; }
        public string? Store { get; set; }
        public Guid ItemId { get; set; }
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public string Language { get; set; }
        public string? PublishedUrl { get; set; }
    }

    /// <summary>
    /// A content item's identity and location, found by id, path and language, without any site
    /// settings.
    /// </summary>
    public sealed class AnalyticsResolvedItem
    {
        public string? Store { get; set; }
        public Guid ItemId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Language { get; set; }
    }
}
