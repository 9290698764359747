using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Mcp.OAuth;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// The authenticated MCP caller: a grant, the user it carries authority of,
    /// and the scopes in effect at this moment.
    /// </summary>
    public sealed class McpPrincipal
    {
        public McpPrincipal(OAuthGrantRecord grant, OAuthTokenRecord token, IEnumerable<string> enabledScopes)
        {
            this.Grant = grant ?? throw new ArgumentNullException(nameof(grant));
            this.Token = token;
            // Scopes are fixed at construction; a scope disabled later only takes effect for
            // principals built afterwards.
            this.Scopes = McpScopes.Effective(grant.Scopes, enabledScopes);
        }

        public OAuthGrantRecord Grant { get; }
        public OAuthTokenRecord Token { get; }

        /// <summary>The grant's scopes intersected with those currently enabled.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Scopes { get; }
        public Guid GrantId => this.Grant.GrantId;
        public string UserName => this.Grant.UserName;
        public string ClientName => this.Grant.ClientName;
        public bool AskBeforeWrites => this.Grant.AskBeforeWrites;

        public bool HasScope(string scope)
        {
            return this.Scopes.Contains(scope, StringComparer.Ordinal);
        }

        /// <summary>
        /// Identifies the effective scope set of a connection, for the
        /// handler cache. A grant whose scope list is unchanged keeps its
        /// exposed surface; one whose effective scopes fell (the administrator
        /// disabled one underneath it) no longer matches its own handler, so
        /// the surface is rebuilt rather than served from the older narrower
        /// set forever.
        /// </summary>
        public string ScopeKey => string.Join(" ", this.Scopes) + (this.AskBeforeWrites ? "|ask" : string.Empty);
    }
}
