/*
 * Serves the two discovery documents through one shared Serve helper, with each action supplying
 * only the builder for its JSON. Serve allows any origin, checks that the settings make the server
 * available and that endpoints can be derived, and answers OPTIONS with 204. For other requests it
 * returns the built JSON with a public one-hour cache.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp.Server;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
    /// <summary>
    /// The two "what does this server say about itself" documents:
    /// GET /.well-known/oauth-authorization-server and
    /// GET /.well-known/oauth-protected-resource.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class OAuthMetadataController : McpControllerBase
    {
        public OAuthMetadataController(McpAccessSettingsProvider settingsProvider) : base(settingsProvider)
        {
        }

        [AcceptVerbs("GET", "OPTIONS")]
        [OwnsResponseCaching]
        public ActionResult AuthorizationServer()
        {
            // The advertised capabilities follow CimdEnabled and DcrEnabled, so a settings change
            // can take up to the one-hour cache lifetime to reach clients.
            return Serve((settings, endpoints) => OAuthMetadataBuilder.AuthorizationServer(
                endpoints, settings.CimdEnabled, settings.DcrEnabled));
        }

        [AcceptVerbs("GET", "OPTIONS")]
        [OwnsResponseCaching]
        public ActionResult ProtectedResource()
        {
            return Serve((settings, endpoints) => OAuthMetadataBuilder.ProtectedResource(endpoints));
        }

        private ActionResult Serve(Func<McpAccessSettings, OAuthEndpoints, JObject> build)
        {
            // Not behind the MCP CORS policy.
            AllowAnyOrigin();

            McpAccessSettings settings = SettingsProvider.Get();
            // Availability is checked before the OPTIONS branch, so preflight requests also get
            // the unavailable response.
            string unavailable = GetUnavailableReason(settings);
            if (unavailable != null)
            {
                return Unavailable(unavailable);
            }

            // A null result means no Public Base Url is configured, and no absolute endpoint URLs
            // can be built without it.
            OAuthEndpoints endpoints = ResolveEndpoints(settings);
            if (endpoints == null)
            {
                return Unavailable("The MCP server needs a Public Base Url in the MCP access settings.");
            }

            if (string.Equals(Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                Response.StatusCode = 204;
                return new EmptyResult();
            }

            ContentResult result = JsonStatus(200, build(settings, endpoints), noStore: false);
            Response.Cache.SetCacheability(HttpCacheability.Public);
            Response.Cache.SetMaxAge(TimeSpan.FromHours(1));
            Response.Headers.Remove("Pragma");
            return result;
        }
    }
}
