using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Analytics.Google
{
    /// <summary>Search Console API access: the properties a credential can read, and search analytics
    /// for one property.</summary>
    public class SearchConsoleClient
    {
        private const string BaseUrl = "https://www.googleapis.com/webmasters/v3/sites";
        private static readonly IReadOnlyList<string> Scopes = new[] { GoogleAccessTokenProvider.WebmastersReadonlyScope };
        private const string DomainPrefix = "sc-domain:";
        private readonly GoogleApiTransport _transport;

        public SearchConsoleClient(GoogleApiTransport transport) => _transport = transport ?? throw new ArgumentNullException(nameof(transport));

        /// <summary>A property is "sc-domain:host" or an absolute http(s) URL prefix ending in a slash.</summary>
        public static bool IsValidProperty(string property)
        {
            if (string.IsNullOrWhiteSpace(property)) return false;
            if (property.StartsWith(DomainPrefix, StringComparison.OrdinalIgnoreCase))
                return Uri.CheckHostName(property.Substring(DomainPrefix.Length)) == UriHostNameType.Dns;
            return Uri.TryCreate(property, UriKind.Absolute, out Uri uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                   && property.EndsWith("/", StringComparison.Ordinal);
        }

        /// <summary>The property a page is reported under: the configured one when the credential can read
        /// it, else the readable property covering the page, the longest URL prefix before a domain property.
        /// Null when none is readable.</summary>
        public static string ResolveProperty(string configured, string pageUrl, IReadOnlyList<SearchConsoleSite> sites)
        {
            List<SearchConsoleSite> readable = (sites ?? Array.Empty<SearchConsoleSite>())
                .Where(s => s?.SiteUrl != null && !string.Equals(s.PermissionLevel, "siteUnverifiedUser", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                SearchConsoleSite match = readable.FirstOrDefault(s => string.Equals(s.SiteUrl, configured.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match != null) return match.SiteUrl;
            }

            if (string.IsNullOrWhiteSpace(pageUrl) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri page)) return null;
            return readable.Where(s => !s.SiteUrl.StartsWith(DomainPrefix, StringComparison.OrdinalIgnoreCase)
                                       && pageUrl.StartsWith(s.SiteUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                                       && (pageUrl.Length == s.SiteUrl.TrimEnd('/').Length || s.SiteUrl.EndsWith("/") || pageUrl[s.SiteUrl.TrimEnd('/').Length] == '/'))
                       .OrderByDescending(s => s.SiteUrl.Length)
                       .Select(s => s.SiteUrl)
                       .FirstOrDefault()
                   ?? readable.Where(s => s.SiteUrl.StartsWith(DomainPrefix, StringComparison.OrdinalIgnoreCase))
                       .Where(s => CoversHost(s.SiteUrl.Substring(DomainPrefix.Length), page.Host))
                       .OrderByDescending(s => s.SiteUrl.Length)
                       .Select(s => s.SiteUrl)
                       .FirstOrDefault();
        }

        private static bool CoversHost(string domain, string host) =>
            string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

        public async Task<IReadOnlyList<SearchConsoleSite>> ListSitesAsync(GoogleCredentialReference credential, CancellationToken cancellationToken)
        {
            JObject response = await _transport.GetJsonAsync(BaseUrl, "gsc:sites", credential, Scopes, cancellationToken).ConfigureAwait(false);
            return ((response["siteEntry"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Select(e => new SearchConsoleSite { SiteUrl = e.Value<string>("siteUrl"), PermissionLevel = e.Value<string>("permissionLevel") })
                .Where(s => s.SiteUrl != null)
                .ToList();
        }

        /// <summary>Runs searchAnalytics.query over the dates (yyyy-MM-dd), grouped by the dimensions (none
        /// gives one totals row), limited to pages that are exactly one of the URLs when any are given.</summary>
        public async Task<IReadOnlyList<SearchConsoleRow>> QueryAsync(string property, string startDate, string endDate,
            IReadOnlyList<string> dimensions, IReadOnlyList<string> urls, int rowLimit, GoogleCredentialReference credential,
            CancellationToken cancellationToken)
        {
            if (!IsValidProperty(property))
                throw new GoogleApiException(400, "INVALID_ARGUMENT", $"'{property}' is not a Search Console property (sc-domain:example.com or https://www.example.com/).");

            JObject body = new JObject
            {
                ["startDate"] = startDate,
                ["endDate"] = endDate,
                ["dimensions"] = new JArray((dimensions ?? Array.Empty<string>()).Cast<object>().ToArray()),
                ["rowLimit"] = rowLimit
            };
            if (urls != null && urls.Count > 0)
            {
                body["dimensionFilterGroups"] = new JArray(new JObject
                {
                    ["filters"] = new JArray(new JObject
                    {
                        ["dimension"] = "page",
                        ["operator"] = "includingRegex",
                        ["expression"] = "^(" + string.Join("|", urls.Select(Regex.Escape)) + ")$"
                    })
                });
            }

            JObject response = await _transport.PostJsonAsync(BaseUrl + "/" + Uri.EscapeDataString(property) + "/searchAnalytics/query",
                body, "gsc:" + property, credential, Scopes, cancellationToken).ConfigureAwait(false);
            return ((response["rows"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Select(r => new SearchConsoleRow
                {
                    Keys = ((r["keys"] as JArray) ?? new JArray()).Select(k => (string)k).ToList(),
                    Clicks = r.Value<double?>("clicks") ?? 0,
                    Impressions = r.Value<double?>("impressions") ?? 0,
                    Ctr = r.Value<double?>("ctr") ?? 0,
                    Position = r.Value<double?>("position") ?? 0
                })
                .ToList();
        }
    }
}
