/*
 * Serves the MCP endpoint. The action first checks that the server is switched on, has its signing
 * secret and has resolvable public endpoints, and answers a 503 JSON-RPC error if not. It then
 * answers OPTIONS as a CORS preflight and rejects other non-POST verbs with 405. For POST it reads
 * a size-limited body and authenticates the bearer token. Under the grant's person as acting
 * subject, it checks AI licensing and hands the request to McpProtocolHandler with a handler built
 * for this request. Write copies the protocol response onto the HTTP response and turns an
 * insufficient-scope marker header into a Bearer challenge.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// The MCP endpoint (POST: JSON-RPC, OPTIONS: CORS preflight, other verbs: 405).
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class McpController : McpControllerBase
    {
        private readonly Ixrovik.Mcp.OAuth.McpBearerAuthenticator _authenticator;
        private readonly McpToolBridge _bridge;
        private readonly McpAgentTools _agentTools;
        private readonly McpResourceProvider _resources;
        private readonly ITraceLog _traceLog;

        public McpController(McpAccessSettingsProvider settingsProvider,
                             Ixrovik.Mcp.OAuth.McpBearerAuthenticator authenticator,
                             McpToolBridge bridge, McpAgentTools agentTools,
                             McpResourceProvider resources, ITraceLog traceLog)
            : base(settingsProvider)
        {
            this._authenticator = authenticator;
            this._bridge = bridge;
            this._agentTools = agentTools;
            this._resources = resources;
            this._traceLog = traceLog;
        }

        [AcceptVerbs("GET", "POST", "DELETE", "OPTIONS")]
        public async Task<ActionResult> Index()
        {
            var settings = this.SettingsProvider.Get();
            // GetUnavailableReason gives null only when settings exist, are enabled and have a
            // secret; any other case is answered with 503, JSON-RPC code -32603 and a null id.
            var unavailable = GetUnavailableReason(settings);
            if (unavailable != null)
            {
                return this.JsonRpcError(503, -32603, unavailable);
            }

            // Null when a configured Public Base Url is not an absolute URI, or when none is
            // configured and the request is not local; the challenge and CORS headers below need
            // these endpoints, so nothing can proceed without them.
            var endpoints = this.ResolveEndpoints(settings);
            if (endpoints == null)
            {
                return this.JsonRpcError(503, -32603,
                    "The MCP server needs a Public Base Url in the MCP access settings.");
            }

            var method = this.Request.HttpMethod;
            if (string.Equals(method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                // Returns before the body is read or a token is checked, because a preflight
                // carries no Authorization header.
                return this.Preflight(settings, endpoints);
            }

            // Applied before the 405, 413 and 401 branches, so an allowed browser origin can read
            // those answers as well as normal ones, including the exposed WWW-Authenticate header.
            this.ApplyCors(settings, endpoints);

            if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                // GET and DELETE pass the verb filter but end here with Allow: POST;
                // TrySkipIisCustomErrors keeps IIS from replacing the empty 405 body with its own
                // error page.
                this.Response.Headers["Allow"] = "POST";
                this.Response.StatusCode = 405;
                this.Response.TrySkipIisCustomErrors = true;
                return new EmptyResult();
            }

            // Null when Content-Length or the bytes actually read exceed MaxBodyBytes (2 × 1024 ×
            // 1024 = 2,097,152); the body is read before authentication.
            var body = await this.ReadBodyAsync(MaxBodyBytes);
            if (body == null)
            {
                return this.PayloadTooLarge();
            }

            var auth = await this._authenticator.AuthenticateAsync(this.Request.Headers["Authorization"], endpoints, settings);
            if (auth.Principal == null)
            {
                // A missing token gives a challenge with no error attribute, while a presented but
                // rejected token gives invalid_token.
                return this.Challenge(endpoints, auth.TokenPresented ? "invalid_token" : null);
            }

            // The grant's user must still exist.
            if (!McpResourceProvider.AccountExists(auth.Principal.UserName))
            {
                // Even a valid token is refused with invalid_token once its user account no longer
                // exists.
                return this.Challenge(endpoints, "invalid_token");
            }

            // The grant's user is re-resolved on every request.
            var grantPerson = McpResourceProvider.PersonOf(auth.Principal.UserName);
            McpHttpResponse response;
            // A using over null is legal in C#: when PersonOf finds no person, no override scope
            // is opened and nothing is disposed. The scope covers the licence check, protocol
            // handling and error logging, and closes before Write.
            using (grantPerson != null ? new Ixrovik.Users.ActingSubjectOverrideScope(grantPerson) : null)
            {
                // A withdrawn licence must not let stored consent leak content.
                var aiDisabled = McpGrantAccount.Read(auth.Principal, () =>
                {
                    // The bool result is discarded; only a non-null reason, read while
                    // impersonating the grant's user name, counts as disabled.
                    string reason;
                    this.IsFeatureEnabled("ai", out reason);
                    return reason;
                });
                if (aiDisabled != null)
                {
                    // The feature's own reason text is not returned; the client always gets this
                    // fixed 403 message.
                    return this.JsonRpcError(403, -32603, "Ixrovik AI is not licensed on this instance.");
                }

                var httpRequest = new McpHttpRequest
                {
                    HttpMethod = method,
                    Body = body,
                    ContentType = this.Request.ContentType,
                    PublicOrigin = endpoints.BaseUrl,
                    AllowedOrigins = settings.AllowedOrigins
                };
                // Null keys are skipped, and each header is copied by name through the
                // collection's indexer, which joins repeated values with commas.
                foreach (var key in this.Request.Headers.AllKeys.Where(key => key != null))
                {
                    httpRequest.Headers[key] = this.Request.Headers[key];
                }

                // A new handler is built per request, so the current principal, person and
                // settings are never shared between requests.
                var handler = new IxrovikMcpServerHandler(auth.Principal, grantPerson, settings, this._bridge, this._agentTools, this._resources);
                try
                {
                    response = await McpProtocolHandler.HandleAsync(httpRequest, handler);
                }
                catch (Exception ex)
                {
                    // Twelve hex digits from a GUID's 32-digit "N" form. The same id appears in
                    // the log and in the reply, so a client report can be matched to the logged
                    // exception while the exception itself stays out of the response.
                    var correlation = Guid.NewGuid().ToString("N").Substring(0, 12);
                    this._traceLog.Error<McpController>($"[MCP] Request failed (correlation {correlation}, grant {auth.Principal.GrantId}).", ex);
                    response = McpHttpResponse.Json(500, McpProtocolHandler.ErrorEnvelope(null,
                        -32603, "Internal error (correlation " + correlation + ").", null));
                }
            }

            // Runs after the acting-subject scope has closed, so writing the response needs no
            // override.
            return this.Write(response, endpoints);
        }

        private ActionResult Write(McpHttpResponse response, Ixrovik.Mcp.OAuth.OAuthEndpoints endpoints)
        {
            this.Response.TrySkipIisCustomErrors = true;
            this.Response.StatusCode = response.StatusCode;
            this.NoStore();

            // The marker header is removed before the copy loop below, so it is never sent. Its
            // value becomes the required scope in an insufficient_scope challenge.
            if (response.Headers.TryGetValue("X-Mcp-Insufficient-Scope", out var requiredScope))
            {
                response.Headers.Remove("X-Mcp-Insufficient-Scope");
                this.Response.Headers["WWW-Authenticate"] = Ixrovik.Mcp.OAuth.OAuthMetadataBuilder.BearerChallenge(endpoints,
                    "insufficient_scope", requiredScope);
            }
            else if (response.StatusCode == 401)
            {
                // Any other 401 from the protocol layer gets an invalid_token challenge.
                this.Response.Headers["WWW-Authenticate"] = Ixrovik.Mcp.OAuth.OAuthMetadataBuilder.BearerChallenge(endpoints, "invalid_token", null);
            }

            // Copied after the challenge, so a WWW-Authenticate header supplied by the handler
            // would overwrite the one set above.
            foreach (var header in response.Headers)
            {
                this.Response.Headers[header.Key] = header.Value;
            }

            // An empty body, such as an acknowledgement with only a status, yields no content at
            // all; the status set above still applies.
            if (string.IsNullOrEmpty(response.Body))
            {
                return new EmptyResult();
            }
            return this.Content(response.Body, response.ContentType ?? "application/json", System.Text.Encoding.UTF8);
        }

        private ActionResult Challenge(Ixrovik.Mcp.OAuth.OAuthEndpoints endpoints, string error)
        {
            this.Response.Headers["WWW-Authenticate"] = Ixrovik.Mcp.OAuth.OAuthMetadataBuilder.BearerChallenge(endpoints, error, null);
            // -32600 is the JSON-RPC invalid-request code; the WWW-Authenticate header set just
            // before tells the client where to start OAuth.
            return this.JsonRpcError(401, -32600,
                "Authorization required. Connect the client with OAuth to use Ixrovik.");
        }

        private ActionResult JsonRpcError(int status, int code, string message)
        {
            return this.JsonStatus(status, McpProtocolHandler.ErrorEnvelope(null, code, message, null));
        }

        private ActionResult Preflight(McpAccessSettings settings, Ixrovik.Mcp.OAuth.OAuthEndpoints endpoints)
        {
            this.ApplyCors(settings, endpoints);
            // Without an allowed origin, ApplyCors adds no Allow-Origin header, so the browser
            // fails the preflight even though these headers and 204 are still sent; Max-Age lets
            // it cache a success for 600 seconds.
            this.Response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
            this.Response.Headers["Access-Control-Allow-Headers"] =
                "Authorization, Content-Type, Accept, MCP-Protocol-Version, Mcp-Method, Mcp-Name, Mcp-Session-Id";
            this.Response.Headers["Access-Control-Max-Age"] = "600";
            this.Response.StatusCode = 204;
            return new EmptyResult();
        }

        private void ApplyCors(McpAccessSettings settings, Ixrovik.Mcp.OAuth.OAuthEndpoints endpoints)
        {
            var origin = this.Request.Headers["Origin"];
            if (string.IsNullOrWhiteSpace(origin))
            {
                return;
            }

            var normalized = origin.TrimEnd('/');
            var allowed = string.Equals(normalized, endpoints.BaseUrl, StringComparison.OrdinalIgnoreCase)
                || settings.AllowedOrigins.Any(value => string.Equals(normalized, value.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (!allowed)
            {
                return;
            }

            // Echoes the origin as sent rather than the normalized form. Vary: Origin keeps caches
            // from reusing this answer for a different origin.
            this.Response.Headers["Access-Control-Allow-Origin"] = origin;
            this.Response.Headers["Access-Control-Expose-Headers"] = "WWW-Authenticate, Mcp-Session-Id";
            this.Response.Headers["Vary"] = "Origin";
        }
    }
}
