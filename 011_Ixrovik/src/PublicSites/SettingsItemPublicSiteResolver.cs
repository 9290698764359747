using Ixrovik.Content;

namespace Ixrovik.PublicSites
{
    /// <summary>
    /// Consumes curated publication rows from the settings catalogue.
    /// </summary>
    public class SettingsItemPublicSiteResolver : IPublicSiteResolver
    {
        private readonly IPublicSiteSettingsStore _store;

        /// <summary>The resolver source this ranks as (settings-item mapping).</summary>
        public string Source => "public-site-settings-item";

        /// <summary>Wires the resolver to the settings-item site store.</summary>
        public SettingsItemPublicSiteResolver(IPublicSiteSettingsStore store)
        {
            _store = store;
        }

        /// <summary>Selects the most specific settings-item mapping containing the candidate.</summary>
        public PublicSiteResolverResult TryResolve(ContentItemDescriptor pageItem, PublicSiteMatch match)
            => RegistryPublicSiteResolver.Resolve(_store.GetEntries(), match, Source, pageItem?.StoreId);
    }
}
