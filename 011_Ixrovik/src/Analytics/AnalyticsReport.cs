using System;
using System.Collections.Generic;
using Ixrovik.Analytics.Google;

namespace Ixrovik.Analytics
{
  /// <summary>The date window the report covers, in the site's time zone.</summary>
  [PreserveNames]
  public class AnalyticsDateWindow
  {
    public string StartDate { get; set; }
    public string EndDate { get; set; }
  }

  /// <summary>How the window was chosen and what it is compared against (in days).</summary>
  [PreserveNames]
  public class AnalyticsWindowInfo
  {
    public int Days { get; set; }
    /// <summary>
    /// Holds one of the AnalyticsComparisons values: previous, year, none or custom.
    /// </summary>
    public string Compare { get; set; }
    /// <summary>"day" or "week" (weekly aggregates are used for long ranges).</summary>
    public string Granularity { get; set; }
    public AnalyticsDateWindow Current { get; set; }
    public AnalyticsDateWindow Previous { get; set; }
    /// <summary>The most recent fully processed date; today and yesterday are excluded.</summary>
    public string LastCompleteDay { get; set; }
    /// <summary>The site's GA4 time zone; GA4 days are aligned to it.</summary>
    public string TimeZone { get; set; }
    /// <summary>False when GA4 would not disclose the property's time zone and UTC is used.</summary>
    public bool TimeZoneResolved { get; set; }
  }

  /// <summary>
  /// One card in an entity's headline row. Key is a stable machine name; Label, Definition, Source,
  /// Unit and Denominator are the analytics layer's own glossary, not GA4's.
  /// </summary>
  [PreserveNames]
  public class AnalyticsMetric
  {
    public string Key { get; set; }
    public string Label { get; set; }
    public string Definition { get; set; }
    /// <summary>
    /// Names which of the four tools produced the value.
    /// </summary>
    public string Source { get; set; }
    /// <summary>Key of a sibling metric that scales the value. Native ratios have no denominator.</summary>
    public string Denominator { get; set; }
    /// <summary>"count", "rate", "seconds", "distance-meters" or "percent".</summary>
    public string Unit { get; set; }
    public double? Current { get; set; }
    /// <summary>
    /// Null when the window has no comparison or that period returned nothing.
    /// </summary>
    public double? Previous { get; set; }
    /// <summary>Period-over-period change as a percentage. Null when there is nothing to compare with.</summary>
    public double? ChangePercent { get; set; }
  }

  /// <summary>A traffic source or a country: one row of the topography panels.</summary>
  [PreserveNames]
  public class AnalyticsBreakdownRow
  {
    /// <summary>"organic-search", "direct", "referral" or an ISO country code.</summary>
    public string Label { get; set; }
    public double Views { get; set; }
    /// <summary>
    /// Views and users are doubles because the reporting sources return numeric metrics this way.
    /// </summary>
    public double Users { get; set; }
  }

  /// <summary>
  /// A named event or link with its current count; Previous is null when there is no comparison
  /// window.
  /// </summary>
  [PreserveNames]
  public class AnalyticsNamedCount
  {
    public string Name { get; set; }
    public double Current { get; set; }
    /// <summary>
    /// Null means no comparison value, which is different from a count of zero.
    /// </summary>
    public double? Previous { get; set; }
  }

  [PreserveNames]
  public class AnalyticsTrendPoint
  {
    /// <summary>A day, or a week labelled by its first day when weekly granularity is used.</summary>
    public string Date { get; set; }
    public double Views { get; set; }
    public double Users { get; set; }
  }

  /// <summary>
  /// What the server did about thresholding, sampling and truncation, so the tool shows it
  /// instead of presenting numbers as complete.
  /// </summary>
  [PreserveNames]
  public class AnalyticsQualityFlags
  {
    /// <summary>Google dropped rows under its privacy threshold.</summary>
    public bool Thresholded { get; set; }
    /// <summary>
    /// Set when the numbers come from sampled data instead of every event.
    /// </summary>
    public bool Sampled { get; set; }
    /// <summary>More detail rows existed than were returned; the remainder is in "Other".</summary>
    public bool RowsGroupedIntoOther { get; set; }
    /// <summary>Set when an empty result is expected or means the entity has no instrumentation.</summary>
    public string EmptyReason { get; set; }
    /// <summary>
    /// Starts empty so callers can append without a null check.
    /// </summary>
    public List<string> Notes { get; set; } = new List<string>();
  }

  /// <summary>One line on the publish-end timeline.</summary>
  [PreserveNames]
  public class AnalyticsPublishEvent
  {
    /// <summary>
    /// The publish date of this event on the timeline.
    /// </summary>
    public string Date { get; set; }
    public string UserName { get; set; }
  }

