using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Mcp.Server;
using Ixrovik.Security;

namespace Ixrovik.Mcp.OAuth
{
    /// <summary>What /authorize decided: either show a page or send the browser somewhere.</summary>
    public sealed class AuthorizeOutcome
    {
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
        public int StatusCode { get; set; } = 200;
        public string RedirectUrl { get; set; }
        public OAuthConsentModel Consent { get; set; }
        public string ConsentCookieValue { get; set; }

        /// <summary>
        /// Error pages default to 400; other statuses are passed explicitly.
        /// </summary>
        public static AuthorizeOutcome Page(string title, string message, int status = 400)
        {
            return new AuthorizeOutcome { ErrorTitle = title, ErrorMessage = message, StatusCode = status };
        }
    }

    /// <summary>
    /// Result of a /token call: the status code and the JSON body to return.
    /// </summary>
    public sealed class TokenOutcome
    {
        public int StatusCode { get; set; } = 200;
        public JObject Body { get; set; }
        /// <summary>Set on a 401 from /token so the controller can add a WWW-Authenticate header.</summary>
        public bool BasicChallenge { get; set; }
    }
}
