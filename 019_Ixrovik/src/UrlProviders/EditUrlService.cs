using System.Collections.Generic;
using System.Linq;
using Ixrovik.UrlProviders;
using Sitecore.Data.Items;

namespace Ixrovik.UrlProviders
{
    /// <summary>
    /// Picks an edit URL provider for an item and asks it to build the URL.
    /// </summary>
    public class EditUrlService
    {
        private readonly IEnumerable<IEditUrlProvider> _editUrlProviders;

        public EditUrlService(IEnumerable<IEditUrlProvider> editUrlProviders)
        {
            _editUrlProviders = editUrlProviders;
        }

        public string BuildEditUrl(Item pageItem, string mode, string site = null)
        {
            var provider = GetProviderForPageItem(pageItem);
            // Returns null when no provider accepts the item.
            return provider?.BuildEditUrl(pageItem, mode, site);
        }

        private IEditUrlProvider GetProviderForPageItem(Item pageItem)
        {
            // Every provider's CanHandle is called; the last one that accepts wins, so providers
            // later in the sequence take precedence. A null provider list gives null.
            return _editUrlProviders?.Where(provider => provider.CanHandle(pageItem)).LastOrDefault();
        }
    }
}
