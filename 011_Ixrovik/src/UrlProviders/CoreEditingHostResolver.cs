/*
 * Picks the rendering host a site's pages are edited on by trying three sources in turn and
 * returning the first that gives a selection. The first source is an application-URL field on the
 * site's settings roots or their Site Grouping children. The second is a rendering host reference,
 * which is either an absolute URL or the name of a rendering host item in a store. The last is the
 * Ixrovik.RenderingHostUrl setting. Invalid values are logged as warnings and skipped. Each
 * selection is tagged with its source, and BaseEditUrlProvider treats "global-setting" as not
 * being a page-rendering host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Sites;

namespace Ixrovik.UrlProviders
{
    /// <summary>
    /// Resolves the rendering host a site's pages are edited on: from the site's settings roots and their
    /// Site Grouping children, from rendering host references, and finally from the host's own
    /// <c>Ixrovik.RenderingHostUrl</c> setting.
    /// </summary>
    public class CoreEditingHostResolver : IEditingHostResolver
    {
        /// <summary>
        /// Compared without regard to case, both for the settings root itself and for its children.
        /// </summary>
        private const string SiteGroupingRootName = "Site Grouping";

        private readonly ITraceLog _traceLog;

        public CoreEditingHostResolver(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public EditingHostSelection TryResolve(Content.Contracts.ContentRef page, string place, string siteName)
        {
            return ResolveDirectSettings(page, place, siteName)
                ?? ResolveRenderingHostReference(page, place, siteName)
                ?? ResolveGlobalSetting(siteName);
        }

        /// <summary>
        /// For each settings root, it first takes an item with an application-URL field value.
        /// Failing that, it takes the first Site Grouping child with one, where the child named
        /// after the site comes first. An item whose URL gives no selection is logged, and the next
        /// root is tried.
        /// </summary>
        private EditingHostSelection ResolveDirectSettings(Content.Contracts.ContentRef page, string place, string siteName)
        {
            var siteRoot = EditingHostResolverUtilities.GetSiteRootItem(page, place, siteName);
            if (siteRoot == null)
                return null;

            foreach (var settingsRoot in EditingHostResolverUtilities.GetSiteSettingsRoots(siteRoot))
            {
                var urlItem = EditingHostResolverUtilities.FindItemWithAnyFieldValue(
                                  settingsRoot,
                                  EditingHostResolverUtilities.ApplicationUrlFieldNames)
                              ?? GetSiteGroupingItems(settingsRoot, siteName)
                                  .FirstOrDefault(item =>
                                      !string.IsNullOrWhiteSpace(EditingHostResolverUtilities.GetFieldValue(item.Reference, EditingHostResolverUtilities.ApplicationUrlFieldNames)));
                var selection = EditingHostResolverUtilities.CreateSelectionFromFieldItem(urlItem, "direct-settings", urlItem?.Name);
                if (selection != null)
                    return selection;

                if (urlItem != null)
                    _traceLog?.Warn<CoreEditingHostResolver>($"Ignoring invalid rendering host application URL on '{urlItem.Place ?? urlItem.Name}' for site '{siteName ?? "(unknown)"}'.");
            }

            return null;
        }

        /// <summary>
        /// Candidates are collected in order: site properties, then for each settings root its
        /// reference-field item, then its Site Grouping children. They are then normalized and
        /// tried one by one until one gives a selection.
        /// </summary>
        private EditingHostSelection ResolveRenderingHostReference(Content.Contracts.ContentRef page, string place, string siteName)
        {
            var candidates = new List<string>();
            var site = EditingHostResolverUtilities.ResolveSiteContext(page, place, siteName);
            if (site != null)
            {
                foreach (var propertyName in RenderingHostReferenceLogic.ReferenceSitePropertyNames)
                    candidates.Add(site[propertyName]);
            }

            var siteRoot = EditingHostResolverUtilities.GetSiteRootItem(page, place, siteName);
            if (siteRoot != null)
            {
                foreach (var settingsRoot in EditingHostResolverUtilities.GetSiteSettingsRoots(siteRoot))
                {
                    var urlReference = EditingHostResolverUtilities.FindItemWithAnyFieldValue(
                        settingsRoot,
                        RenderingHostReferenceLogic.ReferenceFieldNames);
                    if (urlReference != null)
                        candidates.Add(EditingHostResolverUtilities.GetFieldValue(urlReference.Reference, RenderingHostReferenceLogic.ReferenceFieldNames));

                    foreach (var item in GetSiteGroupingItems(settingsRoot, siteName))
                        candidates.Add(EditingHostResolverUtilities.GetFieldValue(item.Reference, RenderingHostReferenceLogic.ReferenceFieldNames));
                }
            }

            string store = null;
            var hasResolvedStore = false;

            foreach (var candidate in RenderingHostReferenceLogic.NormalizeCandidates(candidates.ToArray()))
            {
                // A candidate that is already a valid application URL is used directly, without
                // any store lookup.
                if (EditingHostResolverUtilities.TryCreateApplicationUri(
                        candidate,
                        out var applicationUri))
                {
                    return new EditingHostSelection
                    {
                        Name = "RenderingHost:" + candidate,
                        ApplicationUrl = EditingHostResolverUtilities.NormalizeApplicationUrl(applicationUri),
                        Source = "rendering-host-reference"
                    };
                }

                // The store is looked up once, lazily, and only when some candidate is not itself
                // a URL.
                if (!hasResolvedStore)
                {
                    // The pages' own store first; failing that, the master store.
                    store = siteRoot?.Reference.StoreId ?? EditingHostResolverUtilities.MasterStoreId();
                    hasResolvedStore = true;
                }

                // With no store, every candidate that is not a URL is logged as unmatched and
                // skipped.
                var renderingHost = store == null
                    ? null
                    : EditingHostResolverUtilities.ResolveRenderingHostItem(store, candidate);
                if (renderingHost == null)
                {
                    _traceLog?.Warn<CoreEditingHostResolver>($"Rendering host reference '{candidate}' on site '{siteName ?? "(unknown)"}' does not match any item under the store's rendering hosts folder.");
                    continue;
                }

                var selection = EditingHostResolverUtilities.CreateSelectionFromRenderingHostItem(
                    renderingHost,
                    "rendering-host-reference");
                if (selection != null)
                    return selection;

                _traceLog?.Warn<CoreEditingHostResolver>($"Rendering host item '{renderingHost.Place ?? renderingHost.Name}' referenced by site '{siteName ?? "(unknown)"}' has no valid application URL.");
            }

            return null;
        }

        /// <summary>
        /// Returns null when the setting is blank, or when it is not a valid application URL, which
        /// is also logged.
        /// </summary>
        private EditingHostSelection ResolveGlobalSetting(string siteName)
        {
            var configuredRenderingHostUrl = Hosting.HostSettings.GetSetting("Ixrovik.RenderingHostUrl");
            if (string.IsNullOrWhiteSpace(configuredRenderingHostUrl))
                return null;

            if (!EditingHostResolverUtilities.TryCreateApplicationUri(configuredRenderingHostUrl, out var applicationUri))
            {
                _traceLog?.Warn<CoreEditingHostResolver>($"Ignoring invalid Ixrovik.RenderingHostUrl for site '{siteName ?? "(unknown)"}': '{configuredRenderingHostUrl}'.");
                return null;
            }

            return new EditingHostSelection
            {
                Name = "Ixrovik.RenderingHostUrl",
                ApplicationUrl = EditingHostResolverUtilities.NormalizeApplicationUrl(applicationUri),
                Source = "global-setting"
            };
        }

        /// <summary>
        /// Roots are the settings root itself when it is named Site Grouping, plus its children
        /// with that name. The candidates are those roots' children, without duplicates. The child
        /// named after the site is yielded first, then the rest in order: site "shop" with children
        /// [a, shop, b] yields shop, a, b.
        /// </summary>
        private static IEnumerable<Content.Contracts.ContentStub> GetSiteGroupingItems(Content.Contracts.ContentStub settingsRoot, string siteName)
        {
            if (settingsRoot == null)
                yield break;

            var roots = new List<Content.Contracts.ContentStub>();
            if (string.Equals(settingsRoot.Name, SiteGroupingRootName, StringComparison.OrdinalIgnoreCase))
                roots.Add(settingsRoot);

            roots.AddRange(EditingHostResolverUtilities.GetChildren(settingsRoot)
                .Where(item => string.Equals(item.Name, SiteGroupingRootName, StringComparison.OrdinalIgnoreCase)));

            var candidates = DistinctItems(roots
                    .SelectMany(EditingHostResolverUtilities.GetChildren))
                .ToList();

            if (!string.IsNullOrWhiteSpace(siteName))
            {
                var match = candidates.FirstOrDefault(item => string.Equals(item.Name, siteName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    yield return match;
            }

            foreach (var item in candidates.Where(item => string.IsNullOrWhiteSpace(siteName)
                                                          || !string.Equals(item.Name, siteName, StringComparison.OrdinalIgnoreCase)))
            {
                yield return item;
            }
        }

        /// <summary>
        /// Lazy. It skips nulls and keeps only the first item seen for each ItemId.
        /// </summary>
        private static IEnumerable<Content.Contracts.ContentStub> DistinctItems(IEnumerable<Content.Contracts.ContentStub> items)
        {
            var seen = new HashSet<Guid>();
            foreach (var item in items.Where(item => item != null))
            {
                if (seen.Add(item.Reference.ItemId))
                    yield return item;
            }
        }
    }
}
