/*
 * Holds the result of resolving a page: the page item paired with a site context, both replaceable
 * after construction.
 */
using Sitecore.Data.Items;
using Sitecore.Sites;

namespace Ixrovik
{
    public class ResolvedPage
    {
        public ResolvedPage(SiteContext site, Item page)
        {
            this.PageItem = page;
            this.Site = site;
        }
        public Item PageItem { get; set; }
        public SiteContext Site { get; set; }
    }
}
