/*
 * Maps content items to the analytics settings of the public site they belong to, and maps request
 * paths on that site back to content items. LocatePage and LocateSite load an item under a system
 * content scope and check the user's read access; Describe then matches a site, resolves a
 * published URL, derives URL roots and picks the analytics mapping. ResolvePathAsync takes the
 * resulting site config and a path. For routed sites it first consults a route index held in a
 * static dictionary shared by every instance, then falls back to walking the site's URL roots.
 * Index entries are rebuilt after an hour or whenever any part of their signature changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.PublicSites;
using Ixrovik.Security;
using Ixrovik.UrlProviders;

namespace Ixrovik.Analytics;

public sealed class ContractAnalyticsContentMap : IAnalyticsContentMap
{
    /// <summary>
    /// Upper bound passed to the subtree read when a route index is built, so an index covers the
    /// root plus at most this many descendants.
    /// </summary>
    public const int MaxIndexedPages = 2000;
    private static readonly TimeSpan IndexTtl = TimeSpan.FromHours(1);
    /// <summary>
    /// Keyed by the signature from RouteIndexAsync; entries are overwritten on rebuild but never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime BuiltAt, IReadOnlyDictionary<string, ContentStub> Paths)> RouteIndexes = new(StringComparer.Ordinal);
    private readonly IPublicSiteSelectionService _selection;
    private readonly IPublicSiteMatchService _matcher;
    private readonly IPublicSiteSettingsStore _store;
    private readonly IPublicSiteCandidates _candidates;
    private readonly GoogleAnalyticsCredentialSettings _credentialSettings;
    private readonly IEditingHostSelectionService _hosts;
    /// <summary>
    /// Reads a named field of a content item; used to expand route templates and to build
    /// rendering-host published URLs.
    /// </summary>
    private readonly Func<ContentRef, string, string> _fieldValue;

    public ContractAnalyticsContentMap(
        IPublicSiteSelectionService selection,
        IPublicSiteMatchService matcher,
        IPublicSiteSettingsStore store,
        IPublicSiteCandidates candidates,
        GoogleAnalyticsCredentialSettings credentialSettings,
        IEditingHostSelectionService hosts = null)
        : this(selection, matcher, store, candidates, credentialSettings, hosts, BaseEditUrlProvider.PageFieldValue)
    {
    }

    /// <summary>
    /// Lets callers substitute the field reader; a null reader falls back to the same default the
    /// public constructor passes.
    /// </summary>
    internal ContractAnalyticsContentMap(
        IPublicSiteSelectionService selection,
        IPublicSiteMatchService matcher,
        IPublicSiteSettingsStore store,
        IPublicSiteCandidates candidates,
        GoogleAnalyticsCredentialSettings credentialSettings,
        IEditingHostSelectionService hosts,
        Func<ContentRef, string, string> fieldValue)
    {
        _selection = selection;
        _matcher = matcher;
        _store = store;
        _candidates = candidates;
        _credentialSettings = credentialSettings;
        _hosts = hosts;
        _fieldValue = fieldValue ?? BaseEditUrlProvider.PageFieldValue;
    }

    /// <summary>
    /// A blank store name means the store id named "master"; any other value is only trimmed.
    /// </summary>
    private static string StoreOf(string store) => string.IsNullOrWhiteSpace(store) ? ContractPublishReads.StoreIdNamed("master") : store.Trim();

    /// <summary>
    /// A missing item yields NotFound before access is checked, so Denied is returned only for
    /// items that exist.
    /// </summary>
    public AnalyticsLookup<AnalyticsPageLocation> LocatePage(string store, Guid itemId, string language, string siteName, string userName)
    {
        var row = Load(StoreOf(store), itemId, language);
        if (row == null) return AnalyticsLookup<AnalyticsPageLocation>.NotFound("Item not found.");
        if (!MayRead(userName, row)) return AnalyticsLookup<AnalyticsPageLocation>.Denied();
        return AnalyticsLookup<AnalyticsPageLocation>.Found(Describe(row, siteName));
    }

    /// <summary>
    /// With a context item the matcher picks the site (best match if no name is given, exact
    /// otherwise); without one, the name is compared case-insensitively against the eligible
    /// candidates, which also supply the list in the not-found message.
    /// </summary>
    public AnalyticsLookup<AnalyticsSiteConfig> LocateSite(string siteName, string store, Guid? contextItemId, string language, string userName)
    {
        PublicSiteCandidate candidate = null;
        ContractRow context = null;
        if (contextItemId != null)
        {
            context = Load(StoreOf(store), contextItemId.Value, language);
            if (context == null) return AnalyticsLookup<AnalyticsSiteConfig>.NotFound("Item not found.");
        }
        // A null candidate list is treated as empty; internal sites and sites whose root is
        // outside the content tree are dropped.
        var eligible = (_candidates.GetSites(context == null ? null : PageDescriptors.Of(context)) ?? new List<PublicSiteCandidate>())
            .Where(candidate => !candidate.IsInternal && PublicSiteMatcher.IsInContentTree(candidate.Store, candidate.RootPath)).ToList();
        if (context != null)
        {
            candidate = _matcher.Match(PageDescriptors.Of(context), siteName, string.IsNullOrWhiteSpace(siteName) ? SiteSelectionMode.Best : SiteSelectionMode.Exact).Site;
        }
        else if (!string.IsNullOrWhiteSpace(siteName))
        {
            candidate = eligible.FirstOrDefault(candidate => string.Equals(candidate.Name, siteName.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        if (candidate == null)
        {
            return AnalyticsLookup<AnalyticsSiteConfig>.NotFound("Unknown site. Known content sites: " + string.Join(", ", eligible.Select(candidate => candidate.Name).OrderBy(name => name)));
        }

        var database = context?.StoreId ?? candidate.Database ?? StoreOf(null);
        var startPath = StartPathOf(candidate);
        // An explicit language wins, then the candidate's own language, then the store's default
        // locale.
        var locale = !string.IsNullOrWhiteSpace(language) ? language : candidate.Language ?? PublicSiteStores.DescribeLocaleOf(database);
        ContractRow row;
        // The root item is read directly only when there is a root id and no start item; otherwise
        // the start path is resolved, e.g. root "/content/site/" with start "home" gives
        // "/content/site/home".
        using (SystemContentScope.Enter())
            row = candidate.RootItemId is { } rootId && string.IsNullOrWhiteSpace(candidate.StartItem)
                ? ContractRowReads.Describe(database, rootId, locale)
                : ContractPublishReads.Resolve(database, startPath, locale) is { } resolved
                    ? ContractRowReads.Describe(database, resolved.ItemId, locale)
                    : null;
        if (row == null) return AnalyticsLookup<AnalyticsSiteConfig>.NotFound($"Site '{candidate.Name}' has no start item at {startPath}.");
        if (!MayRead(userName, row)) return AnalyticsLookup<AnalyticsSiteConfig>.Denied();

        var location = Describe(row, candidate.Name);
        // Only for sites without a route template: if the published URL path is "/en" or starts
        // with "/en/" for locale "en", LanguagePrefix becomes "/en", and ResolvePathAsync will
        // then require and strip that segment.
        if (location.Site.Route == null)
        {
            var publishedPath = Uri.TryCreate(location.PublishedUrl ?? "", UriKind.Absolute, out var publishedUri) ? publishedUri.AbsolutePath : "";
            var prefix = "/" + row.Locale;
            if (publishedPath.Equals(prefix, StringComparison.OrdinalIgnoreCase) || publishedPath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                location.Site.LanguagePrefix = prefix;
            }
        }
        return AnalyticsLookup<AnalyticsSiteConfig>.Found(location.Site);
    }

    /// <summary>
    /// Returns null for anything it cannot map, including a config with no store.
    /// </summary>
    public async Task<AnalyticsResolvedItem> ResolvePathAsync(AnalyticsSiteConfig site, string path, CancellationToken cancellationToken)
    {
        if (site == null || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(site.Store)) return null;
        // Query and fragment are dropped, so "/about?x=1#top" becomes "/about".
        var clean = path.Split('?', '#')[0];
        // Empty segments disappear and each segment is unescaped; a segment that fails to unescape
        // is kept as written.
        var segments = clean.Split(['/'], StringSplitOptions.RemoveEmptyEntries).Select(segment => { try { return Uri.UnescapeDataString(segment); } catch { return segment; } }).ToList();
        // Dot segments are rejected outright rather than being joined into a content path.
        if (segments.Any(segment => segment is "." or "..")) return null;
        if (!string.IsNullOrWhiteSpace(site.Route))
        {
            var routed = await RouteIndexAsync(site, cancellationToken).ConfigureAwait(false);
            // Keys use the same normalisation as the index, so "/a%20b//c" looks up "/a b/c"; a
            // miss falls through to path-based resolution.
            var key = "/" + string.Join("/", segments);
            if (routed != null && routed.TryGetValue(key, out var target)) return Resolved(target, site.Language);
        }
        var locale = site.Language;
        var prefix = (site.LanguagePrefix ?? "").Trim('/');
        // With prefix "en", "/en/about" continues as ["about"], while "/de/about" or "/" returns
        // null.
        if (prefix.Length > 0)
        {
            if (segments.Count == 0 || !string.Equals(segments[0], prefix, StringComparison.OrdinalIgnoreCase)) return null;
            segments.RemoveAt(0);
        }
        else if (segments.Count > 0 && site.SiteLanguages.Contains(segments[0], StringComparer.OrdinalIgnoreCase) && !string.Equals(segments[0], locale, StringComparison.OrdinalIgnoreCase))
        {
            // Without a prefix, a first segment naming one of the site's other languages belongs
            // to that language's version, so it is not resolved here.
            return null;
        }
        using (SystemContentScope.Enter())
        {
            // An empty path maps to the site's root item when the site has one.
            if (segments.Count == 0 && site.RootItemId is { } rootId && ContractRowReads.Describe(site.Store, rootId, locale) is { Stub: var rootStub } && rootStub != null) return Resolved(rootStub, locale);
            // UrlRoots are ordered longest first, so the most specific root is tried first; the
            // first hit that also lies under RootPath wins.
            foreach (var root in site.UrlRoots)
            {
                var resolvedPath = root.TrimEnd('/') + (segments.Count == 0 ? "" : "/" + string.Join("/", segments));
                if (ContractPublishReads.Resolve(site.Store, resolvedPath, locale) is { } found && ContractRowReads.Describe(site.Store, found.ItemId, locale) is { Stub: { } stub } && stub.Place != null && PublicSiteMatcher.PathIsUnder(site.RootPath, stub.Place)) return Resolved(stub, locale);
            }
            return null;
        }
    }

    /// <summary>
    /// False when the item cannot be loaded, including blank store, language or an empty id.
    /// </summary>
    public bool CanRead(string userName, string store, Guid itemId, string language) => Load(StoreOf(store), itemId, language) is { } row && MayRead(userName, row);

    private static ContractRow Load(string store, Guid itemId, string language)
    {
        // Blank input or an empty Guid returns null without any read.
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(language)) return null;
        using var scope = SystemContentScope.Enter();
        return ContractRowReads.Describe(store, itemId, language);
    }
    private static bool MayRead(string userName, ContractRow page) => page != null && AgentAccess.MayReadAs(page.StoreId, page.ItemId, page.Locale, userName: userName);
    /// <summary>
    /// The display name is preferred, and the item's own locale overrides the requested language.
    /// </summary>
    private static AnalyticsResolvedItem Resolved(ContentStub stub, string language) => new()
    {
        Store = stub.Reference.StoreId,
        ItemId = stub.Reference.ItemId,
        Name = stub.DisplayName ?? stub.Name,
        Path = stub.Place,
        Language = stub.Reference.Locale ?? language
    };
    /// <summary>
    /// Root "/content/site/" with no start item gives "/content/site"; trailing slashes on either
    /// part are removed.
    /// </summary>
    private static string StartPathOf(PublicSiteCandidate site) => ((site.RootPath ?? "").TrimEnd('/') + "/" + (site.StartItem ?? "").Trim('/')).TrimEnd('/');
    /// <summary>
    /// Builds the page location and its site config; matching, URL selection and host lookup all
    /// run under one system content scope.
    /// </summary>
    private AnalyticsPageLocation Describe(ContractRow page, string siteName)
    {
        var pageDescriptor = PageDescriptors.Of(page);
        var selectionMode = string.IsNullOrWhiteSpace(siteName) ? SiteSelectionMode.Best : SiteSelectionMode.Exact;
        PublicSiteMatch siteMatch;
        PublicSiteResolution resolution;
        EditingHostSelection hostSelection;
        using (SystemContentScope.Enter())
        {
            siteMatch = _matcher.Match(pageDescriptor, siteName, selectionMode);
            resolution = _selection.Resolve(pageDescriptor, siteName, selectionMode);
            hostSelection = _hosts?.TryResolve(page.Stub.Reference, page.Stub.Place, siteMatch.Site?.Name ?? siteName);
            // The rendering host supplies a URL only when normal selection produced none; its
            // warnings go into the same list, and an existing Selection is left unchanged.
            if (resolution.PublishedUrl == null && hostSelection?.PublicOrigin != null)
            {
                var url = RenderingHostPublishedUrl.Of(hostSelection, page.Stub.Reference, key => _fieldValue(page.Stub.Reference, key), resolution.Warnings);
                if (url != null)
                {
                    resolution.PublishedUrl = url;
                    resolution.Selection ??= new PublicSiteSelection { Name = hostSelection.Name, Origin = hostSelection.PublicOrigin, SiteName = siteMatch.Site?.Name, Source = "rendering-host" };
                }
            }
        }
        var siteEntry = siteMatch.Site;
        var site = new AnalyticsSiteConfig
        {
            Store = page.StoreId,
            SiteName = siteEntry?.Name ?? resolution.Selection?.SiteName ?? resolution.Selection?.Name,
            Language = page.Locale,
            SiteLanguages = siteEntry?.Languages ?? new List<string>(),
            RootPath = siteEntry?.RootPath,
            RootItemId = siteEntry?.RootItemId,
            Origin = resolution.Selection?.Origin,
            Route = string.IsNullOrWhiteSpace(hostSelection?.Route) ? null : hostSelection.Route
        };
        site.Warnings.AddRange(resolution.Warnings);
        if (siteEntry != null)
        {
            site.StartPath = StartPathOf(siteEntry);
            // Candidate roots are trimmed, blanks dropped and duplicates removed
            // case-insensitively, then sorted longest first for ResolvePathAsync.
            site.UrlRoots = new[] { resolution.Selection?.RootPath, site.StartPath, siteEntry.RootPath }
                .Where(root => !string.IsNullOrWhiteSpace(root)).Select(root => root.TrimEnd('/')).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(root => root.Length).ToList();
        }
        // Only settings entries that map this store and carry at least one analytics id are
        // considered; no mapping is sought when no site matched.
        var mapping = siteEntry == null ? null : PublicSiteMatcher.SelectMapping(_store.GetEntries().Where(entry => PublicSiteStores.Maps(entry, page.StoreId) && (!string.IsNullOrWhiteSpace(entry.Analytics?.Ga4PropertyId) || !string.IsNullOrWhiteSpace(entry.Analytics?.SearchConsoleProperty) || !string.IsNullOrWhiteSpace(entry.Analytics?.ClarityProjectId))), siteEntry, page.Stub.Place, page.Locale);
        site.Ga4PropertyId = mapping?.Analytics.Ga4PropertyId;
        site.Ga4StreamId = mapping?.Analytics.Ga4StreamId;
        site.SearchConsoleProperty = mapping?.Analytics.SearchConsoleProperty;
        site.ClarityProjectId = mapping?.Analytics.ClarityProjectId;
        // A configured GA4 host name wins; otherwise the host of the site origin is used, or null
        // when the origin is not an absolute URL.
        site.Ga4HostName = !string.IsNullOrWhiteSpace(mapping?.Analytics.Ga4HostName) ? mapping.Analytics.Ga4HostName : Uri.TryCreate(site.Origin ?? "", UriKind.Absolute, out var originUri) ? originUri.Host : null;
        // With a mapping this reads "<id without dashes>:<revision>:<credential revision>";
        // without one it is "-::<credential revision>". The value is part of the route index
        // signature, so a settings change forces a rebuild.
        site.SettingsRevision = (mapping?.Id.ToString("N") ?? "-") + ":" + mapping?.Revision + ":" + _credentialSettings.GetRevision();
        return new()
        {
            Site = site,
            Store = page.StoreId,
            ItemId = page.ItemId,
            ItemName = page.Stub.DisplayName ?? page.Stub.Name,
            ItemPath = page.Stub.Place,
            Language = page.Locale,
            PublishedUrl = resolution.PublishedUrl
        };
    }

    private async Task<IReadOnlyDictionary<string, ContentStub>> RouteIndexAsync(AnalyticsSiteConfig site, CancellationToken cancellationToken)
    {
        var signature = string.Join("|", site.Store, site.RootPath, site.Language, site.Route, site.SettingsRevision);
        // A cached index is reused only while younger than IndexTtl.
        if (RouteIndexes.TryGetValue(signature, out var exact) && DateTime.UtcNow - exact.BuiltAt < IndexTtl) return exact.Paths;
        ContractRow rootRow;
        using (SystemContentScope.Enter())
            rootRow = site.RootItemId is { } rootId
                ? ContractRowReads.Describe(site.Store, rootId, site.Language)
                : string.IsNullOrWhiteSpace(site.RootPath ?? site.StartPath)
                    ? null
                    : ContractPublishReads.Resolve(site.Store, site.RootPath ?? site.StartPath, site.Language) is { } rootResolved
                        ? ContractRowReads.Describe(site.Store, rootResolved.ItemId, site.Language)
                        : null;
        // Nothing is cached when no root can be found, so the next call tries again.
        if (rootRow?.Stub == null) return null;
        ContentSubtreeRead indexedSubtree;
        using (SystemContentScope.Enter())
            indexedSubtree = await ContractPublishReads.SubtreeAsync(rootRow.Stub.Reference, MaxIndexedPages, cancellationToken).ConfigureAwait(false);
        var stubs = new List<ContentStub>();
        // The root is added first; because the first stub for a path is kept, the root wins any
        // duplicate route.
        if (rootRow?.Stub != null) stubs.Add(rootRow.Stub);
        if (indexedSubtree?.Rows != null) stubs.AddRange(indexedSubtree.Rows.Where(row => row != null));
        var paths = new Dictionary<string, ContentStub>(StringComparer.OrdinalIgnoreCase);
        using (SystemContentScope.Enter())
            foreach (var stub in stubs)
            {
                var route = RenderingHostRoute.Expand(site.Route, stub.Reference.Locale ?? site.Language, field => _fieldValue(stub.Reference, field));
                // Items whose route template needs a field they lack are left out of the index.
                if (route.Missing != null) continue;
                // Same normalisation as ResolvePathAsync: "news//a%20b/" becomes "/news/a b", and
                // lookups ignore case.
                var path = "/" + string.Join("/", (route.Path ?? "").Split(['/'], StringSplitOptions.RemoveEmptyEntries).Select(segment => { try { return Uri.UnescapeDataString(segment); } catch { return segment; } }));
                if (!paths.ContainsKey(path)) paths[path] = stub;
            }
        // Concurrent builds for one signature may both run; the last write is the one stored.
        RouteIndexes[signature] = (DateTime.UtcNow, paths);
        return paths;
    }
}
