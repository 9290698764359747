using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.UrlProviders;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Publishing over the host model. A page's path IS its rendering host's route, expanded.
    ///
    /// The site is used only to choose WHICH host renders this page when several do; it
    /// does not contribute to the path. A page with no host, or a host with no route,
    /// yields no local path at all.
    /// </summary>
    public sealed class RenderingHostRoutePublishedPathBuilder : IPublishedPathBuilder
    {
        private readonly IEditingHostSelectionService _hosts;
        private readonly Func<ContentRef, string, string> _fieldValue;

        /// <summary>Wires the builder over the normal rendering-host resolver.</summary>
        public RenderingHostRoutePublishedPathBuilder(IEditingHostSelectionService hosts)
            : this(hosts, BaseEditUrlProvider.PageFieldValue)
        {
        }

        /// <summary>Seam for tests: the field reader the route expansion asks through.</summary>
        internal RenderingHostRoutePublishedPathBuilder(
            IEditingHostSelectionService hosts,
            Func<ContentRef, string, string> fieldValue)
        {
            _hosts = hosts;
            _fieldValue = fieldValue ?? throw new ArgumentNullException(nameof(fieldValue));
        }

        /// <summary>Expands the page's host route, or yields no local path, with the reason added to the warnings.</summary>
        public string TryBuildPath(ContentItemDescriptor item, PublicSiteCandidate site, string mappingRootPath, List<string> warnings)
        {
            // A page without a reference gets no path, so no URL is built.
            ContentRef page = EditingHostResolverUtilities.ReferenceOf(item);
            if (page == null)
            {
                warnings?.Add("The page names no store, item and language, so its published path is unknown.");
                return null;
            }

            // Only the site name is passed, to choose between hosts. The mapping root is not used
            // in building the path.
            EditingHostSelection host = _hosts?.TryResolve(page, item.Path, site?.Name);
            if (host == null)
            {
                warnings?.Add("No rendering host renders this page, so its published path is unknown.");
                return null;
            }

            if (string.IsNullOrWhiteSpace(host.Route))
            {
                // Absent route: this page has no local path.
                warnings?.Add("The rendering host '" + host.Name + "' states no route, so the page's published path is unknown.");
                return null;
            }

            RenderingHostRoute.Expansion expanded = RenderingHostRoute.Expand(
                host.Route, page.Locale, key => _fieldValue(page, key));
            // One missing field aborts the whole path, rather than producing a path with a gap.
            if (expanded.Missing != null)
            {
                warnings?.Add("The page has no value for '" + expanded.Missing
                    + "', which the rendering host's route names, so its published path is unknown.");
                return null;
            }

            // The result always has exactly one leading slash. An empty expansion gives "/".
            return "/" + (expanded.Path ?? string.Empty).TrimStart('/');
        }

        /// <summary>The route of the page's rendering host, or null.</summary>
        public string RouteOf(ContentItemDescriptor item, string siteName)
        {
            ContentRef page = EditingHostResolverUtilities.ReferenceOf(item);
            // Returns null silently, without the warnings TryBuildPath gives.
            return page == null ? null : _hosts?.TryResolve(page, item.Path, siteName)?.Route;
        }

    }
}
