/*
 * Builds a relative edit URL for a Sitecore item: the current request supplies scheme, host and
 * port, and query parameters are added in two steps. BuildEditUrl is a fixed pipeline; subclasses
 * decide which items they handle and add their own parameters after the common ones.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using Ixrovik.UrlProviders;
using Sitecore.Data.Items;

namespace Ixrovik.UrlProviders
{
    public abstract class BaseEditUrlProvider : IEditUrlProvider
    {
        public abstract bool CanHandle(Item pageItem);

        /// <summary>
        /// Provider parameters are added after the common ones, so a subclass that sets the same
        /// key replaces the common value. Only PathAndQuery is returned, so the host is dropped,
        /// giving a result like "/?sc_itemid=...&amp;sc_lang=en&amp;sc_version=1&amp;...".
        /// </summary>
        public virtual string BuildEditUrl(Item pageItem, string mode, string site = null)
        {
            var baseUrl = GetBaseUrl();
            var uriBuilder = CreateUrlBuilder(baseUrl, pageItem, mode, site);
            // ParseQueryString on an empty string gives an empty collection whose ToString
            // URL-encodes the values.
            var queryParams = HttpUtility.ParseQueryString(string.Empty);

            AddCommonParameters(queryParams, pageItem, mode, site);
            AddProviderSpecificParameters(queryParams, pageItem, mode, site);

            uriBuilder.Query = queryParams.ToString();
            return uriBuilder.Uri.PathAndQuery;
        }

        protected virtual Uri GetBaseUrl()
        {
            var context = HttpContext.Current;
            // Throws when there is no current HTTP request, for example on a background thread.
            return context?.Request.Url ?? throw new InvalidOperationException("No HTTP context available for URL building");
        }

        protected virtual UriBuilder CreateUrlBuilder(Uri baseUrl, Item pageItem, string mode, string site)
        {
            // Keeps only scheme, host and port from the request, with path "/". The item, mode and
            // site are ignored here but passed in for overrides.
            return new UriBuilder(baseUrl.Scheme, baseUrl.Host, baseUrl.Port, "/")
            {
                Query = string.Empty
            };
        }

        protected virtual void AddCommonParameters(NameValueCollection queryParams, Item pageItem, string mode, string site)
        {
            // The mode is passed through unchanged, and the database is always "master", whatever
            // database the item came from.
            queryParams["sc_itemid"] = pageItem.ID.Guid.ToString();
            queryParams["sc_lang"] = pageItem.Language.Name;
            queryParams["sc_version"] = pageItem.Version.ToString();
            queryParams["sc_mode"] = mode;
            queryParams["sc_database"] = "master";
            queryParams["ixrovik"] = "1";
        }

        protected abstract void AddProviderSpecificParameters(NameValueCollection queryParams, Item pageItem, string mode, string site);
    }
}
