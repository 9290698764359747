/*
 * Turns recent modification times into tree indicators. The public constructor builds a prototype
 * holding the shared activity cache, and Create makes one instance per definition item that reuses
 * that cache. GetIndicatorsAsync refreshes the cache once per batch. For each item it takes a
 * direct and a descendant timestamp, falling back to the item's own Updated statistic, and asks
 * DetermineIndicator for a severity and tooltip. Only items that get a severity are passed to the
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Ixrovik.TreeIndicators.Providers
{
  /// <summary>
  /// Provides indicators for recent activity in content trees.
  /// Shows when items or their descendants have been modified recently.
  /// </summary>
  public class ActivityIndicatorProvider : IIndicatorProvider
  {
    /// <summary>
    /// Null on the prototype; only instances made by Create carry a definition item for Id, Label,
    /// Icon and Priority to read.
    /// </summary>
    private readonly Item _configItem;
    private readonly RecentActivityCache _activityCache;

    private const string LabelFieldName = "Label";
    private const string IconFieldName = "Icon";
    private const string PriorityFieldName = "Priority";

    /// <summary>
    /// Creates a prototype instance for type-based provider registration.
    /// </summary>
    public ActivityIndicatorProvider(RecentActivityCache activityCache)
    {
      _activityCache = activityCache ?? throw new ArgumentNullException(nameof(activityCache));
    }

    /// <summary>
    /// Creates an instance from a continuum definition item.
    /// </summary>
    private ActivityIndicatorProvider(Item configItem, RecentActivityCache activityCache)
    {
      _configItem = configItem ?? throw new ArgumentNullException(nameof(configItem));
      _activityCache = activityCache;
    }

    public string ProviderType => "activity";

    public IIndicatorProvider Create(Item configItem)
    {
      return new ActivityIndicatorProvider(configItem, _activityCache);
    }

    /// <summary>
    /// An item named "Recent Edits" gives "recent-edits"; only spaces are replaced.
    /// </summary>
    public string Id => _configItem.Name.ToLowerInvariant().Replace(" ", "-");
    public string Label => !string.IsNullOrEmpty(_configItem[LabelFieldName]) ? _configItem[LabelFieldName] : "Recent Activity";
    public string Icon => !string.IsNullOrEmpty(_configItem[IconFieldName]) ? _configItem[IconFieldName] : "clock";
    /// <summary>
    /// An empty or non-numeric Priority field falls back to 20.
    /// </summary>
    public int Priority => int.TryParse(_configItem[PriorityFieldName], out var p) ? p : 20;

    public async Task GetIndicatorsAsync(IEnumerable<Item> items, Language language, Func<IndicatorItemResult, Task> onResult, IndicatorContext context = null)
    {
      // Ensure cache is fresh (refreshes if stale)
      _activityCache?.EnsureFresh();

      // Captured once so every item in the batch is aged against the same instant.
      var now = DateTime.UtcNow;

      foreach (var item in items)
      {
        // Null when the item has no cache entry, which leaves only the Updated fallback and no
        // descendant time.
        var activity = _activityCache?.GetActivityInfo(item.ID.Guid);

        // Fall back to item statistics if not in cache
        var directActivity = activity?.DirectActivity ?? item.Statistics.Updated;
        var descendantActivity = activity?.DescendantActivity;

        var (severity, tooltip) = DetermineIndicator(now, directActivity, descendantActivity);

        if (severity == null)
          continue;

        // The branch icon depends on the "Subtree:" prefix that DetermineIndicator writes, so
        // changing that text changes the icon.
        var isSubtree = tooltip?.StartsWith("Subtree:", StringComparison.OrdinalIgnoreCase) ?? false;
        await onResult(new IndicatorItemResult
        {
          ItemId = item.ID,
          Severity = severity,
          Tooltip = tooltip,
          CustomIcon = isSubtree ? "git-branch" : null
        });
      }
    }

    /// <summary>
    /// Checks recent direct activity first, then descendant activity, then direct activity within
    /// 30 days. Example: direct 10 days old and descendant 2 hours old skips the direct block and
    /// returns ("info", "Subtree: modified 2 hours ago"). Anything older than 30 days returns
    /// (null, null).
    /// </summary>
    private (string severity, string tooltip) DetermineIndicator(
      DateTime now,
      DateTime? directActivity,
      DateTime? descendantActivity)
    {
      // DateTime.MinValue is treated as having no timestamp.
      var directAge = directActivity.HasValue && directActivity.Value != DateTime.MinValue ? now - directActivity.Value : (TimeSpan?)null;
      var descendantAge = descendantActivity.HasValue ? now - descendantActivity.Value : (TimeSpan?)null;

      // Prioritize direct activity for more actionable indicators
      if (directAge.HasValue)
      {
        var age = directAge.Value;

        // Minutes are truncated, so 59.9 minutes reads "59 minutes ago" and a fresh change reads
        // "0 minutes ago".
        if (age.TotalHours < 1)
          return ("success", $"Modified {(int)age.TotalMinutes} minutes ago");

        if (age.TotalHours < 24)
          return ("success", $"Modified {(int)age.TotalHours} hours ago");

        if (age.TotalDays < 7)
          return ("info", $"Modified {(int)age.TotalDays} days ago");
      }

      // Fall back to descendant activity (subtree-level changes)
      if (descendantAge.HasValue)
      {
        var age = descendantAge.Value;

        if (age.TotalHours < 1)
          return ("info", $"Subtree: modified {(int)age.TotalMinutes} min ago");

        if (age.TotalHours < 24)
          return ("info", $"Subtree: modified {(int)age.TotalHours} hours ago");

        if (age.TotalDays < 7)
          return ("neutral", $"Subtree: modified {(int)age.TotalDays} days ago");

        // 20 days gives 20 / 7 = 2.86, truncated to "2 weeks ago".
        if (age.TotalDays < 30)
          return ("neutral", $"Subtree: modified {(int)(age.TotalDays / 7)} weeks ago");
      }

      // Show weekly activity for direct activity older than a week
      if (directAge.HasValue && directAge.Value.TotalDays < 30)
      {
        // Reached only for direct ages from 7 to under 30 days when no descendant rule matched.
        return ("neutral", $"Modified {(int)(directAge.Value.TotalDays / 7)} weeks ago");
      }

      return (null, null);
    }
  }
}
