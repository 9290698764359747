using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp.OAuth;
using Ixrovik.Security;

namespace Ixrovik.Mcp.Server
{
    /// <summary>
    /// Shared plumbing for the MCP controllers. MCP clients do not send the
    /// <c>x-ixrovik-request</c> header, so it is not required here.
    /// </summary>
    public abstract class McpControllerBase : BaseController
    {
        /// <summary>Maximum accepted MCP request body.</summary>
        public const int MaxBodyBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Settings are read through the provider on each request, so changes apply without a
        /// restart.
        /// </summary>
        protected McpControllerBase(McpAccessSettingsProvider settingsProvider)
        {
            this.SettingsProvider = settingsProvider;
        }

        protected McpAccessSettingsProvider SettingsProvider { get; }
        protected override bool RequireIxrovikRequestHeader => false;

        /// <summary>
        /// The editor's cookie anti-forgery guard is not run here: MCP clients send no cookies and
        /// prove themselves with bearer tokens, client credentials or the consent token, and every
        /// answer sets its own caching.
        /// </summary>
        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
        }

        /// <summary>The public endpoint URLs of this instance.</summary>
        protected OAuthEndpoints ResolveEndpoints(McpAccessSettings settings)
        {
            // A configured public base URL always wins; an unparseable one disables the endpoint
            // instead of falling back to the request URL.
            if (!string.IsNullOrWhiteSpace(settings.PublicBaseUrl))
            {
                return Uri.TryCreate(settings.PublicBaseUrl.Trim(), UriKind.Absolute, out var configured)
                    ? new OAuthEndpoints(configured.GetLeftPart(UriPartial.Authority))
                    : null;
            }

            // Only ever derived from a local request:
            // a forwarded header must not mint discovery URLs.
            if (!this.Request.IsLocal)
            {
                return null;
            }

            var resolved = PublicRequestUrlResolver.Resolve(this.Request);
            return resolved != null ? new OAuthEndpoints(resolved.GetLeftPart(UriPartial.Authority)) : null;
        }

        /// <summary>The reason the MCP server is unavailable, or null when it is available.</summary>
        protected static string GetUnavailableReason(McpAccessSettings settings)
        {
            if (settings == null || !settings.Enabled)
            {
                return "The MCP server is switched off on this instance.";
            }

            if (!settings.HasSecret)
            {
                return "The MCP server is not fully configured (missing signing secret).";
            }

            return null;
        }

        protected ContentResult Unavailable(string reason)
        {
            return this.JsonStatus(503, new JObject
            {
                ["error"] = "temporarily_unavailable",
                ["error_description"] = reason
            });
        }

        /// <summary>A JSON body with an explicit status and no caching.</summary>
        protected ContentResult JsonStatus(int status, JToken body, bool noStore = true)
        {
            this.Response.TrySkipIisCustomErrors = true;
            this.Response.StatusCode = status;
            if (noStore)
            {
                this.NoStore();
            }
            return this.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8);
        }

        protected void NoStore()
        {
            this.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            this.Response.Cache.SetNoStore();
            this.Response.Headers["Pragma"] = "no-cache";
        }

        /// <summary>CORS for MCP clients, which send no cookies.</summary>
        protected void AllowAnyOrigin()
        {
            this.Response.Headers["Access-Control-Allow-Origin"] = "*";
            this.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            this.Response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type, MCP-Protocol-Version, Mcp-Method, Mcp-Name";
            this.Response.Headers["Access-Control-Max-Age"] = "600";
        }

        /// <summary>
        /// Returns null when the body exceeds maxBytes, either by its declared length or by what is
        /// actually read.
        /// </summary>
        protected async Task<string> ReadBodyAsync(int maxBytes)
        {
            if (this.Request.ContentLength > maxBytes)
            {
                return null;
            }

            var body = this.Request.InputStream;
            // The stream is rewound when possible because earlier pipeline code may already have
            // read it.
            if (body.CanSeek)
            {
                body.Position = 0;
            }

            var buffer = new byte[8192];
            using (var memory = new MemoryStream())
            {
                int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    memory.Write(buffer, 0, read);
                    // The running total is checked per chunk, so a body without or with a false
                    // Content-Length stops at most one 8192-byte buffer past the limit.
                    if (memory.Length > maxBytes)
                    {
                        return null;
                    }
                }

                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        protected ContentResult PayloadTooLarge()
        {
            return this.JsonStatus(413, new JObject
            {
                ["error"] = "invalid_request",
                ["error_description"] = "The request body is too large."
            });
        }
    }
}