  /// <summary>What a page report was asked about and how it was identified.</summary>
  [PreserveNames]
  public class AnalyticsPageTarget
  {
    /// <summary>
    /// Names the item store; RankedPage uses "cms" and "analytics" for the same purpose.
    /// </summary>
    public string Store { get; set; }
    public Guid ItemId { get; set; }
    public string ItemName { get; set; }
    public string Language { get; set; }
    public string SiteName { get; set; }
    public string Host { get; set; }
    /// <summary>
    /// The absolute URLs the page was looked up under; one item can map to several.
    /// </summary>
    public List<string> PageUrls { get; set; } = new List<string>();
    /// <summary>The matched variants relative to the site, as GA4 records them.</summary>
    public List<string> PagePaths { get; set; } = new List<string>();
  }

  /// <summary>
  /// One page through four tools: GA4 for what it did, Search Console for what brought it, Clarity for
  /// how it held up, and the Sitecore publish history for when the page moved. Every block is shallow,
  /// so a section that could not be fetched says so without hiding the ones that could.
  /// </summary>
  [PreserveNames]
  public class PageAnalyticsReport
  {
    /// <summary>"ok" or "not-configured".</summary>
    public string Status { get; set; }
    public string Message { get; set; }
    public AnalyticsPageTarget Page { get; set; }
    public AnalyticsWindowInfo Window { get; set; }
    public List<AnalyticsMetric> Headline { get; set; } = new List<AnalyticsMetric>();
    public List<AnalyticsMetric> SessionContext { get; set; } = new List<AnalyticsMetric>();
    /// <summary>Present only when the event was recorded, never as an implied zero.</summary>
    public double? Scroll90Events { get; set; }
    public List<AnalyticsNamedCount> KeyEvents { get; set; } = new List<AnalyticsNamedCount>();
    public List<AnalyticsTrendPoint> Trend { get; set; } = new List<AnalyticsTrendPoint>();
    public List<AnalyticsBreakdownRow> Channels { get; set; } = new List<AnalyticsBreakdownRow>();
    public List<AnalyticsBreakdownRow> Devices { get; set; } = new List<AnalyticsBreakdownRow>();
    public List<AnalyticsBreakdownRow> Countries { get; set; } = new List<AnalyticsBreakdownRow>();
    public List<AnalyticsNamedCount> OutboundClicks { get; set; } = new List<AnalyticsNamedCount>();
    public List<AnalyticsPublishEvent> PublishEvents { get; set; } = new List<AnalyticsPublishEvent>();
    /// <summary>
    /// Starts as a fresh instance, so every report carries quality flags even when no section set
    /// any.
    /// </summary>
    public AnalyticsQualityFlags Quality { get; set; } = new AnalyticsQualityFlags();
    public string Ga4ReportUrl { get; set; }
    public SearchConsoleReport Search { get; set; }
    public ClarityPageReport Clarity { get; set; }
    /// <summary>
    /// Compared with the cache TTL, this shows how old a cached report is.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }

    /// <summary>
    /// Lists, Quality, Page, Search and Clarity stay shared with the original. Replace them instead
    /// of mutating them if the original lives in the cache.
    /// </summary>
    public PageAnalyticsReport ShallowCopy()
    {
      return (PageAnalyticsReport)MemberwiseClone();
    }
  }

  /// <summary>
  /// One Clarity signal. Clarity reports a rate as a percentage of sessions and a count against the
  /// whole project, so every signal carries both where both exist.
  /// </summary>
  [PreserveNames]
  public class ClaritySignal
  {
    public string Key { get; set; }
    public string Label { get; set; }
    public string Definition { get; set; }
    /// <summary>
    /// The rate Clarity reports, as a percentage of sessions. Sessions and Count hold the absolute
    /// figures where they exist.
    /// </summary>
    public double? SessionsPercent { get; set; }
    public double? Sessions { get; set; }
    public double? Count { get; set; }
  }

  /// <summary>
  /// Clarity for one page. Behavioural signals only: cookie-less, so there are no visitor counts, no
  /// revenue and no conversions, and Clarity rolls repeat visits into sessions.
  /// </summary>
  [PreserveNames]
  public class ClarityPageReport
  {
    /// <summary>"ok", "not-configured", "not-instrumented" or "unauthorized".</summary>
    public string Status { get; set; }
    public string Message { get; set; }
    public string ProjectId { get; set; }
    public int Days { get; set; }
    public DateTime FetchedAtUtc { get; set; }
    public string Url { get; set; }
    /// <summary>
    /// The number of further URL forms of the page that Clarity also saw; only Url is reported.
    /// </summary>
    public int OtherUrlVariants { get; set; }
    public double? Sessions { get; set; }
    /// <summary>
    /// Reported apart from Sessions so that bot traffic can be shown separately.
    /// </summary>
    public double? BotSessions { get; set; }
    public double? AverageScrollDepthPercent { get; set; }
    public double? ActiveTimeSeconds { get; set; }
    public double? TotalTimeSeconds { get; set; }
    public List<ClaritySignal> Signals { get; set; } = new List<ClaritySignal>();
    public string HeatmapUrl { get; set; }
    public string RecordingsUrl { get; set; }
    public List<string> Notes { get; set; } = new List<string>();
  }

