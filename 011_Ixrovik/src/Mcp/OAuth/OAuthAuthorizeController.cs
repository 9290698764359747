/*
 * Serves the consent step of OAuth authorization. A GET checks the settings, the endpoints and the
 * editor's sign-in, then hands the query to OAuthService.BeginAuthorizeAsync and acts on its
 * outcome: a redirect back to the client, an error page, or the consent page plus a consent
 * cookie. The POST checks sign-in and same origin and reads the form body up to 64 KB. It passes
 * the form and that cookie to DecideAsync, then expires the cookie before it redirects or shows an
 * error. Both actions call ProtectPage first, so their pages and redirects carry the anti-framing,
 * referrer and no-store headers.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Mcp.Server;
using Ixrovik.Reviews;
using Ixrovik.Sites;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// /ixrovik/oauth/authorize: the human consent half of the OAuth flow. A signed in editor sees
	/// the consent page and posts the decision back here.
	/// </summary>
	[SessionState(SessionStateBehavior.ReadOnly)]
	public class OAuthAuthorizeController : McpControllerBase
	{
		private readonly OAuthService _oauth;
		private readonly ITraceLog _traceLog;

		public OAuthAuthorizeController(McpAccessSettingsProvider settingsProvider, OAuthService oauth, ITraceLog traceLog)
			: base(settingsProvider)
		{
			_oauth = oauth;
			_traceLog = traceLog;
		}

		[System.Web.Mvc.HttpGet]
		public async Task<ActionResult> Authorize()
		{
			ProtectPage();

			McpAccessSettings settings = SettingsProvider.Get();
			string unavailable = GetUnavailableReason(settings);
			if (unavailable != null) return Page(503, "Ixrovik MCP is unavailable", unavailable);

			var endpoints = ResolveEndpoints(settings);
			if (endpoints == null) return Page(503, "Ixrovik MCP is unavailable", "The MCP server needs a Public Base Url in the MCP access settings.");

			// A signed-out editor is sent to the shell site's login page, with a return URL built
			// from this request's raw URL.
			if (!BaseController.IsAuthorized())
			{
				string shellLogin = Sites.AmbientSites.GetByName("shell")?.LoginPage;
				string returnUrl = ReviewPreviewLoginRedirectUrl.EnsureShellSite(Request.RawUrl);
				return Redirect(ReviewPreviewLoginRedirectUrl.BuildLoginRedirectUrl(shellLogin, returnUrl));
			}

			AuthorizeOutcome outcome = await _oauth.BeginAuthorizeAsync(
				Request.QueryString, BaseController.AmbientUser.UserName, BaseController.AmbientUser.SubjectId, settings, endpoints);

			if (outcome.RedirectUrl != null)
			{
				// Error redirects back to the client: no referrer to anywhere.
				return RedirectWithoutReferrer(outcome.RedirectUrl);
			}
			// With no redirect and no consent model, the outcome is shown as an error page using
			// the status, title and message the service chose.
			if (outcome.Consent == null)
			{
				return Page(outcome.StatusCode, outcome.ErrorTitle, outcome.ErrorMessage);
			}

			// The consent token rides in a cookie bound to the OAuth path.
			bool secure = String.Equals(endpoints.BaseUrl.Split(':')[0], "https", StringComparison.OrdinalIgnoreCase);
			// Secure follows the scheme of the configured base URL, not of the incoming request: a
			// base URL starting "https:" splits to "https" and sets Secure, while "http:" leaves
			// it off so the cookie still travels over plain http.
			Response.Cookies.Set(new HttpCookie("ixrovik-mcp-consent", outcome.ConsentCookieValue)
			{
				HttpOnly = true,
				Secure = secure,
				SameSite = SameSiteMode.Strict,
				Path = "/ixrovik/oauth/"
			});

			return Content(OAuthConsentPage.BuildHtml(outcome.Consent), "text/html", Encoding.UTF8);
		}

		[System.Web.Mvc.HttpPost]
		public async Task<ActionResult> Decision()
		{
			ProtectPage();

			McpAccessSettings settings = SettingsProvider.Get();
			string unavailable = GetUnavailableReason(settings);
			if (unavailable != null) return Page(503, "Ixrovik MCP is unavailable", unavailable);

			var endpoints = ResolveEndpoints(settings);
			if (endpoints == null) return Page(503, "Ixrovik MCP is unavailable", "The MCP server needs a Public Base Url in the MCP access settings.");

			if (!BaseController.IsAuthorized()) return Page(401, "Signed out", "Your editor session ended. Start the connection again from your client.");
			// The origin check comes before the body is read, so a cross-site post never reaches
			// DecideAsync.
			if (!IsSameOriginRequest()) return Page(403, "Request not accepted", "The approval was not sent from this page.");

			string body = await ReadBodyAsync(64 * 1024);
			// A null body is treated as one over the 64 * 1024 = 65536 limit.
			if (body == null) return Page(413, "Request not accepted", "The form is too large.");

			var form = System.Web.HttpUtility.ParseQueryString(body);
			// The cookie may be absent; a null token is passed on and DecideAsync rules on it.
			string consentToken = Request.Cookies["ixrovik-mcp-consent"]?.Value;

			AuthorizeOutcome outcome = await _oauth.DecideAsync(
				form, BaseController.AmbientUser.UserName, BaseController.AmbientUser.SubjectId, consentToken, settings, endpoints);

			// One use: the cookie is spent whichever way this goes.
			Response.Cookies.Set(new HttpCookie("ixrovik-mcp-consent", String.Empty)
			{
				Expires = DateTime.UtcNow.AddDays(-1),
				Path = "/ixrovik/oauth/",
				HttpOnly = true,
				SameSite = SameSiteMode.Strict
			});

			if (outcome.RedirectUrl != null) return RedirectWithoutReferrer(outcome.RedirectUrl);
			return Page(outcome.StatusCode, outcome.ErrorTitle, outcome.ErrorMessage);
		}

		/// <summary>Anti-framing, referrer and no-store headers for every page served here.</summary>
		private void ProtectPage()
		{
			Response.Headers["X-Frame-Options"] = "DENY";
			Response.Headers["Content-Security-Policy"] = "frame-ancestors 'none'; default-src 'none'; style-src 'unsafe-inline'";
			Response.Headers["Referrer-Policy"] = "same-origin";
			NoStore();
		}

		/// <summary>
		/// Redirects back to the client. Referrer-Policy no-referrer so the authorize query
		/// does not leak through Referer onto whatever the browser lands on.
		/// </summary>
		private ActionResult RedirectWithoutReferrer(string url)
		{
			Response.Headers["Referrer-Policy"] = "no-referrer";
			return Redirect(url);
		}

		private ActionResult Page(int status, string title, string message)
		{
			// Without this, IIS may replace the 4xx or 5xx body with its own error page and the
			// explanatory HTML would be lost.
			Response.TrySkipIisCustomErrors = true;
			Response.StatusCode = status;
			// A null title becomes "Error" and a null message an empty string.
			return Content(OAuthConsentPage.BuildErrorHtml(title ?? "Error", message ?? String.Empty), "text/html", Encoding.UTF8);
		}

	}
}
