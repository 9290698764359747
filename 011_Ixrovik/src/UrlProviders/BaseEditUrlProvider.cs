/*
 * Builds the edit URL for a page: it picks an editing host, builds a base path and a query string,
 * expands an optional route, and then returns either an absolute URL or only the path and query.
 * BuildEditUrl relies on ResolveBaseUrl, which caches each result in HttpContext.Items under a key
 * built by CacheKeyOf from store, item, locale and site. GetCachedSelection and SelectionFor read
 * that same key, so inside a request they only see a selection after a URL build for that page and
 * site has run. Subclasses supply CanHandle and their own parameters. Those run after the common
 * ones and can overwrite them, while route query values only fill keys that are still empty.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Hosting;
using Ixrovik.Operations;

namespace Ixrovik.UrlProviders
{
    public abstract class BaseEditUrlProvider : IEditUrlProvider
    {
        /// <summary>
        /// Per-request cached result. HasExplicitHost is true only when a selection supplied the
        /// base URL; otherwise the base is the current request URL.
        /// </summary>
        private class ResolvedBaseUrl
        {
            public Uri BaseUrl { get; set; }
            public EditingHostSelection Selection { get; set; }
            public bool HasExplicitHost { get; set; }
        }

        /// <summary>
        /// Prefix for the HttpContext.Items keys, so these entries stay apart from other
        /// per-request items.
        /// </summary>
        private const string RequestCachePrefix = "Ixrovik.EditingHostSelection.";

        public abstract bool CanHandle(ContentItemDescriptor pageItem);

        protected abstract void AddProviderSpecificParameters(NameValueCollection queryParams, ContentItemDescriptor pageItem, string mode, string site);

        /// <summary>
        /// When true, BuildEditUrl throws for an item with no native database name unless a
        /// page-rendering host was selected.
        /// </summary>
        protected virtual bool RequiresDatabaseMapping => false;

        public virtual string BuildEditUrl(ContentItemDescriptor pageItem, string mode, string site = null)
        {
            // Resolves first, because the refusal check below and the route step both need the
            // selection.
            var resolved = ResolveBaseUrl(pageItem, site);
            if (RefusesUnmappedStore(RequiresDatabaseMapping, ResolveNativeDatabase(pageItem), resolved.Selection))
                throw new NotSupportedException("This renderer requires an explicitly mapped content store. Configure a provider-specific rendering host for this store.");
            var urlBuilder = CreateUrlBuilder(resolved.BaseUrl, pageItem, mode, site, resolved.HasExplicitHost);

            // ParseQueryString on an empty string returns a writable collection whose ToString
            // produces a URL-encoded query.
            var queryParams = HttpUtility.ParseQueryString(string.Empty);

            AddCommonParameters(queryParams, pageItem, mode, site);
            AddProviderSpecificParameters(queryParams, pageItem, mode, site);
            // Runs after both parameter steps, so a value those steps set wins over a route query
            // value with the same key.
            ApplyRoute(urlBuilder, queryParams, pageItem, resolved.Selection?.Route);

            urlBuilder.Query = queryParams.ToString();

            // The result is a full URL or only path plus query, as decided by HasExplicitHost, the
            // same-origin setting and whether the base matches the current request origin.
            return ShouldEmitAbsoluteUrl(resolved) ? urlBuilder.Uri.ToString() : urlBuilder.Uri.PathAndQuery;
        }

        /// <summary>
        /// Does nothing for a blank route or a null page. Otherwise it expands the route against
        /// the page's language and field values and throws when a named field has no value. The
        /// route path is joined to the base path with exactly one slash: "/app/" plus "/products/x"
        /// gives "/app/products/x".
        /// </summary>
        internal static void ApplyRoute(UriBuilder finalUrl, NameValueCollection queryParams, ContentItemDescriptor pageItem, string route)
        {
            if (string.IsNullOrWhiteSpace(route) || pageItem == null)
                return;

            var page = EditingHostResolverUtilities.ReferenceOf(pageItem);
            var expansion = RenderingHostRoute.Expand(route, pageItem.LanguageName, key => PageFieldValue(page, key));
            if (expansion.Missing != null)
                throw new NotSupportedException(
                    $"rendering-host-route-unresolved: the page has no value for '{expansion.Missing}', which the rendering host's route '{route}' names.");

            finalUrl.Path = finalUrl.Path.TrimEnd('/') + "/" + expansion.Path.TrimStart('/');
            // Route query pairs only fill keys not already set by the common or provider-specific
            // parameters.
            foreach (var pair in expansion.Query)
                if (queryParams[pair.Key] == null)
                    queryParams[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Snapshots, for a page, the field id of every field the route names; a field the page lacks snapshots <c>null</c>.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string, Guid?> RouteFieldsOf(Operations.ContractRow page, string route)
        {
            // Keys are compared ordinally, so they are case-sensitive, and the result is empty for
            // a null page or a route that names no fields.
            var fields = new System.Collections.Generic.Dictionary<string, Guid?>(StringComparer.Ordinal);
            var keys = RenderingHostRoute.FieldKeys(route);
            if (page == null || keys.Count == 0)
                return fields;

            // Builds the reference against the current version of the row's store, item and
            // locale.
            var reference = new ContentRef(page.StoreId, page.ItemId, page.Locale, VersionSelector.Current);
            foreach (var key in keys)
                fields[key] = PageField(reference, key)?.FieldId;

            return fields;
        }

        internal static string PageFieldValue(ContentRef page, string key) =>
            PageField(page, key)?.CanonicalValue;

        /// <summary>
        /// Any exception during the store lookup becomes null, so a failed lookup looks the same as
        /// a missing field; in ApplyRoute that leads to the unresolved-route exception.
        /// </summary>
        private static Content.Contracts.FieldValue PageField(ContentRef page, string key)
        {
            if (page == null)
                return null;

            try
            {
                return Operations.ContractGatedReads.Stores?.Resolve(page.StoreId)?.Browse?.FieldValueOf(page, key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves with no item and no site, so it uses the cache key whose parts are all
        /// "(none)".
        /// </summary>
        protected virtual Uri GetBaseUrl() => ResolveBaseUrl(null, null).BaseUrl;

        /// <summary>
        /// Only reads the cache and never resolves. It returns null with no HttpContext or when no
        /// URL build has cached this page and site in the current request.
        /// </summary>
        public static EditingHostSelection GetCachedSelection(Operations.ContractRow page, string site)
        {
            var cacheKey = page == null
                ? CacheKeyOf(null, null, null, site)
                : CacheKeyOf(page.StoreId, page.ItemId, page.Locale, site);
            return (HttpContext.Current?.Items[cacheKey] as ResolvedBaseUrl)?.Selection;
        }

        /// <summary>
        /// Inside a request it uses the cache only; outside one it resolves directly and caches
        /// nothing.
        /// </summary>
        public static EditingHostSelection SelectionFor(Operations.ContractRow page, string site)
        {
            if (HttpContext.Current != null)
                return GetCachedSelection(page, site);

            return page == null ? null : ResolveEditingHostSelection(PageDescriptors.Of(page), site);
        }

        protected virtual UriBuilder CreateUrlBuilder(Uri baseUrl, ContentItemDescriptor pageItem, string mode, string site) =>
            CreateUrlBuilder(baseUrl, pageItem, mode, site, true);

        protected virtual UriBuilder CreateUrlBuilder(Uri baseUrl, ContentItemDescriptor pageItem, string mode, string site, bool preserveBasePath)
        {
            var basePath = preserveBasePath && !string.IsNullOrWhiteSpace(baseUrl.AbsolutePath)
                ? baseUrl.AbsolutePath.TrimEnd('/') + "/"
                : "/";

            return new UriBuilder(baseUrl.Scheme, baseUrl.Host, baseUrl.Port, basePath)
            {
                Query = string.Empty
            };
        }

        /// <summary>
        /// Each assignment replaces any earlier value for the key. Item id, language, version and
        /// mode are written under both naming schemes. sc_database and nativeid are added only when
        /// they have a non-blank value.
        /// </summary>
        protected virtual void AddCommonParameters(NameValueCollection queryParams, ContentItemDescriptor pageItem, string mode, string site)

        {
            // Sitecore-style compatibility names used by downstream rendering hosts.
            queryParams["sc_itemid"] = pageItem.Id.ToString();
            queryParams["sc_lang"] = pageItem.LanguageName;
            queryParams["sc_version"] = pageItem.Version.ToString();
            queryParams["sc_mode"] = mode;
            queryParams["store"] = pageItem.StoreId;

            var nativeDatabase = ResolveNativeDatabase(pageItem);
            if (!string.IsNullOrWhiteSpace(nativeDatabase))
                queryParams["sc_database"] = nativeDatabase;

            // Generic names for non-Sitecore rendering hosts
            queryParams["itemid"] = pageItem.Id.ToString();
            if (!string.IsNullOrWhiteSpace(pageItem.NativeId))
                queryParams["nativeid"] = pageItem.NativeId;
            queryParams["lang"] = pageItem.LanguageName;
            queryParams["version"] = pageItem.Version.ToString();
            queryParams["mode"] = mode;

            queryParams["ixrovik"] = "1";
        }

        /// <summary>
        /// Returns null when no service provider or no IRenderDatabaseNameResolver is registered.
        /// </summary>
        private static string ResolveNativeDatabase(ContentItemDescriptor pageItem)
        {
            var provider = ServiceLocator.ServiceProvider;
            return provider?.GetService<IRenderDatabaseNameResolver>()?.Resolve(pageItem);
        }

        /// <summary>True when no physical database can be named for the item AND no designated page-rendering host governs the edit.</summary>
        internal static bool RefusesUnmappedStore(bool requiresDatabaseMapping, string nativeDatabase, EditingHostSelection selection) =>
            requiresDatabaseMapping && string.IsNullOrWhiteSpace(nativeDatabase) && !IsPageRenderingHost(selection);

        /// <summary>True when a selection names a host that can query the item's own rows — a page-rendering host.</summary>
        internal static bool IsPageRenderingHost(EditingHostSelection selection) =>
            selection != null
            && !string.IsNullOrWhiteSpace(selection.ApplicationUrl)
            && !string.Equals(selection.Source, "global-setting", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(selection.Source, "environment", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A cache hit returns early and skips logging. With no HttpContext there is no cache and
        /// each call resolves again, and a null selection then makes GetCurrentRequestUrl throw.
        /// </summary>
        private static ResolvedBaseUrl ResolveBaseUrl(ContentItemDescriptor pageItem, string site)
        {
            var cacheKey = BuildCacheKey(pageItem, site);

            var cache = HttpContext.Current?.Items;
            if (cache != null && cache[cacheKey] is ResolvedBaseUrl cached)
                return cached;

            var selection = ResolveEditingHostSelection(pageItem, site);
            // A selection's ApplicationUrl must be an absolute URI, or the Uri constructor throws.
            var resolved = selection == null
                ? new ResolvedBaseUrl { BaseUrl = GetCurrentRequestUrl(), Selection = null, HasExplicitHost = false }
                : new ResolvedBaseUrl { BaseUrl = new Uri(selection.ApplicationUrl, UriKind.Absolute), Selection = selection, HasExplicitHost = true };

            LogResolution(site, selection);
            if (cache != null)
                cache[cacheKey] = resolved;

            return resolved;
        }

        /// <summary>
        /// A registered IEditingHostSelectionService takes priority. Otherwise every registered
        /// IEditingHostResolver is passed to the static resolver, and with no service provider the
        /// list is empty.
        /// </summary>
        private static EditingHostSelection ResolveEditingHostSelection(ContentItemDescriptor pageItem, string site)
        {
            var page = EditingHostResolverUtilities.ReferenceOf(pageItem);
            var place = pageItem?.Path;
            var selectionService = ServiceLocator.ServiceProvider?.GetService<IEditingHostSelectionService>();
            if (selectionService != null)
                return selectionService.TryResolve(page, place, site);

            // No registered service: resolve directly over the registered resolvers.
            var resolvers = ServiceLocator.ServiceProvider?.GetServices<IEditingHostResolver>() ?? Enumerable.Empty<IEditingHostResolver>();
            return EditingHostSelectionService.Resolve(page, place, site, resolvers, GetTraceLog());
        }

        /// <summary>
        /// Same-host test compares scheme, host and port; the decision itself honours the Ixrovik.SameOriginEditing setting.
        /// </summary>
        private static bool ShouldEmitAbsoluteUrl(ResolvedBaseUrl resolvedBase)
        {
            // With no current request, sameHost is false.
            var current = GetCurrentRequestUrlOrNull();
            var sameHost = current != null && SameOrigin(resolvedBase.BaseUrl, current);
            var sameOriginEditing = HostSettings.GetBoolSetting("Ixrovik.SameOriginEditing", false);
            return SameOriginEditingDecision.ShouldEmitAbsoluteUrl(resolvedBase.HasExplicitHost, sameOriginEditing, sameHost);
        }

        private static bool SameOrigin(Uri left, Uri right)
        {
            if (left == null || right == null)
                return false;

            return string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
                   && left.Port == right.Port;
        }

        private static Uri GetCurrentRequestUrl()
        {
            var current = GetCurrentRequestUrlOrNull();
            if (current == null)
                throw new InvalidOperationException("No HTTP context available for URL building");
            return current;
        }

        private static Uri GetCurrentRequestUrlOrNull()
        {
            return HttpContext.Current?.Request.Url;
        }

        private static string BuildCacheKey(ContentItemDescriptor pageItem, string site)
        {
            return CacheKeyOf(pageItem?.StoreId, pageItem?.Id, pageItem?.LanguageName, site);
        }

        /// <summary>
        /// Null parts become "(none)", and the item id is written as 32 upper-case hex digits.
        /// Store "master", item id and locale "en" with no site give
        /// "Ixrovik.EditingHostSelection.master:&lt;HEX&gt;:en:(none)". BuildCacheKey and
        /// GetCachedSelection both go through this method, so their keys match.
        /// </summary>
        internal static string CacheKeyOf(string storeId, Guid? itemId, string locale, string site)
        {
            var store = storeId ?? "(none)";
            var item = itemId.HasValue ? itemId.Value.ToString("N").ToUpperInvariant() : "(none)";
            var language = locale ?? "(none)";
            return RequestCachePrefix + store + ":" + item + ":" + language + ":" + (site ?? "(none)");
        }

        /// <summary>
        /// A missing selection and the global setting are logged at Info, and other sources at
        /// Debug; nothing is logged when no ITraceLog is registered.
        /// </summary>
        private static void LogResolution(string site, EditingHostSelection selection)
        {
            var traceLog = GetTraceLog();
            if (traceLog == null)
                return;

            if (selection == null)
            {
                traceLog.Info<BaseEditUrlProvider>("No editing host resolved for site '" + (site ?? "(unknown)") + "'; using current request origin.");
            }
            else if (string.Equals(selection.Source, "global-setting", StringComparison.OrdinalIgnoreCase))
            {
                traceLog.Info<BaseEditUrlProvider>("No store-native editing host resolved for site '" + (site ?? "(unknown)") + "'; using Ixrovik.RenderingHostUrl.");
            }
            else
            {
                traceLog.Debug<BaseEditUrlProvider>($"Resolved editing host '{selection.Name ?? "(unnamed)"}' from '{selection.Source}' for site '{site ?? "(unknown)"}'.");
            }
        }

        private static ITraceLog GetTraceLog()
        {
            var provider = ServiceLocator.ServiceProvider;
            return provider?.GetService<ITraceLog>();
        }
    }
}
