/*
 * Builds GA4 Data API report requests, sends them to the batchRunReports endpoint and turns the
 * JSON answers into typed reports. Ga4Request assembles request bodies: date ranges, dimensions,
 * metrics, filters and ordering. Ga4DataClient normalises the property ID, posts the requests in
 * chunks of at most five through the shared GoogleApiTransport, and parses each returned report
 * with Ga4Report.Parse. A Ga4Report keeps the header names, so callers read a row's values by
 * name: each row's Dimensions and Metrics arrays are indexed by the position of the matching
 * header. Metadata holds thresholding, sampling, empty reason, time zone and remaining quota
 * tokens when the response carries them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Google
{
    /// <summary>One parsed GA4 row: dimension values in request order, numeric values in metric order.</summary>
    public sealed class Ga4Row
    {
        public Ga4Row(string[] dimensions, double[] metrics) { Dimensions = dimensions; Metrics = metrics; }
        public string[] Dimensions { get; }
        public double[] Metrics { get; }
    }

    /// <summary>GA4 report metadata relevant for aggregation confidence and quota headroom.</summary>
    public sealed class Ga4ReportMetadata
    {
        public bool SubjectToThresholding { get; set; }
        public bool Sampled { get; set; }
        public bool DataLossFromOtherRow { get; set; }
        public string EmptyReason { get; set; }
        public string TimeZone { get; set; }
        /// <summary>
        /// Null when the response has no propertyQuota block or that block gives no remaining
        /// count.
        /// </summary>
        public int? TokensPerHourRemaining { get; set; }
        public int? TokensPerDayRemaining { get; set; }
    }

    /// <summary>One GA4 report with name-based typed access.</summary>
    public sealed class Ga4Report
    {
        public List<string> DimensionHeaders { get; set; } = new List<string>();
        public List<string> MetricHeaders { get; set; } = new List<string>();
        public int RowCount { get; set; }
        public List<Ga4Row> Rows { get; set; } = new List<Ga4Row>();
        public Ga4ReportMetadata Metadata { get; set; } = new Ga4ReportMetadata();

        /// <summary>
        /// Names must match exactly, with case, and the result is -1 when the header is absent.
        /// </summary>
        public int DimensionIndex(string name) => DimensionHeaders.FindIndex(h => string.Equals(h, name, StringComparison.Ordinal));
        public int MetricIndex(string name) => MetricHeaders.FindIndex(h => string.Equals(h, name, StringComparison.Ordinal));

        /// <summary>
        /// Returns 0 when the metric name is unknown or the row is null, so a missing metric reads
        /// as zero instead of throwing; the index comes from this report's headers, so the row
        /// should come from the same report.
        /// </summary>
        public double Metric(Ga4Row row, string name) => MetricIndex(name) is var i && i >= 0 && row != null ? row.Metrics[i] : 0;
        /// <summary>
        /// Same lookup for dimensions, giving null instead of 0 when the name or the row is
        /// missing.
        /// </summary>
        public string Dimension(Ga4Row row, string name) => DimensionIndex(name) is var i && i >= 0 && row != null ? row.Dimensions[i] : null;

        /// <summary>
        /// Each missing array is read as an empty one, so a response without rows yields empty
        /// Rows, and RowCount is 0 unless rowCount is present.
        /// </summary>
        public static Ga4Report Parse(JObject json)
        {
            Ga4Report report = new Ga4Report
            {
                DimensionHeaders = ((json["dimensionHeaders"] as JArray) ?? new JArray()).Select(h => h.Value<string>("name")).ToList(),
                MetricHeaders = ((json["metricHeaders"] as JArray) ?? new JArray()).Select(h => h.Value<string>("name")).ToList(),
                RowCount = json.Value<int?>("rowCount") ?? 0
            };
            foreach (JToken row in (json["rows"] as JArray) ?? new JArray())
            {
                // A dimension entry without a value becomes an empty string, which keeps positions
                // aligned with the headers.
                string[] dimensions = (((row["dimensionValues"] as JArray) ?? new JArray())
                    .Select(v => v.Value<string>("value") ?? "")).ToArray();
                // Metric values arrive as strings and are parsed with the invariant culture, so
                // "1.5" reads as 1.5 under any locale; missing or unparsable values become 0.
                double[] metrics = (((row["metricValues"] as JArray) ?? new JArray())
                    .Select(v => double.TryParse(v.Value<string>("value"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double n) ? n : 0)).ToArray();
                report.Rows.Add(new Ga4Row(dimensions, metrics));
            }

            JObject metadata = json["metadata"] as JObject;
            if (metadata != null)
            {
                // Nullable reads are compared with true, so an absent flag counts as false.
                report.Metadata.SubjectToThresholding = metadata.Value<bool?>("subjectToThresholding") == true;
                report.Metadata.DataLossFromOtherRow = metadata.Value<bool?>("dataLossFromOtherRow") == true;
                // Sampling is taken from a non-empty samplingMetadatas array; when the array is
                // missing the comparison null > 0 is false.
                report.Metadata.Sampled = (metadata["samplingMetadatas"] as JArray)?.Count > 0;
                report.Metadata.EmptyReason = metadata.Value<string>("emptyReason");
                report.Metadata.TimeZone = metadata.Value<string>("timeZone");
            }
            JObject quota = json["propertyQuota"] as JObject;
            if (quota != null)
            {
                // Null-conditional access leaves the count null when either quota object is
                // missing.
                report.Metadata.TokensPerHourRemaining = quota["tokensPerHour"]?.Value<int?>("remaining");
                report.Metadata.TokensPerDayRemaining = quota["tokensPerDay"]?.Value<int?>("remaining");
            }
            return report;
        }
    }

    /// <summary>GA4 Data API access.</summary>
    public class Ga4DataClient
    {
        private const string BaseUrl = "https://analyticsdata.googleapis.com/v1beta/properties/";
        private static readonly IReadOnlyList<string> Scopes = new[] { "https://www.googleapis.com/auth/analytics.readonly" };
        /// <summary>
        /// Accepts "123" or "properties/123", with 1 to 20 digits, and captures only the digits.
        /// </summary>
        private static readonly Regex PropertyIdPattern = new Regex(@"^(?:properties/)?(\d{1,20})$", RegexOptions.Compiled);
        private readonly GoogleApiTransport _transport;

        public Ga4DataClient(GoogleApiTransport transport) => _transport = transport ?? throw new ArgumentNullException(nameof(transport));

        /// <summary>
        /// Null is treated as empty and surrounding whitespace is trimmed before matching; on
        /// failure propertyId is null. For example, " properties/42 " yields "42".
        /// </summary>
        public static bool TryNormalizePropertyId(string value, out string propertyId)
        {
            Match m = PropertyIdPattern.Match((value ?? "").Trim());
            propertyId = m.Success ? m.Groups[1].Value : null;
            return m.Success;
        }

        /// <summary>Runs several report requests in as few calls as possible (the API allows 5 per call).</summary>
        public async Task<IReadOnlyList<Ga4Report>> BatchRunReportsAsync(string propertyId,
            IReadOnlyList<JObject> requests, GoogleCredentialReference credential, CancellationToken cancellationToken)
        {
            // An invalid ID throws a 400 INVALID_ARGUMENT GoogleApiException before any request is
            // sent.
            string id;
            if (!TryNormalizePropertyId(propertyId, out id))
                throw new GoogleApiException(400, "INVALID_ARGUMENT", $"'{propertyId}' is not a GA4 property ID (digits only, e.g. 123456789).");

            List<Ga4Report> results = new List<Ga4Report>();
            // Chunks are sent one after another, and reports are appended in the order each
            // response lists them; with seven requests that means two calls, of five and two. An
            // empty request list sends nothing and returns an empty list.
            foreach (List<JObject> chunk in Chunk(requests, 5))
            {
                JObject body = new JObject { ["requests"] = new JArray(chunk.Cast<object>().ToArray()) };
                JObject response = await _transport.PostJsonAsync(BaseUrl + id + ":batchRunReports", body, "ga4:" + id, credential,
                    Scopes, cancellationToken).ConfigureAwait(false);
                foreach (JToken report in (response["reports"] as JArray) ?? new JArray())
                    results.Add(Ga4Report.Parse((JObject)report));
            }
            return results;
        }

        /// <summary>
        /// Yields consecutive slices of up to size items; 12 items with size 5 give slices of 5, 5
        /// and 2.
        /// </summary>
        private static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> items, int size)
        {
            for (int i = 0; i < items.Count; i += size)
                yield return items.Skip(i).Take(size).ToList();
        }
    }

    /// <summary>Builds runReport request bodies.</summary>
    public static class Ga4Request
    {
        /// <summary>
        /// dateRanges and metrics are enumerated directly, so they must not be null, while null
        /// dimensions become an empty array. Every request sets keepEmptyRows to false and
        /// returnPropertyQuota to true, and the second is what lets Parse fill the quota fields.
        /// </summary>
        public static JObject Create(IEnumerable<Ga4DateRange> dateRanges, IEnumerable<string> dimensions,
            IEnumerable<string> metrics, JObject dimensionFilter, int? limit = null, string orderByMetric = null,
            bool descending = true, string orderByDimension = null)
        {
            JObject request = new JObject
            {
                ["dateRanges"] = new JArray(dateRanges.Select(r => new JObject { ["startDate"] = r.StartDate, ["endDate"] = r.EndDate, ["name"] = r.Name }).ToArray()),
                ["dimensions"] = new JArray((dimensions ?? Enumerable.Empty<string>()).Select(d => new JObject { ["name"] = d }).ToArray()),
                ["metrics"] = new JArray(metrics.Select(m => new JObject { ["name"] = m }).ToArray()),
                ["keepEmptyRows"] = false,
                ["returnPropertyQuota"] = true
            };
            if (dimensionFilter != null) request["dimensionFilter"] = dimensionFilter;
            if (limit != null) request["limit"] = limit.Value;
            // When both orderBy arguments are given, metric ordering wins; descending applies to
            // whichever is used, and with neither given no orderBys is written.
            if (orderByMetric != null)
                request["orderBys"] = new JArray(new JObject { ["metric"] = new JObject { ["metricName"] = orderByMetric }, ["desc"] = descending });
            else if (orderByDimension != null)
                request["orderBys"] = new JArray(new JObject { ["dimension"] = new JObject { ["dimensionName"] = orderByDimension }, ["desc"] = descending });
            return request;
        }

        /// <summary>An exact dimension-value filter.</summary>
        public static JObject StringFilter(string fieldName, string value) => new JObject
        {
            ["filter"] = new JObject { ["fieldName"] = fieldName, ["stringFilter"] = new JObject { ["matchType"] = "EXACT", ["value"] = value, ["caseSensitive"] = false } }
        };

        /// <summary>Matches any of several exact dimension values.</summary>
        public static JObject InListFilter(string fieldName, IEnumerable<string> values) => new JObject
        {
            ["filter"] = new JObject { ["fieldName"] = fieldName, ["inListFilter"] = new JObject { ["values"] = new JArray(values.Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray()), ["caseSensitive"] = false } }
        };

        /// <summary>Combines expressions with AND; null entries are dropped.</summary>
        public static JObject And(params JObject[] expressions)
        {
            // Null entries are dropped. With none left the result is null, which Create then
            // leaves out as a filter, and a single expression is returned without an andGroup
            // around it.
            JObject[] valid = expressions.Where(e => e != null).ToArray();
            if (valid.Length == 0) return null;
            if (valid.Length == 1) return valid[0];
            return new JObject { ["andGroup"] = new JObject { ["expressions"] = new JArray(valid.Cast<object>().ToArray()) } };
        }
    }

    /// <summary>
    /// A named date range whose start and end strings are copied into the request as given, with no
    /// format check here.
    /// </summary>
    public sealed class Ga4DateRange
    {
        public Ga4DateRange(string name, string startDate, string endDate) { Name = name; StartDate = startDate; EndDate = endDate; }
        public string Name { get; }
        public string StartDate { get; }
        public string EndDate { get; }
    }
}
