using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.UrlProviders
{
    /// A named rendering host — one instance of the application that serves site pages for
    /// editing.
    public class RenderingHostEntry
    {
        public string Name { get; set; }

        /// The absolute base URL of the host — taken from the connection-string value.
        public string Url { get; set; }

        /// <summary>
        /// Direct uses Url as is; any other mode goes through the proxy address when a request is
        /// present.
        /// </summary>
        public RenderingHostMode Mode { get; set; }

        /// The key of the item this entry was loaded from.
        public string SourcePath { get; set; }

        /// The remote editor secret some hosts require — the full header value in the host's own format.
        public string EditorSecret { get; set; }

        /// True when the host uses the preview HTML ticket flow.
        public bool PreviewTicket { get; set; }

        /// Optional per-host editor-authentication key for the preview ticket.
        public string PreviewKey { get; set; }

        /// The browser-proxy target override. NOT the host's address — that is Url.
        public string Origin { get; set; }

        /// Persistence key suffix for the host's configuration; empty string is valid.
        public string ConfigurationKey { get; set; }

        /// The rendering host's route pattern — the request path it answers for a page, with
        /// `{language}`, `{slug}` and `{page-relative-path}` tokens.
        public string Route { get; set; }

        /// The public origin the rendering host answers at — how a page it renders is reachable from
        /// outside, which is distinct from the origin Ixrovik itself answers at.
        public string PublicOrigin { get; set; }

        /// The site names this instance serves. Empty means the instance states no site scope.
        public IReadOnlyList<string> Sites { get; set; } = new List<string>();

        /// The preview-site stores it can resolve a page from.
        public IReadOnlyList<string> PreviewStores { get; set; } = new List<string>();

        /// The content types it carries routes for.
        public IReadOnlyList<string> Types { get; set; } = new List<string>();
    }
}
