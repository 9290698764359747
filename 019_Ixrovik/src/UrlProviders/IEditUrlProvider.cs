using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.UrlProviders
{
    /// <summary>
    /// Provider-pattern interface for item-specific edit URLs.
    /// </summary>
    public interface IEditUrlProvider
    {
        /// <summary>
        /// True when this provider has a specialised edit URL for the given item
        /// </summary>
        bool CanHandle(Item pageItem);
        
        /// <summary>
        /// Build the edit URL for the given item
        /// </summary>
        /// <param name="mode">The current mode</param>
        /// <param name="site">Optional context site name.</param>
        string BuildEditUrl(Item pageItem, string mode, string site = null);
    }
}
