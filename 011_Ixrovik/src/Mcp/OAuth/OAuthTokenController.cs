/*
 * Serves the OAuth POST endpoints through one shared pipeline, Handle, to which each action passes
 * a delegate that builds a TokenOutcome. Handle runs in a fixed order: it allows any origin, loads
 * the settings for this request, checks availability and endpoints, answers a preflight, reads a
 * size-capped body, runs the delegate, and writes the JSON result. Token and Revoke parse the body
 * as form-encoded data, while Register requires a JSON object.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp.Server;

namespace Ixrovik.Mcp.OAuth
{
    /// <summary>
    /// The OAuth endpoints of the MCP server: <c>Token</c>, <c>Register</c> (client registration from
    /// a JSON body), and <c>Revoke</c>. Each resolves the MCP access settings per request and answers
    /// unavailable when the server is off or has no Public Base URL. Responses allow any origin, and a
    /// preflight (<c>OPTIONS</c>) returns 204. An outcome that asks for it adds a Basic
    /// <c>WWW-Authenticate</c> challenge.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class OAuthTokenController : McpControllerBase
    {
        /// <summary>
        /// Does the actual token, registration and revocation work; this controller only turns HTTP
        /// requests into calls on it.
        /// </summary>
        private readonly OAuthService _oauth;

        public OAuthTokenController(McpAccessSettingsProvider settingsProvider, OAuthService oauth)
            : base(settingsProvider)
        {
            _oauth = oauth;
        }

        // ------------------------------------------------------------------
        // Actions.
        // ------------------------------------------------------------------

        [AcceptVerbs("POST", "OPTIONS")]
        public async Task<ActionResult> Token()
        {
            // Passes the form-decoded body together with the raw Authorization header and
            // User-Agent.
            return await Handle((settings, endpoints, body) =>
                _oauth.TokenAsync(HttpUtility.ParseQueryString(body),
                    Request.Headers["Authorization"], Request.UserAgent, settings, endpoints));
        }

        [AcceptVerbs("POST", "OPTIONS")]
        public async Task<ActionResult> Register()
        {
            return await Handle(async (settings, endpoints, body) =>
            {
                JObject requestBody;
                try
                {
                    // DateParseHandling.None keeps date-like strings as plain strings. MaxDepth 16
                    // makes deeper nesting throw, and that error is caught as JsonException below.
                    requestBody = JsonConvert.DeserializeObject<JToken>(body, new JsonSerializerSettings
                    {
                        DateParseHandling = DateParseHandling.None,
                        MaxDepth = 16
                    }) as JObject;
                }
                catch (JsonException)
                {
                    requestBody = null;
                }
                // A malformed body, and valid JSON that is not an object, both give the same 400
                // invalid_client_metadata error.
                if (requestBody == null)
                    return new TokenOutcome
                    {
                        StatusCode = 400,
                        Body = new JObject
                        {
                            ["error"] = "invalid_client_metadata",
                            ["error_description"] = "The body must be a JSON object."
                        }
                    };

                return await _oauth.RegisterAsync(requestBody, settings);
            });
        }

        [AcceptVerbs("POST", "OPTIONS")]
        public async Task<ActionResult> Revoke()
        {
            return await Handle((settings, endpoints, body) =>
                _oauth.RevokeAsync(HttpUtility.ParseQueryString(body),
                    Request.Headers["Authorization"], settings));
        }

        /// <summary>
        /// Guards, CORS, preflight, and size-cap handling shared by the token, register, and revoke
        /// actions.
        /// </summary>
        private async Task<ActionResult> Handle(
            Func<McpAccessSettings, OAuthEndpoints, string, Task<TokenOutcome>> action)
        {
            // Runs before any early return, so every response, including the refusals, goes out
            // after it.
            AllowAnyOrigin();
            var settings = SettingsProvider.Get();
            var reason = GetUnavailableReason(settings);
            if (reason != null)
                return Unavailable(reason);
            var endpoints = ResolveEndpoints(settings);
            if (endpoints == null)
                return Unavailable("The MCP server needs a Public Base Url in the MCP access settings.");

            // The preflight is answered only after the availability checks, so OPTIONS against a
            // disabled server gets the unavailable response rather than 204.
            if (string.Equals(Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                Response.StatusCode = (int)HttpStatusCode.NoContent;
                return new EmptyResult();
            }

            // A null result means the body exceeded 65536 bytes. It is rejected before any parsing
            // or service call.
            var body = await ReadBodyAsync(65536);
            if (body == null)
                return PayloadTooLarge();

            var outcome = await action(settings, endpoints, body);
            if (outcome.BasicChallenge)
                Response.Headers["WWW-Authenticate"] = "Basic realm=\"ixrovik-oauth\"";
            // A null Body is sent as an empty JSON object.
            return JsonStatus(outcome.StatusCode, outcome.Body ?? new JObject(), true);
        }
    }
}
