/*
 * Builds an editing-host selection from the rendering-host registry. An entry is found by the
 * page's type and surrounding site names, or failing that by the page's store. A direct entry
 * yields its own URL. A proxy entry yields a proxy URL built from the current request's authority,
 * or its own URL when there is no request. Every result carries Source "host-connection-string"
 * and copies the entry's Route and PublicOrigin.
 */
using System;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Sites;

namespace Ixrovik.UrlProviders
{
    /// Editing-host resolution from the rendering-host registry. Selection priority 95.
    ///
    /// The mode decides the URL: for a proxied host the host URL is rewritten to the Ixrovik proxy,
    /// `{requestBase}/ixrovik/proxy/{hostName}`; without a request context the direct host URL is used.
    public class RegistryEditingHostResolver : IEditingHostResolver
    {
        private readonly IRenderingHostRegistry _registry;
        private readonly ITraceLog _traceLog;
        private readonly IContentStores _stores;

        public RegistryEditingHostResolver(IRenderingHostRegistry registry, ITraceLog traceLog, IContentStores stores)
        {
            _registry = registry;
            _traceLog = traceLog;
            _stores = stores;
        }

        private IContentStores Stores()
        {
            // Store access goes through PersonReadRoute.InScope on every call rather than through
            // the injected instance directly.
            return PersonReadRoute.InScope(_stores);
        }

        public EditingHostSelection TryResolve(ContentRef page, string place, string siteName)
        {
            var siteContext = EditingHostResolverUtilities.ResolveSiteContext(page, place, siteName);

            // The host is looked up by the page's type and the site names around it, then by the page's store.
            var pageType = PageTypeKey(page);
            // The candidate names are the given site name, the resolved site's name and the place,
            // in that order; any of them may be null.
            var hostEntry = RenderingHostRegistry.FindForType(
                _registry, pageType, new[] { siteName, siteContext?.Name, place })
                            ?? RenderingHostRegistry.FindForStore(_registry, page?.StoreId, StoreIdOf);
            if (hostEntry == null)
            {
                return null;
            }

            if (hostEntry.Mode == RenderingHostMode.Direct)
            {
                return new EditingHostSelection
                {
                    Name = "ixrovik.host." + hostEntry.Name,
                    ApplicationUrl = hostEntry.Url,
                    Source = "host-connection-string",
                    Route = hostEntry.Route,
                    PublicOrigin = hostEntry.PublicOrigin
                };
            }

            // HttpContext.Current is null outside a web request, which sends proxy-mode entries to
            // the direct-URL fallback below.
            var requestUrl = HttpContext.Current?.Request?.Url;
            if (requestUrl == null)
            {
                _traceLog?.Info<RegistryEditingHostResolver>(
                    $"Rendering host '{hostEntry.Name}' is proxy-mode but there is no HTTP request context; " +
                    $"using the direct host URL for site '{siteName ?? "(unknown)"}'.");
                return new EditingHostSelection
                {
                    Name = "ixrovik.host." + hostEntry.Name,
                    ApplicationUrl = hostEntry.Url,
                    Source = "host-connection-string",
                    Route = hostEntry.Route,
                    PublicOrigin = hostEntry.PublicOrigin
                };
            }

            return new EditingHostSelection
            {
                Name = "ixrovik.host." + hostEntry.Name,
                ApplicationUrl = BuildProxyApplicationUrl(requestUrl, hostEntry.Name),
                Source = "host-connection-string",
                Route = hostEntry.Route,
                PublicOrigin = hostEntry.PublicOrigin
            };
        }

        private string PageTypeKey(ContentRef page)
        {
            if (page == null)
            {
                return null;
            }

            try
            {
                // A null anywhere in this chain, or any exception, gives a null type key, which is
                // still passed on to FindForType.
                return Stores()?.Resolve(page.StoreId)?.Browse?.Describe(page)?.Schema?.TypeKey;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string StoreIdOf(string name)
        {
            try
            {
                // Passed to FindForStore as its name-to-id lookup; a failing lookup yields null
                // instead of throwing.
                return Stores()?.StoreNamed(name)?.Id;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// The proxy-mode URL for a host: `{authority}/ixrovik/proxy/{hostName}`.
        public static string BuildProxyApplicationUrl(Uri requestUrl, string hostName)
        {
            return requestUrl.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/ixrovik/proxy/" + hostName;
        }
    }
}
