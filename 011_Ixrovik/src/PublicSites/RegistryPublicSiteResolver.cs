using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Selects the most specific connection-string mapping that contains the item.
    /// </summary>
    public class RegistryPublicSiteResolver : IPublicSiteResolver
    {
        private readonly IPublicSiteRegistry _registry;

        /// <summary>The resolver source this ranks as (connection-string mapping).</summary>
        public string Source => "public-site-connection-string";

        /// <summary>Wires the resolver to the connection-string site registry.</summary>
        public RegistryPublicSiteResolver(IPublicSiteRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// The item-aware entry point: resolves among the registry's mappings bound to the
        /// page's store.
        /// </summary>
        public PublicSiteResolverResult TryResolve(ContentItemDescriptor pageItem, PublicSiteMatch match)
            => Resolve(_registry.GetEntries(), match, Source, pageItem?.StoreId);

        internal static PublicSiteResolverResult Resolve(
            IEnumerable<PublicSiteEntry> entries,
            PublicSiteMatch match,
            string source,
            string store = null)
        {
            var result = new PublicSiteResolverResult { Source = source };

            // Only configurations bound to the page's store; a page without a store
            // considers every configuration.
            List<PublicSiteEntry> candidates = entries
                .Where(entry => store == null || PublicSiteStores.Maps(entry, store))
                .ToList();

            foreach (PublicSiteEntry candidate in candidates)
            {
                // Warnings from every candidate in the store are reported, including unusable ones
                // and ones that are not selected.
                result.Warnings.AddRange(candidate.Warnings);
                // A mapping with no site name is not checked, and an unknown site name is only a
                // warning, not an exclusion.
                if (!string.IsNullOrEmpty(candidate.SiteName) && !match.IsKnownSite(candidate.SiteName))
                {
                    result.Warnings.Add(
                        $"Mapping '{candidate.Name}' names unknown site '{candidate.SiteName}'; no site definition with that name is registered.");
                }
            }

            // Site, item path and language come from the match, so every resolver chooses among
            // the same inputs.
            PublicSiteEntry entry = PublicSiteMatcher.SelectMapping(candidates, match.Site, match.ItemPath, match.Language);

            if (entry != null)
            {
                result.Selection = new PublicSiteSelection
                {
                    Name = entry.Name,
                    Origin = entry.Origin,
                    Source = source,
                    // The matched site; the mapping's own root path takes precedence over
                    // the site's root path.
                    SiteName = match.Site.Name,
                    RootPath = entry.RootPath ?? match.Site.RootPath,
                    Languages = entry.Languages,
                };
            }

            return result;
        }
    }
}
