/*
 * Turns one content item, or a whole site, into analytics reports from GA4, Search Console and
 * Clarity. Each entry point first resolves the item or site through the content map; access
 * failures throw, but a missing credential, property or URL and any Google error come back as a
 * Status and Message on the report. Expensive Google calls go through AnalyticsCache with keys
 * that include the site's SettingsRevision, and copies are annotated per request. A process-wide
 * map of GA4 property time zones is filled by successful page reports and read back whenever later
 * requests resolve their ranges and windows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Analytics.Clarity;
using Ixrovik.Analytics.Google;
using Ixrovik.Operations;

namespace Ixrovik.Analytics
{
    /// <summary>
    /// The orchestration behind the analytics endpoints: which GA4 rows belong to this item's URL, with what
    /// combined query, what the window means, and which publishes fall inside it.
    /// </summary>
    public class AnalyticsService
    {
        /// <summary>
        /// Per-URL reports are cached for a few hours.
        /// </summary>
        public static readonly TimeSpan PageTtl = TimeSpan.FromHours(3);

        /// <summary>Path rankings re-aggregate the whole property, so they are cached longer.</summary>
        public static readonly TimeSpan RankingTtl = TimeSpan.FromHours(6);

        /// <summary>Clarity exports are cached for a full day; a cached answer is the normal answer.</summary>
        public static readonly TimeSpan ClarityTtl = TimeSpan.FromHours(24);

        /// <summary>
        /// Applied through Expire after a failed Clarity export, so an error is retried after an
        /// hour instead of being served for the full day.
        /// </summary>
        private static readonly TimeSpan ClarityFailureTtl = TimeSpan.FromHours(1);
        /// <summary>
        /// The readable-sites list is cached per credential for this long, so a newly granted
        /// property is seen within about an hour.
        /// </summary>
        private static readonly TimeSpan SearchConsoleSitesTtl = TimeSpan.FromHours(1);
        /// <summary>
        /// Caps the number of ranked pages returned, and is also passed as the maximum number of
        /// publish dates read in PublishEvents.
        /// </summary>
        private const int MaxRankingLimit = 50;

        /// <summary>
        /// GA4 property time zones learned from earlier reports, remembered per process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> PropertyTimeZones = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        private readonly IAnalyticsContentMap _contentMap;
        private readonly GoogleAnalyticsCredentialSettings _credentialSettings;
        private readonly Ga4DataClient _ga4;
        private readonly SearchConsoleClient _searchConsole;
        private readonly ClarityClient _clarity;
        private readonly AnalyticsCache _cache;
        /// <summary>
        /// May be null; PublishEvents then returns an empty list instead of querying.
        /// </summary>
        private readonly EditOperationSqlStore _editOperations;
        private readonly ITraceLog _traceLog;

        public AnalyticsService(
            IAnalyticsContentMap contentMap,
            GoogleAnalyticsCredentialSettings credentialSettings,
            Ga4DataClient ga4,
            SearchConsoleClient searchConsole,
            ClarityClient clarity,
            AnalyticsCache cache,
            EditOperationSqlStore editOperations,
            ITraceLog traceLog)
        {
            _contentMap = contentMap;
            _credentialSettings = credentialSettings;
            _ga4 = ga4;
            _searchConsole = searchConsole;
            _clarity = clarity;
            _cache = cache;
            _editOperations = editOperations;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Everything the overlay needs for one item, in one GA4 batch.
        /// </summary>
        public Task<PageAnalyticsReport> GetPageAnalyticsAsync(
            string store, Guid itemId, string language, string siteName, string userName, bool includeSearch, CancellationToken cancellationToken)
        {
            // Passes a null range request, so AnalyticsRange.Resolve chooses the range.
            return GetPageAnalyticsAsync(store, itemId, language, siteName, userName, includeSearch, null, cancellationToken);
        }

        /// <summary>
        /// Everything the overlay needs for one item, in one GA4 batch, over the range the Page menu asked for.
        /// </summary>
        public async Task<PageAnalyticsReport> GetPageAnalyticsAsync(
            string store,
            Guid itemId,
            string language,
            string siteName,
            string userName,
            bool includeSearch,
            AnalyticsRangeRequest rangeRequest,
            CancellationToken cancellationToken)
        {
            // Require throws AnalyticsAccessException unless the lookup status is Found, so
            // nothing below runs for an item the user cannot reach.
            var location = Require(_contentMap.LocatePage(store, itemId, language, siteName, userName));
            var target = Target(location);
            var now = DateTime.UtcNow;

            // Starts as a shell with only the page target and timestamp; every failing branch
            // below annotates this shell, and only a successful GA4 call replaces it.
            var report = Unavailable(target);
            // Never throws for credential problems; a null credential comes with the operator
            // message in credentialProblem.
            var credential = TryCredential(out var credentialProblem);
            // The time zone comes from earlier reports for this property and is null until one has
            // resolved it, so the first range may use a different zone.
            var range = ResolveRange(rangeRequest, location.Site.Ga4PropertyId, now);

            // Checks run in a fixed order: no public URL wins over missing configuration, and GA4
            // is only called when both a credential and a property id exist.
            if (location.PublishedUrl == null)
            {
                report.Status = "no-url";
                report.Message = "This item has no public URL for this site and language, so it cannot be matched in GA4. "
                    + string.Join(" ", location.Site.Warnings.Take(2));
            }
            else if (credential == null || string.IsNullOrWhiteSpace(location.Site.Ga4PropertyId))
            {
                report.Status = "not-configured";
                report.Message = credential == null
                    ? credentialProblem
                    : "No GA4 property is set for site '" + location.Site.SiteName + "'. Add it to the site's Public Site mapping in Ixrovik settings.";
            }
            else
            {
                var scope = new Ga4PageScope(location.Site.Ga4HostName, location.Site.Ga4StreamId, target.PagePaths);
                // The key includes the range key, every matched path and the settings revision, so
                // a changed site mapping or range creates a new entry rather than reusing a stale
                // one.
                var key = string.Join("|", "page", location.Site.Ga4PropertyId, scope.HostName, scope.StreamId, location.Site.SiteName, location.Store, itemId.ToString("N"), location.Language, range.Key, string.Join(",", scope.Paths), location.Site.SettingsRevision);

                try
                {
                    // The factory only runs on a cache miss; the report is built with the time of
                    // that miss, not of later hits.
                    report = await _cache.GetOrCreateAsync(key, PageTtl, async () =>
                    {
                        var reports = await _ga4.BatchRunReportsAsync(
                            location.Site.Ga4PropertyId,
                            Ga4PageReportBuilder.BuildRequests(scope, range),
                            credential,
                            cancellationToken).ConfigureAwait(false);

                        var built = Ga4PageReportBuilder.Build(reports, target, range, DateTime.UtcNow);
                        // Records the property's time zone, so later ResolveRange and
                        // KnownTimeZone calls use it even for cache hits and other endpoints.
                        RememberTimeZone(location.Site.Ga4PropertyId, built.Window);
                        return built;
                    }).ConfigureAwait(false);

                    // The cached object is shared, so the caller gets their own copy to annotate per request.
                    report = Clone(report);
                }
                catch (Exception ex) when (ex is GoogleApiException || ex is GoogleCredentialException)
                {
                    // Only Google API and credential failures become an error status here; the
                    // report is still the shell from Unavailable, and other exceptions propagate
                    // to the caller.
                    report.Status = "error";
                    report.Message = Describe(ex, "GA4");
                }

                // Set on both the success and the error path, so the overlay can always link to
                // the property.
                report.Ga4ReportUrl = $"https://analytics.google.com/analytics/web/#/p{location.Site.Ga4PropertyId}/reports/intelligenthome";
            }

            // A GA4 report carries its own window; every other path describes the requested range
            // in the known time zone, so publish events still have dates to fall between.
            report.Window = report.Window ?? range.Describe(KnownTimeZone(location.Site.Ga4PropertyId), now);
            // Publish events are read fresh on every request, after the cached GA4 data, and are
            // bounded by the window's dates.
            report.PublishEvents = PublishEvents(itemId, location.Language, report.Window);

            if (includeSearch)
                report.Search = await GetSearchCoreAsync(location, credential, credentialProblem, range, cancellationToken).ConfigureAwait(false);

            // Without a Clarity project id the Clarity section stays unset instead of reporting
            // not-configured.
            if (!string.IsNullOrWhiteSpace(location.Site.ClarityProjectId))
                report.Clarity = await GetClarityCoreAsync(location, target, cancellationToken).ConfigureAwait(false);

            return report;
        }

        /// <summary>
        /// The public site's Clarity data for this page, keyed by the item's public URL.
        ///
        /// Heatmaps and replays are linkable without an API token, so a missing token degrades to just the links.
        /// </summary>
        private async Task<ClarityPageReport> GetClarityCoreAsync(
            AnalyticsPageLocation location, AnalyticsPageTarget target, CancellationToken cancellationToken)
        {
            var projectId = location.Site.ClarityProjectId;
            // The connection name is returned even without a token, so the message can name the
            // connection string to add and the cache key can separate tokens.
            var token = GoogleAnalyticsCredentialSettings.TryGetClarityToken(
                projectId, out var tokenConnectionName);

            // With a host name and at least one path, the URL is rebuilt on the public host from
            // the first path variant; otherwise the first published URL variant is used, which is
            // null for an item without a URL.
            var publicUrl = string.IsNullOrWhiteSpace(location.Site.Ga4HostName) || target.PagePaths.Count == 0
                ? target.PageUrls.FirstOrDefault()
                : "https://" + location.Site.Ga4HostName + target.PagePaths[0];

            // Links are pure string building, so build them before any of the checks that can fail.
            var links = ClarityReportBuilder.Build(new ClarityExport(), projectId, null, null, publicUrl);

            // A missing token is reported before a missing URL, so an unconfigured server says so
            // even for items without a public URL.
            if (token == null)
            {
                return WithClarity(links, "not-configured",
                    $"No Clarity API token on this server: add the connection string '{tokenConnectionName}' with the project's Data Export token. Heatmap and recordings links still work.");
            }

            if (target.PagePaths.Count == 0)
                return WithClarity(links, "no-url", "This item has no public URL for this site and language.");

            // The key has no page in it: one export per project and token serves every page, and
            // per-page filtering happens later in ClarityReportBuilder.Build.
            var key = $"clarity|{projectId}|{tokenConnectionName}";

            ClarityExportResult cached;
            try
            {
                // The inner try turns a ClarityApiException into a result carrying Error, so the
                // failure itself is cached; any other exception escapes the factory and reaches
                // the outer catch.
                cached = await _cache.GetOrCreateAsync(key, ClarityTtl, async () =>
                {
                    try
                    {
                        return new ClarityExportResult { Export = await _clarity.ExportByUrlAsync(token, 3, cancellationToken).ConfigureAwait(false) };
                    }
                    catch (ClarityApiException ex)
                    {
                        return new ClarityExportResult { Error = ex.Message };
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception here, including cancellation, becomes an error status carrying
                // only the links, so the rest of the page report is still returned.
                return WithClarity(links, "error", "Clarity request failed: " + ex.Message);
            }

            if (cached.Error != null)
            {
                // Failed exports are kept for a shorter time than successful ones.
                _cache.Expire(key, ClarityFailureTtl);
                // The error is logged on every request while the failed result stays cached, not
                // only when the export was first attempted.
                _traceLog.Warn<AnalyticsService>("Clarity export failed: " + cached.Error);
                return WithClarity(links, "error", cached.Error);
            }

            // The cached export is filtered down to this page by host name and path variants when
            // the report is built.
            return ClarityReportBuilder.Build(cached.Export, projectId, location.Site.Ga4HostName, target.PagePaths, publicUrl);
        }

        /// <summary>
        /// Wraps success and failure in one cacheable object, because GetOrCreateAsync caches
        /// whatever the factory returns.
        /// </summary>
        private sealed class ClarityExportResult
        {
            public ClarityExport Export { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Mutates and returns the same instance, which callers use to turn the link-only report
        /// into a status report.
        /// </summary>
        private static ClarityPageReport WithClarity(ClarityPageReport report, string status, string message)
        {
            report.Status = status;
            report.Message = message;
            return report;
        }

        public Task<SearchConsoleReport> GetSearchQueriesAsync(
            string store, Guid itemId, string language, string siteName, string userName, CancellationToken cancellationToken)
        {
            // Passes a null range request, so AnalyticsRange.Resolve chooses the range.
            return GetSearchQueriesAsync(store, itemId, language, siteName, userName, null, cancellationToken);
        }

        public async Task<SearchConsoleReport> GetSearchQueriesAsync(
            string store,
            Guid itemId,
            string language,
            string siteName,
            string userName,
            AnalyticsRangeRequest rangeRequest,
            CancellationToken cancellationToken)
        {
            // Resolves the item and credential the same way as the page report, so the standalone
            // search endpoint and the overlay's search section give the same answers.
            var location = Require(_contentMap.LocatePage(store, itemId, language, siteName, userName));
            var credential = TryCredential(out var problem);
            var range = ResolveRange(rangeRequest, location.Site.Ga4PropertyId, DateTime.UtcNow);

            return await GetSearchCoreAsync(location, credential, problem, range, cancellationToken).ConfigureAwait(false);
        }

        private async Task<SearchConsoleReport> GetSearchCoreAsync(
            AnalyticsPageLocation location,
            GoogleCredentialReference credential,
            string credentialProblem,
            AnalyticsRange range,
            CancellationToken cancellationToken)
        {
            // Null when no GA4 report has yet revealed this property's zone.
            var timeZone = KnownTimeZone(location.Site.Ga4PropertyId);

            // Resolved onto calendar dates for the current and the comparison window.
            var (current, previous) = AnalyticsWindows.SearchConsoleWindows(range, timeZone, DateTime.UtcNow);
            // Trimmed so a mapping with stray spaces still matches a listed property; stays null
            // when nothing is configured.
            var configured = location.Site.SearchConsoleProperty?.Trim();

            // The early returns below all annotate this one object, so even failures show the
            // property and the date windows.
            var empty = new SearchConsoleReport
            {
                Property = configured,
                Current = current,
                Previous = previous
            };

            // Checked before the credential, so an item without a URL is reported as no-url even
            // on an unconfigured server.
            if (location.PublishedUrl == null)
                return With(empty, "no-url", "This item has no public URL for this site and language.");

            if (credential == null)
                return With(empty, "not-configured", credentialProblem);

            // Search Console is queried under the public host, not the CMS's published host, when
            // a GA4 host name is set.
            var pageUrl = PublicPageUrl(location);
            // Both slash variants of the page are passed as the page filter.
            var urls = SearchConsoleUrls(pageUrl);

            // A configured property wins only when the service account can actually read it; otherwise the
            // cached sites list picks the right one.
            var (property, note) = await ResolveSearchConsolePropertyAsync(configured, pageUrl, credential, cancellationToken).ConfigureAwait(false);
            // When resolution fails, the configured property is still shown so the operator can
            // see what was tried.
            empty.Property = property ?? configured;

            // Nothing configured means not-configured; a configured but unreadable property with
            // no readable replacement is an error.
            if (property == null)
                return With(empty, string.IsNullOrWhiteSpace(configured) ? "not-configured" : "error", note);

            // A null current window is the no-data case; it is checked only after the property, so
            // configuration problems are reported first.
            if (current == null)
                return With(empty, "no-data", "Search Console has no final data for this range yet; it lags about three days.");

            // The key covers the resolved property, both windows' dates, the URL variants and the
            // settings revision, but not the property note, which is added after the cache.
            var key = string.Join(
                "|",
                "gsc",
                property,
                location.Store,
                location.ItemId.ToString("N"),
                location.Language,
                current.StartDate, current.EndDate, previous?.StartDate, previous?.EndDate,
                string.Join(",", urls),
                location.Site.SettingsRevision);

            try
            {
                // The three queries start together and run concurrently inside one cache factory.
                var report = await _cache.GetOrCreateAsync(key, PageTtl, async () =>
                {
                    // The totals row (no dimensions) is the number for the whole page rather than a sum of the query rows.
                    var totalsCurrent = _searchConsole.QueryAsync(property, current.StartDate, current.EndDate, null, urls, 1, credential, cancellationToken);
                    // With no comparison window, a completed null task stands in so WhenAll and
                    // the Result reads below need no special case.
                    var totalsPrevious = previous == null
                        ? Task.FromResult<IReadOnlyList<SearchConsoleRow>>(null)
                        : _searchConsole.QueryAsync(property, previous.StartDate, previous.EndDate, null, urls, 1, credential, cancellationToken);
                    // The query breakdown is only requested for the current window; the previous
                    // window contributes totals only.
                    var queries = _searchConsole.QueryAsync(property, current.StartDate, current.EndDate, new[] { "query" }, urls, 20, credential, cancellationToken);

                    // If any query faults, awaiting WhenAll rethrows its exception, so a Google
                    // failure in any of the three reaches the catch below.
                    await Task.WhenAll(totalsCurrent, totalsPrevious, queries).ConfigureAwait(false);

                    return SearchConsoleReportBuilder.Build(property, current, previous, totalsCurrent.Result, totalsPrevious.Result, queries.Result);
                }).ConfigureAwait(false);

                // The cached report is shared between requests, so the note and link are set on a
                // copy.
                report = report.ShallowCopy();
                report.PropertyNote = note;
                // Both the property and the page URL are escaped, so property identifiers that
                // contain colons or slashes survive as query values.
                report.SearchConsoleUrl = "https://search.google.com/search-console/performance/search-analytics?resource_id="
                    + Uri.EscapeDataString(property) + "&page=!" + Uri.EscapeDataString(pageUrl);
                return report;
            }
            catch (Exception ex) when (ex is GoogleApiException || ex is GoogleCredentialException)
            {
                // The empty report already carries the windows and the property chosen for this
                // request.
                return With(empty, "error", Describe(ex, "Search Console"));
            }
        }

        /// <summary>
        /// Picks the property a page is reported under, and what (if anything) should be said about it.
        ///
        /// A configured property is used only when it is one the credential can actually read.
        /// Status is left to the caller; the second value is the operator-facing explanation, or null.
        /// </summary>
        private async Task<(string Property, string Note)> ResolveSearchConsolePropertyAsync(string configured, string pageUrl, GoogleCredentialReference credential, CancellationToken cancellationToken)
        {
            IReadOnlyList<SearchConsoleSite> sites;
            try
            {
                // The sites list is cached per credential kind and key file path, so two
                // credentials never share each other's readable properties.
                var listed = await _cache.GetOrCreateAsync(
                    "gsc-sites|" + credential.Kind + "|" + credential.KeyFilePath,
                    SearchConsoleSitesTtl,
                    async () => new SearchConsoleSitesResult { Sites = await _searchConsole.ListSitesAsync(credential, cancellationToken).ConfigureAwait(false) })
                    .ConfigureAwait(false);
                sites = listed.Sites;
            }
            catch (Exception ex) when (ex is GoogleApiException || ex is GoogleCredentialException)
            {
                // sites.list is a discovery call; failing it falls back to the configured property.
                _traceLog.Warn<AnalyticsService>("Search Console sites.list failed: " + ex.Message);
                // When listing fails, a configured property is used unchecked and with no note;
                // with nothing configured there is nothing to try, so the property is null and the
                // note explains.
                return string.IsNullOrWhiteSpace(configured)
                    ? (null, "No Search Console property is set for this site, and the readable properties could not be listed: " + ex.Message)
                    : (configured, null);
            }

            // The choice between the configured property and the listed ones is made by
            // SearchConsoleClient.ResolveProperty; this method only words the outcome.
            var resolved = SearchConsoleClient.ResolveProperty(configured, pageUrl, sites);
            var allowed = sites.Count == 0 ? "none" : string.Join(", ", sites.Select(s => s.SiteUrl));

            // A null result means nothing usable; the note differs depending on whether a property
            // was configured.
            if (resolved == null)
            {
                return (null, string.IsNullOrWhiteSpace(configured)
                    ? "No Search Console property readable by the service account covers " + pageUrl + ". Readable properties: " + allowed + "."
                    : "The service account cannot read the Search Console property '" + configured + "', and no readable property covers " + pageUrl + ". Readable properties: " + allowed + ".");
            }

            // With nothing configured, a found property is used and the note says which one was
            // picked.
            if (string.IsNullOrWhiteSpace(configured))
                return (resolved, "Using " + resolved + ", the readable property that covers this page.");

            if (!string.Equals(resolved, configured, StringComparison.OrdinalIgnoreCase))
            {
                return (resolved, "Using " + resolved + ": the configured '" + configured + "' is not a property the service account can read. Update the Public Site mapping to " + resolved + ".");
            }

            // The configured property is readable and chosen, so there is nothing to explain.
            return (resolved, null);
        }

        /// <summary>
        /// Wraps the list so it can be cached through the same GetOrCreateAsync as the other
        /// results.
        /// </summary>
        private sealed class SearchConsoleSitesResult
        {
            public IReadOnlyList<SearchConsoleSite> Sites { get; set; }
        }

        private static string PublicPageUrl(AnalyticsPageLocation location)
        {
            // Without a host name, or when the published URL is not absolute, it is returned
            // as-is, including null.
            if (string.IsNullOrWhiteSpace(location.Site.Ga4HostName) || !Uri.TryCreate(location.PublishedUrl, UriKind.Absolute, out var uri))
                return location.PublishedUrl;

            return "https://" + location.Site.Ga4HostName + uri.AbsolutePath;
        }

        /// <summary>
        /// The site's most viewed items over the window.
        /// </summary>
        public async Task<PageRankingReport> FindPagesAsync(
            string siteName,
            string store,
            Guid? contextItemId,
            string language,
            string sort,
            int minViews,
            int limit,
            string userName,
            CancellationToken cancellationToken,
            int days = 28)
        {
            // Resolves the site first, so an unreachable site throws before the days are checked.
            var site = Require(_contentMap.LocateSite(siteName, store, contextItemId, language, userName));
            // Days must be from 1 to 730 inclusive; unlike configuration problems, a bad value
            // throws instead of becoming a status.
            if (days < 1 || days > 730)
                throw new AnalyticsRangeException("Days must be between 1 and 730.");

            // Sort is normalized and negative minimum views are clamped to 0 before they are
            // echoed back and used for ranking.
            var result = new PageRankingReport
            {
                SiteName = site.SiteName,
                Language = site.Language,
                Sort = PageRankingSorts.Normalize(sort),
                MinViews = Math.Max(0, minViews),
                GeneratedAtUtc = DateTime.UtcNow
            };

            var credential = TryCredential(out var problem);
            // A missing credential is reported before a missing property id.
            if (credential == null || string.IsNullOrWhiteSpace(site.Ga4PropertyId))
            {
                result.Status = "not-configured";
                result.Message = credential == null
                    ? problem
                    : "No GA4 property is set for site '" + site.SiteName + "'.";
                return result;
            }

            // A property commonly hosts several sites, so a ranking without a host scope would surface another
            // site's paths under this site's links.
            if (string.IsNullOrWhiteSpace(site.Ga4HostName) && string.IsNullOrWhiteSpace(site.Ga4StreamId))
            {
                // Either a host name or a stream id is enough to scope the ranking.
                result.Status = "not-configured";
                result.Message = $"Site '{site.SiteName}' has no public origin or GA4 host name, so its rows cannot be told apart from other hosts in the property.";
                return result;
            }

            // Null paths make the scope cover the whole host or stream instead of one page.
            var scope = new Ga4PageScope(site.Ga4HostName, site.Ga4StreamId, null);
            // The key has no sort, minimum views, limit or user, so one cached set of rows serves
            // every sort and every user; those are applied after the cache.
            var key = string.Join(
                "|",
                "rank",
                site.Ga4PropertyId,
                scope.HostName,
                scope.StreamId,
                site.Store,
                site.SiteName,
                site.Language,
                site.LanguagePrefix,
                days,
                site.SettingsRevision);

            CachedRanking cached;
            try
            {
                // On a miss the GA4 call and all path resolutions happen inside the factory, so
                // they are paid for at most once per six hours per key.
                cached = await _cache.GetOrCreateAsync(key, RankingTtl, async () =>
                {
                    var reports = await _ga4.BatchRunReportsAsync(
                        site.Ga4PropertyId, new[] { Ga4RankingBuilder.BuildRequest(scope, days) }, credential, cancellationToken).ConfigureAwait(false);

                    // Exactly one request was sent, so only the first report is parsed.
                    var rows = Ga4RankingBuilder.Parse(reports[0]);

                    // Paths are resolved to items once and cached with the rows.
                    var resolved = new List<(Ga4PathRow Row, AnalyticsResolvedItem Item)>();
                    // Each path is resolved one at a time; an unresolved path is kept with a null
                    // item so it can be counted as omitted later.
                    foreach (var row in rows.Rows)
                        resolved.Add((row, await _contentMap.ResolvePathAsync(site, row.Path, cancellationToken).ConfigureAwait(false)));

                    return new CachedRanking { Rows = rows, Resolved = resolved };
                }).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is GoogleApiException || ex is GoogleCredentialException)
            {
                result.Status = "error";
                result.Message = Describe(ex, "GA4");
                return result;
            }

            // Rights are re-checked against the current request rather than trusted from the cache, so a cached
            // list does not outlive a revoked right.
            var pages = new List<(RankedPage Page, Ga4PathRow Row)>();
            // Remembers CanRead per item id for this request only, so an item reached by several
            // rows is checked once.
            var readAccess = new Dictionary<Guid, bool>();
            foreach (var (row, item) in cached.Resolved)
            {
                // Paths that resolved to no item are counted in OmittedRows instead of being
                // shown.
                if (item == null)
                {
                    result.OmittedRows++;
                    continue;
                }

                if (!readAccess.TryGetValue(item.ItemId, out var readable))
                    readAccess[item.ItemId] = readable = _contentMap.CanRead(userName, item.Store ?? site.Store, item.ItemId, item.Language);

                // Unreadable items are counted as omitted too, so OmittedRows covers both causes.
                if (!readable)
                {
                    result.OmittedRows++;
                    continue;
                }

                // Store falls back to the site's store when the resolved item has none; the GA4
                // row travels with the page so Rank can sort by its metrics.
                pages.Add((new RankedPage
                {
                    Store = item.Store ?? site.Store,
                    ItemId = item.ItemId,
                    ItemName = item.Name,
                    ItemPath = item.Path,
                    Language = item.Language
                }, row));
            }

            // Clamps the limit to 1..50: a limit of 0 gives 1, 200 gives 50, 10 stays 10.
            var limited = Math.Min(Math.Max(1, limit), MaxRankingLimit);
            result.Pages = Ga4RankingBuilder.Rank(pages, result.Sort, result.MinViews, limited);
            // Uses the time zone stored with the cached rows, and the window is worked out from
            // the current time.
            result.Window = AnalyticsWindows.Describe(days, cached.Rows.TimeZone, DateTime.UtcNow);
            // Quality comes from the cached rows, so the same object, notes list included, is
            // shared by every request that hits this entry.
            result.Quality = cached.Rows.Quality ?? new AnalyticsQualityFlags();
            var truncatedNote = "Only the 1000 most viewed URLs were ranked.";
            // Because the notes list is shared through the cache, the Contains check keeps each
            // request from adding the truncation note again.
            if (cached.Rows.Truncated && !result.Quality.Notes.Contains(truncatedNote))
                result.Quality.Notes.Add(truncatedNote);

            // An empty ranking says why the table is empty.
            result.Status = result.Pages.Count == 0 ? "no-data" : "ok";
            // The message repeats the clamped minimum, for example "at least 0 views" when a
            // negative value was requested.
            if (result.Pages.Count == 0)
                result.Message = $"No readable pages with at least {result.MinViews} views in the period.";

            return result;
        }

        /// <summary>The diagnostics page's one-click check that GA4 and Search Console both answer for a site.</summary>
        public async Task<AnalyticsConnectionTestResult> TestConnectionAsync(string siteName, string userName, CancellationToken cancellationToken)
        {
            // Only the site name and user are used to locate the site.
            var site = Require(_contentMap.LocateSite(siteName, null, null, null, userName));
            var result = new AnalyticsConnectionTestResult
            {
                SiteName = site.SiteName
            };

            GoogleCredentialReference credential;
            try
            {
                // Read directly instead of through TryCredential so the connection name and
                // credential kind can be reported.
                credential = _credentialSettings.TryGetCredential(out var connectionName);
                result.CredentialOk = credential != null;
                result.CredentialMessage = credential != null
                    ? $"Connection string '{connectionName}' uses {(credential.Kind == GoogleCredentialKind.MetadataServer ? "the metadata server (keyless)" : "a service-account key file")}."
                    : $"No connection string named '{connectionName}' is configured on this server.";
            }
            catch (GoogleCredentialException ex)
            {
                // CredentialOk stays at its default, and no GA4 or Search Console probe runs after
                // a credential failure.
                result.CredentialMessage = ex.Message;
                return result;
            }

            // No credential means the message above is the whole result.
            if (credential == null)
                return result;

            if (string.IsNullOrWhiteSpace(site.Ga4PropertyId))
            {
                result.Ga4Status = "not-configured";
                result.Ga4Message = "No GA4 property is set for this site.";
            }
            else
            {
                try
                {
                    // Null paths scope the probe to the site's host or stream, so the view count
                    // is for this site rather than the whole property.
                    var scope = new Ga4PageScope(site.Ga4HostName, site.Ga4StreamId, null);
                    var reports = await _ga4.BatchRunReportsAsync(
                        site.Ga4PropertyId,
                        new[] { Ga4Request.Create(new[] { AnalyticsWindows.RelativeRanges(7).Current }, null, new[] { "screenPageViews" }, scope.SiteFilter(), null, null, true, null) },
                        credential,
                        cancellationToken).ConfigureAwait(false);

                    // A report with no rows reads as 0 views instead of failing.
                    var views = reports[0].Rows.Count == 0 ? 0 : reports[0].Metric(reports[0].Rows[0], "screenPageViews");
                    result.Ga4Status = "ok";
                    // N0 groups digits by the current culture, for example 12345 as "12,345";
                    // without a host name the message says "the property".
                    result.Ga4Message = $"Connected. {views:N0} views on {site.Ga4HostName ?? "the property"} in the last 7 complete days.";
                }
                catch (Exception ex) when (ex is GoogleApiException || ex is GoogleCredentialException)
                {
                    result.Ga4Status = "error";
                    result.Ga4Message = Describe(ex, "GA4");
                }
            }

            // Probe with the site's public home page, so "configured" and "covers this site" are the same question.
            var probeUrl = !string.IsNullOrWhiteSpace(site.Ga4HostName)
                ? "https://" + site.Ga4HostName + "/"
                : site.Origin?.TrimEnd('/') + "/";
            // The same resolution as page reports is used, so a property that works here also
            // works for pages on this site.
            var (property, note) = await ResolveSearchConsolePropertyAsync(site.SearchConsoleProperty?.Trim(), probeUrl, credential, cancellationToken).ConfigureAwait(false);

            if (property == null)
            {
                // Without a configured property this is not-configured; a configured one that
                // resolved to nothing is an error.
                result.SearchConsoleStatus = string.IsNullOrWhiteSpace(site.SearchConsoleProperty) ? "not-configured" : "error";
                result.SearchConsoleMessage = note;
                return result;
            }

            try
            {
                // Only the current window of the seven-day pair is used, and no page filter is
                // passed, so the probe counts clicks for the whole property.
                var probe = AnalyticsWindows.SearchConsoleWindows(7, DateTime.UtcNow).Item1;
                var rows = await _searchConsole.QueryAsync(property, probe.StartDate, probe.EndDate, null, null, 1, credential, cancellationToken).ConfigureAwait(false);
                result.SearchConsoleStatus = "ok";
                // An empty result reads as 0 clicks; a note about a substituted property is
                // appended so the operator sees it.
                result.SearchConsoleMessage = $"Connected to {property}. {rows.FirstOrDefault()?.Clicks ?? 0:N0} search clicks in the last 7 days of final data."
                    + (note == null ? "" : " " + note);
            }
            catch (Exception ex) when (ex is GoogleApiException || ex is GoogleCredentialException)
            {
                // A failure here keeps the GA4 and credential results already set on the result.
                result.SearchConsoleStatus = "error";
                result.SearchConsoleMessage = Describe(ex, "Search Console");
            }

            return result;
        }

        // ---- internals ---------------------------------------------------------------------------------------

        private static void RememberTimeZone(string propertyId, AnalyticsWindowInfo window)
        {
            // Only a window whose time zone was actually resolved is stored; a later report for
            // the same property overwrites the earlier zone.
            if (!string.IsNullOrWhiteSpace(propertyId) && window?.TimeZoneResolved == true)
                PropertyTimeZones[propertyId] = window.TimeZone;
        }

        private static string KnownTimeZone(string propertyId)
        {
            // The null check is needed because ConcurrentDictionary throws on a null key; an
            // unknown property gives null.
            return propertyId != null && PropertyTimeZones.TryGetValue(propertyId, out var zone) ? zone : null;
        }

        private static AnalyticsRange ResolveRange(AnalyticsRangeRequest request, string propertyId, DateTime utcNow)
        {
            // Every range goes through the remembered zone, so ranges for one property can shift
            // once its zone becomes known.
            return AnalyticsRange.Resolve(request, KnownTimeZone(propertyId), utcNow);
        }

        /// <summary>
        /// A missing or malformed connection string is an operator problem to report, not an exception for the
        /// browser: every endpoint has to keep rendering with "cannot reach analytics" instead of failing outright.
        /// </summary>
        private GoogleCredentialReference TryCredential(out string problem)
        {
            // Stays null on success, so callers can show it directly when the credential is null.
            problem = null;
            try
            {
                // Either returns a credential, returns null with the connection name that is
                // missing, or throws GoogleCredentialException for a malformed one.
                var credential = _credentialSettings.TryGetCredential(out var connectionName);
                if (credential == null)
                    problem = $"No Google credential is provisioned on this server: add the connection string '{connectionName}' (KeyFile=... or UseMetadataServer=true).";
                return credential;
            }
            catch (GoogleCredentialException ex)
            {
                // A malformed connection string becomes the operator message instead of an
                // exception.
                problem = ex.Message;
                return null;
            }
        }

        private static T Require<T>(AnalyticsLookup<T> lookup) where T : class
        {
            // Any status other than Found throws, carrying the lookup's status and message.
            if (lookup.Status != AnalyticsLookupStatus.Found)
            {
                throw new AnalyticsAccessException(lookup.Status, lookup.Message);
            }

            return lookup.Value;
        }

        private static AnalyticsPageTarget Target(AnalyticsPageLocation location)
        {
            // PageUrls and PagePaths are only set when there is an absolute published URL.
            var target = new AnalyticsPageTarget
            {
                Store = location.Store,
                ItemId = location.ItemId,
                ItemName = location.ItemName,
                Language = location.Language,
                SiteName = location.Site.SiteName,
                Host = location.Site.Ga4HostName
            };

            // Both the percent-encoded and the decoded path are matched, in every variant of each.
            if (location.PublishedUrl != null && Uri.TryCreate(location.PublishedUrl, UriKind.Absolute, out var uri))
            {
                // The URL variants keep the published host, while the paths below are
                // host-independent.
                target.PageUrls = SearchConsoleUrls(location.PublishedUrl).ToList();

                // Path variants come first for the encoded path; for example "/a%20b" also adds
                // the variants of "/a b".
                var paths = Ga4PageScope.PathVariants(uri.AbsolutePath).ToList();
                var decoded = Uri.UnescapeDataString(uri.AbsolutePath);
                if (!string.Equals(decoded, uri.AbsolutePath, StringComparison.Ordinal))
                    paths.AddRange(Ga4PageScope.PathVariants(decoded));

                // Variants that differ only in case are collapsed, keeping the first one seen.
                target.PagePaths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            return target;
        }

        /// <summary>
        /// With and without the trailing slash, because Search Console treats the two as separate pages.
        /// </summary>
        private static IReadOnlyList<string> SearchConsoleUrls(string publishedUrl)
        {
            // The query and fragment are cut off before the slash variants are built.
            var url = publishedUrl.Split(new[] { '?', '#' })[0];
            var uri = new Uri(url);
            return uri.AbsolutePath == "/"
                ? new[] { uri.GetLeftPart(UriPartial.Authority) + "/" }
                : new[] { url.TrimEnd('/'), url.TrimEnd('/') + "/" };
        }

        /// <summary>
        /// Publishes inside the window. Publish rows are not cached, so a publish that just happened appears on
        /// the next load.
        /// </summary>
        private List<AnalyticsPublishEvent> PublishEvents(Guid itemId, string language, AnalyticsWindowInfo window)
        {
            try
            {
                // Picks the earliest start by ordinal comparison, so the comparison window widens
                // the range of publishes shown.
                var start = new[] { window?.Previous?.StartDate, window?.Current?.StartDate }
                    .Where(d => d != null)
                    .OrderBy(d => d, StringComparer.Ordinal)
                    .FirstOrDefault();

                // No edit store or no parsable start date gives an empty list instead of an error.
                if (_editOperations == null || !AnalyticsWindows.TryParse(start, out var since))
                    return new List<AnalyticsPublishEvent>();

                // Publishes on the same date are shown once; the first one wins.
                return _editOperations
                    .GetPublishDates(itemId, language, since, MaxRankingLimit)
                    .Select(p => new AnalyticsPublishEvent { Date = AnalyticsWindows.Format(p.Item1), UserName = p.Item2 })
                    .GroupBy(p => p.Date)
                    .Select(g => g.First())
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any failure is logged and the report is still returned, just without publish
                // markers.
                _traceLog.Warn<AnalyticsService>("Could not read publish dates for analytics: " + ex.Message);
                return new List<AnalyticsPublishEvent>();
            }
        }

        private string Describe(Exception ex, string source)
        {
            // Every described failure is logged before it is worded for the user.
            _traceLog.Warn<AnalyticsService>(source + " request failed: " + ex.Message);

            // Saying *why* distinguishes "try again later" from "fix your grants".
            if (ex is GoogleApiException apiError && apiError.IsQuota)
                return source + " quota is exhausted for now; try again later. Google said: " + ex.Message;

            // Quota is tested first, so an error flagged as both quota and permission reads as
            // quota.
            if (ex is GoogleApiException permissionError && permissionError.IsPermission)
                return source + " refused access. Check that the service account has read access to this property. Google said: " + ex.Message;

            // Anything else keeps Google's own message behind a source prefix.
            return source + " request failed: " + ex.Message;
        }
        // ---- ranking cache -----------------------------------------------------------------------------------

        private sealed class CachedRanking
        {
            /// <summary>
            /// The parsed GA4 rows, holding the time zone, quality flags and truncation flag used
            /// after the cache.
            /// </summary>
            public Ga4SiteRows Rows { get; set; }
            /// <summary>
            /// Each GA4 row paired with its resolved item, or null when the path matched no item.
            /// </summary>
            public List<(Ga4PathRow Row, AnalyticsResolvedItem Item)> Resolved { get; set; }
        }
        /// <summary>
        /// Status and Message are left unset here; the caller fills them or replaces the whole
        /// report.
        /// </summary>
        private static PageAnalyticsReport Unavailable(AnalyticsPageTarget target)
        {
            return new PageAnalyticsReport
            {
                Page = target,
                GeneratedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Mutates the given report, which is always a fresh per-request object in
        /// GetSearchCoreAsync.
        /// </summary>
        private static SearchConsoleReport With(SearchConsoleReport report, string status, string message)
        {
            report.Status = status;
            report.Message = message;
            return report;
        }

        /// <summary>
        /// Status, message, links and the search and Clarity sections are only assigned on the
        /// copy, never on the cached instance.
        /// </summary>
        private static PageAnalyticsReport Clone(PageAnalyticsReport report)
        {
            // A shallow copy is enough: per request, only top-level fields are set on the copy.
            return report.ShallowCopy();
        }
    }
}
