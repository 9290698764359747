/*
 * Produces an edit URL for a page by handing its descriptor to the last injected edit-URL provider
 * whose CanHandle accepts it. A null page, a null provider list or no accepting provider each give
 * null.
 */
using System.Linq;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Sites;
using Ixrovik.Operations;

namespace Ixrovik.UrlProviders
{
    public class EditUrlService
    {
        private readonly IEnumerable<IEditUrlProvider> _editUrlProviders;

        public EditUrlService(IEnumerable<IEditUrlProvider> editUrlProviders)
        {
            _editUrlProviders = editUrlProviders;
        }

        public string BuildEditUrl(ContractRow page, string mode, string? site = null)
        {
            return page == null ? null : BuildEditUrl(PageDescriptors.Of(page), mode, site);
        }

        public string BuildEditUrl(ContentItemDescriptor pageItem, string mode, string? site = null)
        {
            return GetProviderForPageItem(pageItem)?.BuildEditUrl(pageItem, mode, site);
        }

        private IEditUrlProvider GetProviderForPageItem(ContentItemDescriptor pageItem)
        {
            // LastOrDefault means that when several providers accept the same item, the one
            // enumerated latest wins; with [A, B] both accepting, B builds the URL.
            return _editUrlProviders?.Where(
                    provider => provider.CanHandle(pageItem))
                .LastOrDefault();
        }
    }
}
