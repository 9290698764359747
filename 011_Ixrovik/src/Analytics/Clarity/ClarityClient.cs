using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Hosting;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Clarity
{
    /// <summary>Microsoft Clarity Data Export API access. A project token allows a handful of calls a
    /// day, so callers cache the export and pick pages out of it.</summary>
    public class ClarityClient
    {
        private const string ExportUrl = "https://www.clarity.ms/export-data/api/v1/project-live-insights";
        /// <summary>Host setting that points the export at another address (a proxy, or a local stand-in).</summary>
        private const string ExportUrlSetting = "Ixrovik.Analytics.ClarityExportUrl";
        private readonly HttpClient _httpClient;

        public ClarityClient(HttpClient httpClient) => _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        /// <summary>A Clarity project ID is short and made of ASCII letters and digits only.</summary>
        public static bool IsValidProjectId(string projectId)
        {
            return !string.IsNullOrEmpty(projectId) && projectId.Length <= 32
                   && projectId.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'));
        }

        /// <summary>The project's dashboard metrics for the last 1 to 3 days, broken down by URL.</summary>
        public async Task<ClarityExport> ExportByUrlAsync(string token, int numOfDays, CancellationToken cancellationToken)
        {
            int days = Math.Min(3, Math.Max(1, numOfDays));
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, HostSettings.GetSetting(ExportUrlSetting, ExportUrl) + "?numOfDays=" + days + "&dimension1=URL"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string detail = string.IsNullOrWhiteSpace(text) ? response.ReasonPhrase : (text.Length > 300 ? text.Substring(0, 300) : text);
                        throw new ClarityApiException((int)response.StatusCode, $"Clarity answered {(int)response.StatusCode}: {detail}");
                    }

                    JArray metrics;
                    try { metrics = JArray.Parse(text); }
                    catch (Exception) { throw new ClarityApiException((int)response.StatusCode, "Clarity answered with something other than a metric list."); }

                    ClarityExport export = new ClarityExport { Days = days, FetchedAtUtc = DateTime.UtcNow };
                    foreach (JObject metric in metrics.OfType<JObject>())
                    {
                        string name = metric.Value<string>("metricName");
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (!export.Metrics.TryGetValue(name, out List<JObject> rows))
                            export.Metrics[name] = rows = new List<JObject>();
                        rows.AddRange(((metric["information"] as JArray) ?? new JArray()).OfType<JObject>());
                    }
                    return export;
                }
            }
        }
    }
}
