using System.Collections.Generic;
using Ixrovik.Content.Contracts;

namespace Ixrovik.UrlProviders
{
    /// <summary>
    /// Result of host resolution; Source is the label the selection service ranks by.
    /// </summary>
    public class EditingHostSelection
    {
        public string Name { get; set; }

        public string ApplicationUrl { get; set; }

        public string EndpointUrl { get; set; }

        public string ConfigurationUrl { get; set; }

        public string Source { get; set; }

        /// Route pattern of the rendering host, when its mapping item states one -- the
        /// request path it treats as its own, with {language}, {slug} and {page-relative-path} tokens.
        public string Route { get; set; }

        /// The public origin the rendering host answers at -- how a page it renders is reachable, distinct from
        /// the origin Ixrovik itself answers at. States the origin and nothing else.
        public string PublicOrigin { get; set; }

        /// <summary>
        /// Never null on construction, so callers can add warnings without checking.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
