using System.Collections.Specialized;
using Ixrovik.UrlProviders;
using Sitecore.Data.Items;

namespace Ixrovik.UrlProviders
{
    /// <summary>
    /// Accepts every item and adds nothing beyond the common edit URL parameters.
    /// </summary>
    public class MvcEditUrlProvider : BaseEditUrlProvider
    {
        public override bool CanHandle(Item pageItem)
        {
            return true;
        }

        protected override void AddProviderSpecificParameters(NameValueCollection queryParams, Item pageItem, string mode, string site)
        {
        }
    }
}
