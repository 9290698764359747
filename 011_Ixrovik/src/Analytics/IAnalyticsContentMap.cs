using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Analytics;

/// <summary>
/// Denied is kept apart from NotFound.
/// </summary>
public enum AnalyticsLookupStatus { Found, NotFound, Denied }

/// <summary>The convergence boundary for editor, frontend, cluster origin and
/// storage replica selection. Resolution by configured URL uses the root item of
/// the site's home path; every team/blog subtree remains a SiteContext property.</summary>
public interface IAnalyticsContentMap
{
    /// <summary>Frontend/cluster path: resolve the owning site without a
    /// presentation SiteContext. Source is the unique store path of the software-
    /// stamped home item; an explicitly stamped analytics property is an opt-in scalar
    /// alias checked before home-path ownership. Exactly one eligible site must
    /// claim the requested database/language home item.</summary>
    AnalyticsLookup<AnalyticsPageLocation> LocatePage(
        string store, Guid itemId, string language, string siteName, string userName);

    /// <summary>Evidence describes only the submitted target and users already allowed to see it;
    /// never a hidden site that happens to contain it.</summary>
    AnalyticsLookup<AnalyticsSiteConfig> LocateSite(
        string siteName, string store, Guid? contextItemId, string language, string userName);

    /// <summary>Editor/cluster path: resolve a resource's raw virtual path through
    /// its site/language/store virtual-folder tree. The immutable, resumable,
    /// deleted-tolerant catalog is tried first; the live tree is the completeness
    /// fallback for a path not yet catalogued.</summary>
    Task<AnalyticsResolvedItem> ResolvePathAsync(
        AnalyticsSiteConfig site, string path, CancellationToken cancellationToken);

    /// <summary>
    /// Checks a user's read access to one item version in a store and language.
    /// </summary>
    bool CanRead(string userName, string store, Guid itemId, string language);
}
