/*
 * Answers whether a reviewer model can be resolved from settings, caching that answer for thirty
 * seconds in static fields under one lock. The lock is held only to read or write the cache, and
 * the resolution itself runs outside it, so callers racing after expiry may each resolve, and the
 * last write wins.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Reports whether a reviewer model is configured, caching the answer briefly.
/// </summary>
public static class AutoReviewerAvailability
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);
    private static readonly object Gate = new();
    /// <summary>
    /// MinValue makes the first call always see an expired cache.
    /// </summary>
    private static DateTime _checkedAtUtc = DateTime.MinValue;
    private static bool _configured;

    public static bool IsEnabled() => IsReviewerConfigured();

    public static bool IsReviewerConfigured()
    {
        lock (Gate)
        {
            if (DateTime.UtcNow - _checkedAtUtc < CacheDuration)
            {
                return _configured;
            }
        }

        bool configured;
        try
        {
            var settings = ServiceLocator.ServiceProvider?.GetService<IxrovikSettings>();
            configured = ModelAutoApprovalReviewer.ResolveReviewerModel(settings, out _, out _) != null;
        }
        catch (Exception)
        {
            // A failed lookup counts as not configured, and that false answer is cached too.
            configured = false;
        }

        lock (Gate)
        {
            _configured = configured;
            _checkedAtUtc = DateTime.UtcNow;
        }

        return configured;
    }
}
