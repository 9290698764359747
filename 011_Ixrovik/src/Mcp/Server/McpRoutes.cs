using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Mvc;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// MCP route registration for a repository that links Ixrovik.Editor: the Streamable HTTP
    /// endpoint and the same-origin account-authenticated management router (pair / revoke /
    /// status; the DevOps pattern of a controller method per <c>/ixrovik/mcp-access/{action}</c>
    /// action and every route constrained to its exact method). The transport route is open
    /// (GETs reject from the transport itself; bad tokens return 401 with OAuth
    /// <c>WWW-Authenticate</c> hints). The .well-known discovery paths live in
    /// <see cref="Ixrovik.Discovery.AgentDiscoveryRegistration.Register"/>.
    /// </summary>
    public static class McpRoutes
    {
        private static readonly string[] ServerNamespace = { "Ixrovik.Mcp.Server" };
        private static readonly string[] OAuthNamespace = { "Ixrovik.Mcp.OAuth" };

        public static void Register(RouteCollection routes)
        {
            // The transport endpoint accepts every verb here; the controller decides what each
            // verb gets.
            routes.MapRoute(
                "ixrovik.mcp",
                "ixrovik/mcp",
                new { controller = "Mcp", action = nameof(McpController.Index) },
                ServerNamespace);

            // The action segment is constrained by the controller's own declared HTTP methods, so
            // an action answers only on the method it was written for.
            routes.MapRoute(
                "ixrovik.mcp-access",
                "ixrovik/mcp-access/{action}",
                new { controller = "McpAccess" },
                new { action = new MvcActionHttpMethodConstraint(typeof(McpAccessController)) },
                ServerNamespace);

            // The OAuth authorization server (2025-11-25 flow): the consent surface and
            // the token endpoint, under the consenting account's own secure domain.
            routes.MapRoute(
                "ixrovik.oauth.authorize",
                "ixrovik/oauth/authorize",
                new { controller = "OAuthAuthorize", action = nameof(OAuthAuthorizeController.Authorize) },
                OAuthNamespace);

            routes.MapRoute(
                "ixrovik.oauth.authorize-decision",
                "ixrovik/oauth/authorize/decision",
                new { controller = "OAuthAuthorize", action = nameof(OAuthAuthorizeController.Decision) },
                OAuthNamespace);

            routes.MapRoute(
                "ixrovik.oauth.token",
                "ixrovik/oauth/token",
                new { controller = "OAuthToken", action = nameof(OAuthTokenController.Token) },
                OAuthNamespace);

            // Dynamic client registration and token revocation are the authorization server's own,
            // not the consent controller's: registration is a public endpoint, revocation
            // authenticates the client.
            routes.MapRoute(
                "ixrovik.oauth.register",
                "ixrovik/oauth/register",
                new { controller = "OAuthToken", action = nameof(OAuthTokenController.Register) },
                OAuthNamespace);

            routes.MapRoute(
                "ixrovik.oauth.revoke",
                "ixrovik/oauth/revoke",
                new { controller = "OAuthToken", action = nameof(OAuthTokenController.Revoke) },
                OAuthNamespace);

            routes.MapRoute(
                "ixrovik.oauth.protected-resource",
                "ixrovik/oauth/protected-resource",
                new { controller = "OAuthMetadata", action = nameof(OAuthMetadataController.ProtectedResource) },
                OAuthNamespace);

            // The issuer-suffixed well-known form and the appended form below serve the same
            // document, so clients that build the URL either way find it.
            routes.MapRoute(
                "ixrovik.oauth.as-metadata",
                ".well-known/oauth-authorization-server/ixrovik/oauth",
                new { controller = "OAuthMetadata", action = nameof(OAuthMetadataController.AuthorizationServer) },
                OAuthNamespace);

            // The same document with the well-known segment appended (RFC 8414 path form) —
            // what MCP 2025-11 clients also look for, mounted at the discovery base.
            routes.MapRoute(
                "ixrovik.oauth.as-append",
                "ixrovik/oauth/.well-known/oauth-authorization-server",
                new { controller = "OAuthMetadata", action = nameof(OAuthMetadataController.AuthorizationServer) },
                OAuthNamespace);

            routes.MapRoute(
                "ixrovik.oauth.prm-path",
                ".well-known/oauth-protected-resource/ixrovik/mcp",
                new { controller = "OAuthMetadata", action = nameof(OAuthMetadataController.ProtectedResource) },
                OAuthNamespace);

            // The bare root form is kept alongside the path-suffixed one for clients that look
            // only at the host root.
            routes.MapRoute(
                "ixrovik.oauth.prm-root",
                ".well-known/oauth-protected-resource",
                new { controller = "OAuthMetadata", action = nameof(OAuthMetadataController.ProtectedResource) },
                OAuthNamespace);
        }

        /// <summary>
        /// The URLs that authenticate themselves out of band (bearer tokens) and must never be
        /// ownership-redirected; everything else under /ixrovik (operations/status,
        /// devops/deploy, the authorization server's account-facing consent surface) is session-auth
        /// → ownership and must keep being redirected to the account's own domain. Bearer-token
        /// action surfaces (devops/…) that never redirect add themselves via
        /// AuthSecurityContext.RegisterSelfAuthenticatingPath.
        /// </summary>
        public static readonly IReadOnlyList<string> SelfAuthenticatingPaths = new[]
        {
            "/ixrovik/mcp",
            "/ixrovik/oauth/token",
            "/ixrovik/oauth/register",
            "/ixrovik/oauth/revoke",
            "/ixrovik/oauth/protected-resource",
            "/ixrovik/oauth/.well-known/oauth-authorization-server",
            "/.well-known/oauth-authorization-server/ixrovik/oauth",
            "/.well-known/oauth-protected-resource/ixrovik/mcp",
            "/.well-known/oauth-protected-resource"
        };

        public static bool IsSelfAuthenticatingPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // A trailing slash is dropped before comparing, so "/ixrovik/mcp/" matches; a lone "/"
            // is kept as is rather than trimmed to empty.
            string normalized = path.Length > 1 ? path.TrimEnd('/') : path;
            // Matching is case-insensitive and exact, so subpaths of a listed path are not covered
            // and still get the ownership redirect.
            return SelfAuthenticatingPaths.Any(p => string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase));
        }
    }
}
