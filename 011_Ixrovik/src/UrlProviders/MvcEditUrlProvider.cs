/*
 * Accepts every page descriptor and adds no query parameters of its own, while setting
 * RequiresDatabaseMapping to true for the base provider to act on.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using System.Collections.Specialized;
using Ixrovik.Sites;
using Ixrovik.Operations;

namespace Ixrovik.UrlProviders
{
    public class MvcEditUrlProvider : BaseEditUrlProvider
    {
        protected override bool RequiresDatabaseMapping => true;

        public override bool CanHandle(ContentItemDescriptor pageItem)
        {
            return true;
        }

        protected override void AddProviderSpecificParameters(
            NameValueCollection queryParams, 
            ContentItemDescriptor pageItem, 
            string mode, 
            string site)
        {
        }
    }
}
