using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.TreeIndicators.Providers;

public class ActivityIndicatorProvider : IIndicatorProvider
{
    private readonly TreeIndicatorConfig _config;
    private readonly RecentActivityCache _activityCache;

    public ActivityIndicatorProvider(RecentActivityCache activityCache)
    {
        _activityCache = activityCache ?? throw new ArgumentNullException(nameof(activityCache));
    }

    /// <summary>
    /// Instances built by Create share the prototype's cache and hold their own configuration; the
    /// public constructor leaves the configuration null, so Id, Label, Icon and Priority only work
    /// on created instances.
    /// </summary>
    private ActivityIndicatorProvider(TreeIndicatorConfig config, RecentActivityCache activityCache)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _activityCache = activityCache;
    }

    public string ProviderType => "activity";

    public IIndicatorProvider Create(TreeIndicatorConfig config)
    {
        return new ActivityIndicatorProvider(config, _activityCache);
    }

    /// <summary>
    /// The key "Recent Activity" becomes the id "recent-activity".
    /// </summary>
    public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");
    public string Label => string.IsNullOrEmpty(_config.Label) ? "Recent Activity" : _config.Label;
    public string Icon => string.IsNullOrEmpty(_config.Icon) ? "clock" : _config.Icon;
    public int Priority => _config.Priority;

    public async Task GetIndicatorsAsync(
        IEnumerable<ContractRow> items,
        string languageName,
        Func<IndicatorItemResult, Task> onResult,
        IndicatorContext? context = null)
    {
        // The cache field is null on the prototype built by the other constructor's path only if
        // passed null, so calls go through the null-conditional.
        _activityCache?.EnsureFresh();
        var now = DateTime.UtcNow;

        foreach (var item in items)
        {
            // The shared aggregate — cached per item, propagated up the tree — gives this its
            // recursive semantics. Falls back to the item's own statistic if not yet scanned.
            var info = string.IsNullOrWhiteSpace(item.StoreId)
                ? null
                : _activityCache?.GetActivityInfo(new ContentItemAddress(item.StoreId, item.ItemId));

            var directActivity = info?.DirectActivity
                                 ?? UpdatedStatistic(item);
            DateTime? descendantActivity = info?.DescendantActivity;

            // An item with neither its own timestamp nor any descendant timestamp gets no badge
            // and no callback.
            if (directActivity == DateTime.MinValue && descendantActivity == null)
                continue;

            var (severity, tooltip) = DetermineIndicator(now, directActivity, descendantActivity);
            if (severity != null)
            {
                // A subtree-driven indicator (no direct activity) carries a branching icon, so
                // it's visibly distinct from a badge prioritised by another provider's severity.
                var fromSubtree = tooltip?.StartsWith("Subtree:", StringComparison.OrdinalIgnoreCase) == true;
                await onResult(new IndicatorItemResult
                {
                    ItemId = item.ItemId,
                    Severity = severity,
                    Tooltip = tooltip,
                    CustomIcon = fromSubtree ? "git-branch" : null
                });
            }
        }
    }

    internal static DateTime UpdatedStatistic(ContractRow? row)
        => row?.Stub.Statistics?.Updated ?? DateTime.MinValue;

    private (string? Severity, string? Tooltip) DetermineIndicator(
        DateTime now, DateTime? directActivity, DateTime? descendantActivity)
    {
        // A DateTime.MinValue direct time means no statistic was found, so it counts as no direct
        // activity rather than an age of centuries.
        TimeSpan? directAge = directActivity.HasValue && directActivity.Value != DateTime.MinValue
            ? now - directActivity.Value
            : null;
        TimeSpan? descendantAge = descendantActivity.HasValue
            ? now - descendantActivity.Value
            : null;

        // "Recently modified" is about THIS item and its language version — not the whole tree.

        if (directAge.HasValue)
        {
            // Tiers are checked in order, so at 90 minutes TotalHours is 1.5 and the tooltip reads
            // "1 hours ago"; the casts truncate, never round.
            var age = directAge.Value;
            if (age.TotalHours < 1)   return ("success", $"Modified {(int)age.TotalMinutes} minutes ago");
            if (age.TotalHours < 24)  return ("success", $"Modified {(int)age.TotalHours} hours ago");
            if (age.TotalDays < 7)    return ("info", $"Modified {(int)age.TotalDays} days ago");
        }

        // The item itself is stale — but if something beneath it was touched recently, the
        // subtree is still active. The tooltip says it's subtree activity so a stale item
        // with a fresh signal isn't mistaken for an edit.

        if (descendantAge.HasValue)
        {
            var age = descendantAge.Value;
            if (age.TotalHours < 1)   return ("info", $"Subtree: modified {(int)age.TotalMinutes} min ago");
            if (age.TotalHours < 24)  return ("info", $"Subtree: modified {(int)age.TotalHours} hours ago");
            if (age.TotalDays < 7)    return ("neutral", $"Subtree: modified {(int)age.TotalDays} days ago");
            if (age.TotalDays < 30)   return ("neutral", $"Subtree: modified {(int)(age.TotalDays / 7)} weeks ago");
        }
        // Direct activity between 7 and 30 days old is only reached after the subtree checks, so a
        // fresh subtree outranks a stale edit of the item itself. At 20 days, 20 / 7 truncates to
        // "2 weeks ago".
        if (directAge.HasValue && directAge.Value.TotalDays < 30)
        {
            var age = directAge.Value;
            return ("neutral", $"Modified {(int)(age.TotalDays / 7)} weeks ago");
        }

        return (null, null);
    }
}