  /// <summary>One Search Console query aggregated over the window.</summary>
  [PreserveNames]
  public class SearchQueryRow
  {
    public string Query { get; set; }
    public double Clicks { get; set; }
    public double Impressions { get; set; }
    /// <summary>
    /// Clicks divided by impressions, as returned by Search Console.
    /// </summary>
    public double Ctr { get; set; }
    /// <summary>
    /// Average ranking position, where lower is better.
    /// </summary>
    public double Position { get; set; }
  }

  /// <summary>
  /// Search Console for one page. Totals carry no deltas: the API returns no clicks on aggregate rows,
  /// so a "change" would be arithmetic the API did not report. Queries are aggregate by design - the
  /// API withholds the page/query pairs that identify a person.
  /// </summary>
  [PreserveNames]
  public class SearchConsoleReport
  {
    /// <summary>"ok", "not-configured", "no-permission", "no-data" or "error".</summary>
    public string Status { get; set; }
    public string Message { get; set; }
    public string Property { get; set; }
    public AnalyticsDateWindow Current { get; set; }
    public AnalyticsDateWindow Previous { get; set; }
    public List<AnalyticsMetric> Totals { get; set; } = new List<AnalyticsMetric>();
    public List<SearchQueryRow> TopQueries { get; set; } = new List<SearchQueryRow>();
    public string SearchConsoleUrl { get; set; }
    public string PropertyNote { get; set; }

    /// <summary>
    /// The lists and windows stay shared with the source, as in PageAnalyticsReport.ShallowCopy.
    /// </summary>
    public SearchConsoleReport ShallowCopy()
    {
      return (SearchConsoleReport)MemberwiseClone();
    }
  }

  /// <summary>One content page brought into the ranking, joined to its Sitecore item where one exists.</summary>
  [PreserveNames]
  public class RankedPage
  {
    /// <summary>"cms" or "analytics"; "analytics" means the path matched no item in this site.</summary>
    public string Store { get; set; }
    /// <summary>
    /// Meaningful only when Store is "cms"; for "analytics" rows no item matched.
    /// </summary>
    public Guid ItemId { get; set; }
    public string ItemName { get; set; }
    public string ItemPath { get; set; }
    public string Language { get; set; }
    public double Views { get; set; }
    public double Users { get; set; }
    /// <summary>Engaged seconds per view. Null when nothing in the window was measured.</summary>
    public double? AverageEngagementSeconds { get; set; }
    public double KeyEvents { get; set; }
    /// <summary>
    /// Views recorded on other paths that resolved to the same page, kept apart from Views.
    /// </summary>
    public double OtherUrlVariantViews { get; set; }
  }

  /// <summary>
  /// Content pages ranked by GA4, on both sides at once: which page is valuable and which one dies.
  /// Either direction is an opportunity, so sorting to the bottom is a first class request rather
  /// than a flipped pager.
  /// </summary>
  [PreserveNames]
  public class PageRankingReport
  {
    /// <summary>"ok", "not-configured" or "error".</summary>
    public string Status { get; set; }
    public string Message { get; set; }
    public string SiteName { get; set; }
    public string Language { get; set; }
    /// <summary>most-views, fewest-views, lowest-engagement-time, highest-engagement-time, most-key-events.</summary>
    public string Sort { get; set; }
    /// <summary>The view floor actually applied. Rank 1 on one visit is a fact, not a ranking.</summary>
    public int MinViews { get; set; }
    public AnalyticsWindowInfo Window { get; set; }
    public List<RankedPage> Pages { get; set; } = new List<RankedPage>();
    /// <summary>Rows under the view floor that were not returned as pages (engagement on those is partial).</summary>
    public int OmittedRows { get; set; }
    public AnalyticsQualityFlags Quality { get; set; } = new AnalyticsQualityFlags();
    public DateTime GeneratedAtUtc { get; set; }
  }

  /// <summary>Whether a site's GA4 and Search Console wiring actually answers.</summary>
  [PreserveNames]
  public class AnalyticsConnectionTestResult
  {
    public string SiteName { get; set; }
    /// <summary>Service-account credential JSON parses (no live call is made).</summary>
    public bool CredentialOk { get; set; }
    public string CredentialMessage { get; set; }
    public string Ga4Status { get; set; }
    public string Ga4Message { get; set; }
    public string SearchConsoleStatus { get; set; }
    public string SearchConsoleMessage { get; set; }
  }
}
