using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Analytics
{
  /// <summary>
  /// How the ranking is ordered. Both ends of the popularity scale are questions somebody asks, so
  /// ascending is a request and not a UI toggle flipping a pager.
  /// </summary>
  public static class PageRankingSorts
  {
    public const string MostViews = "most-views";
    public const string FewestViews = "fewest-views";
    public const string LowestEngagementTime = "lowest-engagement-time";
    public const string HighestEngagementTime = "highest-engagement-time";
    public const string MostKeyEvents = "most-key-events";

    public static readonly string[] All =
      new[] { MostViews, FewestViews, LowestEngagementTime, HighestEngagementTime, MostKeyEvents };

    public static string Normalize(string value)
    {
      // The match ignores case and surrounding space. Anything unknown, null included, gives
      // MostViews.
      return All.FirstOrDefault(s => string.Equals(s, (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        ?? MostViews;
    }
  }

  /// <summary>One page path as GA4 reports it, before any Sitecore item is involved.</summary>
  public sealed class Ga4PathRow
  {
    public string Path { get; set; }
    public double Views { get; set; }
    public double Users { get; set; }
    /// <summary>
    /// Total engaged seconds for the path, which RankedPage turns into seconds per view.
    /// </summary>
    public double EngagementSeconds { get; set; }
    public double KeyEvents { get; set; }
  }

  /// <summary>One site's path report: the rows plus what was done to them.</summary>
  public sealed class Ga4SiteRows
  {
    public List<Ga4PathRow> Rows { get; set; } = new List<Ga4PathRow>();
    public AnalyticsQualityFlags Quality { get; set; }
    public string TimeZone { get; set; }
    /// <summary>
    /// Set when GA4 held more path rows than were fetched.
    /// </summary>
    public bool Truncated { get; set; }
  }
}
