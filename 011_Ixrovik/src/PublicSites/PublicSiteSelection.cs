/*
 * Holds plain result shapes for public-site resolution and adds one extension method. That method
 * lets callers resolve from a ContractRow page by turning it into a descriptor with
 * PageDescriptors.Of and passing it on with the site name and mode.
 */
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.PublicSites
{
    public class PublicSiteSelection
    {
        public string Name { get; set; }
        public string Origin { get; set; }
        public string Source { get; set; }
        public string SiteName { get; set; }
        public string RootPath { get; set; }
        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<string> Languages { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public class PublicSiteResolution
    {
        public string PublishedUrl { get; set; }
        public PublicSiteSelection Selection { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public class PublicSiteResolverResult
    {
        public string Source { get; set; }
        public PublicSiteSelection Selection { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    // Descriptor selection: resolve a page's published site through the
    // selection service on the page's own item, with the given mode.
    public static class PublicSiteSelectionRows
    {
        /// <summary>
        /// Adds no logic of its own: the result, including any warnings, is whatever the service
        /// returns for the page's descriptor.
        /// </summary>
        public static PublicSiteResolution Resolve(
            this IPublicSiteSelectionService service,
            ContractRow page,
            string siteName,
            SiteSelectionMode mode)
        {
            return service.Resolve(PageDescriptors.Of(page), siteName, mode);
        }
    }
}
