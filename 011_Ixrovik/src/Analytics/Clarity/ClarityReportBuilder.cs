/*
 * Turns a project-wide Clarity export into a report on one page. Build normalizes the requested
 * paths and gathers every URL in any metric's rows whose host and normalized path match. It then
 * picks the URL form with the most Traffic sessions and reads traffic, scroll depth, engagement
 * time and the listed signal metrics from that URL's rows. Row, Number and Round are the shared
 * lookups. Row matches the URL exactly (ordinal), Number accepts values sent as JSON numbers or as
 * strings, and Round keeps two decimals. An export with no rows at all is reported as not
 * instrumented, not as a page without sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Clarity
{
    /// <summary>Picks one page out of a project-wide Clarity export and shapes it as a <see cref="ClarityPageReport"/>.</summary>
    public static class ClarityReportBuilder
    {
        private const string DashboardUrl = "https://clarity.microsoft.com/projects/view/";

        /// <summary>
        /// Each entry maps a Clarity metric name to the report's key, label and definition. This
        /// order is the order of report.Signals, and a metric with no row for the chosen URL is
        /// left out.
        /// </summary>
        private static readonly (string Metric, string Key, string Label, string Definition)[] SignalMetrics =
        {
            ("RageClickCount", "rage-clicks", "Rage clicks", "Sessions with rapid repeated clicks in one spot."),
            ("DeadClickCount", "dead-clicks", "Dead clicks", "Sessions with clicks that had no visible effect."),
            ("QuickbackClick", "quick-backs", "Quick backs", "Sessions that left the page and came straight back."),
            ("ExcessiveScroll", "excessive-scroll", "Excessive scrolling", "Sessions that scrolled up and down more than reading needs."),
            ("ErrorClickCount", "error-clicks", "Error clicks", "Sessions with a click followed by a JavaScript error."),
            ("ScriptErrorCount", "script-errors", "Script errors", "Sessions with a JavaScript error on the page."),
        };

        /// <summary>
        /// The report for the page whose URL has the host (any host when null) and one of the paths. Of
        /// several URL forms of the page (query strings, trailing slashes) the one with most sessions is
        /// reported. The heatmap and recordings links are built from the project and public URL alone.
        /// </summary>
        public static ClarityPageReport Build(ClarityExport export, string projectId, string host, IReadOnlyList<string> pagePaths, string publicUrl)
        {
            // A null export is treated as an empty one, so it ends in the not-instrumented branch
            // with Days 0.
            export = export ?? new ClarityExport();
            var report = new ClarityPageReport
            {
                ProjectId = projectId,
                Days = export.Days,
                FetchedAtUtc = export.FetchedAtUtc,
                Url = publicUrl,
                HeatmapUrl = Link(projectId, "heatmaps", publicUrl),
                RecordingsUrl = Link(projectId, "impressions", publicUrl),
            };

            // All over an empty dictionary is true, so an export without metrics also counts as
            // not instrumented. This check runs before path matching, so a silent tag is not
            // mistaken for a page nobody visited.
            if (export.Metrics.Values.All(rows => rows.Count == 0))
            {
                report.Status = "not-instrumented";
                report.Message = "Clarity recorded nothing for this project in the export window; check that the Clarity tag is on the site.";
                return report;
            }

            report.Status = "ok";
            // Requested paths go through the same NormalizePath as export URLs,
            // case-insensitively. For example, "/about/" and "about?x=1" both become "/about".
            // Null entries are skipped, and a null list matches nothing.
            var paths = new HashSet<string>((pagePaths ?? Array.Empty<string>()).Where(p => p != null).Select(NormalizePath), StringComparer.OrdinalIgnoreCase);
            var variants = export.Metrics.Values
                .SelectMany(rows => rows)
                .Select(row => row.Value<string>("URL"))
                .Where(url => Matches(url, host, paths))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (variants.Count == 0)
            {
                report.Notes.Add($"Clarity saw no sessions on this page in the last {export.Days} day(s).");
                return report;
            }

            // A URL form without a Traffic row counts as 0 sessions. OrderByDescending is stable,
            // so tied forms keep their order of first appearance across the metric lists.
            var url = variants
                .OrderByDescending(variant => Number(Row(export, "Traffic", variant), "totalSessionCount") ?? 0)
                .First();
            // The reported URL becomes the chosen Clarity form, while the heatmap and recordings
            // links built above keep publicUrl.
            report.Url = url;
            report.OtherUrlVariants = variants.Count - 1;
            if (report.OtherUrlVariants > 0)
                report.Notes.Add($"Clarity also saw {report.OtherUrlVariants} other URL form(s) of this page; only {url} is reported.");

            var traffic = Row(export, "Traffic", url);
            report.Sessions = Number(traffic, "totalSessionCount");
            report.BotSessions = Number(traffic, "totalBotSessionCount");
            // Example: an averageScrollDepth sent as the string "63.456" is parsed by Number to
            // 63.456 and rounded to 63.46.
            report.AverageScrollDepthPercent = Round(Number(Row(export, "ScrollDepth", url), "averageScrollDepth"));
            var engagement = Row(export, "EngagementTime", url);
            report.ActiveTimeSeconds = Number(engagement, "activeTime");
            report.TotalTimeSeconds = Number(engagement, "totalTime");

            foreach (var (metric, key, label, definition) in SignalMetrics)
            {
                var row = Row(export, metric, url);
                if (row == null) continue;
                report.Signals.Add(new ClaritySignal
                {
                    Key = key,
                    Label = label,
                    Definition = definition,
                    SessionsPercent = Round(Number(row, "sessionsWithMetricPercentage")),
                    Sessions = Number(row, "sessionsCount"),
                    Count = Number(row, "subTotal"),
                });
            }
            return report;
        }

        private static string Link(string projectId, string view, string publicUrl)
        {
            // Without a project id there is no link. Otherwise the id is trimmed and escaped, and
            // publicUrl, when given, is appended escaped as the url query.
            if (string.IsNullOrWhiteSpace(projectId)) return null;
            var link = DashboardUrl + Uri.EscapeDataString(projectId.Trim()) + "/" + view;
            return string.IsNullOrWhiteSpace(publicUrl) ? link : link + "?url=" + Uri.EscapeDataString(publicUrl);
        }

        private static bool Matches(string url, string host, HashSet<string> paths)
        {
            // Relative or unparseable URLs never match. A blank host accepts any host; otherwise
            // hosts are compared case-insensitively after trimming.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            if (!string.IsNullOrWhiteSpace(host) && !string.Equals(uri.Host, host.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // AbsolutePath already excludes the query and fragment. NormalizePath then unescapes
            // it, so "/caf%C3%A9" matches a requested "/café".
            return paths.Contains(NormalizePath(uri.AbsolutePath));
        }

        /// <summary>Query and fragment are dropped, and a trailing slash other than the root's.</summary>
        private static string NormalizePath(string path)
        {
            // Examples: "/blog/?page=2" becomes "/blog/" and then "/blog"; "/", "" and "///" all
            // become "/".
            var cut = path.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) path = path.Substring(0, cut);
            path = Uri.UnescapeDataString(path).TrimEnd('/');
            return path.Length == 0 ? "/" : path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
        }

        private static JObject Row(ClarityExport export, string metric, string url) =>
            export.Metrics.TryGetValue(metric, out var rows)
                ? rows.FirstOrDefault(row => string.Equals(row.Value<string>("URL"), url, StringComparison.Ordinal))
                : null;

        /// <summary>Clarity sends numbers both as JSON numbers and as strings.</summary>
        private static double? Number(JObject row, string field)
        {
            // A missing field, a null row or a JSON null give null rather than 0, so absent
            // metrics stay empty in the report. Strings are parsed with the invariant culture, and
            // an unparseable string also gives null.
            var token = row?[field];
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return token.Value<double>();
            return double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        }

        private static double? Round(double? value) => value.HasValue ? Math.Round(value.Value, 2) : null;
    }
}
