/*
 * Renders the OAuth consent page and a plain error page as complete HTML strings.
 * OAuthConsentModel carries everything the page shows. BuildHtml reduces the redirect URI to its
 * scheme and authority, adds one checkbox per scope that is both requested and available, adds
 * warnings for unverified clients and loopback redirects, and wraps them in a form that posts back
 * to FormAction. Every model string passes through Encode before it reaches the markup. The scope
 * and note fragments are built only from fixed text plus encoded values, so they are appended as
 * they stand.
 */
using System;
using System.Net;
using System.Text;

namespace Ixrovik.Mcp.OAuth
{
	/// <summary>
	/// Plain holder for the consent page inputs. The defaults show read access ticked, offer write
	/// and agents when they are requested, and tick the ask-before-writes box.
	/// </summary>
	public sealed class OAuthConsentModel
	{
		public string ClientName { get; set; }

		public string ClientId { get; set; }

		/// <summary>
		/// Together with ClientUsesMetadataDocument this picks at most one client warning in
		/// BuildHtml; ClientUsesMetadataDocument alone, with the client verified, adds none.
		/// </summary>
		public bool ClientIsUnverified { get; set; }

		public bool ClientUsesMetadataDocument { get; set; }

		/// <summary>
		/// Only the scheme and authority of this value are shown on the page, and it also decides
		/// whether the loopback warning appears.
		/// </summary>
		public string RedirectUri { get; set; }

		public string UserName { get; set; }

		public string FormAction { get; set; }

		/// <summary>
		/// RequestId and ConsentToken are written into the hidden form fields request_id and
		/// consent_token, and they come back with the post.
		/// </summary>
		public string RequestId { get; set; }

		public string ConsentToken { get; set; }

		public bool WriteChecked { get; set; }

		public bool AgentsChecked { get; set; }

		public bool AskBeforeWritesChecked { get; set; } = true;

		/// <summary>
		/// Null or empty means no filter, so every available scope is offered. A non-empty set
		/// hides any of the three scopes it does not name, by exact ordinal match.
		/// </summary>
		public System.Collections.Generic.IReadOnlyCollection<string> RequestedScopes { get; set; } = Array.Empty<string>();

		/// <summary>
		/// An unavailable scope is left off the page even when it is requested and checked.
		/// </summary>
		public bool WriteAvailable { get; set; } = true;

		public bool AgentsAvailable { get; set; } = true;

		public bool ReadChecked { get; set; } = true;
	}

	/// <summary>
	/// Builds the consent page that shows to whom access is being granted and what it allows.
	/// </summary>
	public static class OAuthConsentPage
	{
		/// <summary>
		/// Throws only on a null model; null strings inside it render as empty text.
		/// </summary>
		public static string BuildHtml( OAuthConsentModel model )
		{
			if( model == null )
				throw new ArgumentNullException( "model" );

			// Path, query and fragment are dropped, so the user sees only where the approval goes,
			// not the callback path.
			string redirectHost = DescribeRedirect( model.RedirectUri, out bool isLoopback );

			var scopes = new StringBuilder();

			// Read is passed as always available, so it is hidden only when RequestedScopes is
			// non-empty and omits ixrovik:read. Example: RequestedScopes {ixrovik:write} with
			// WriteAvailable false leaves the Access fieldset empty.
			AppendScope( scopes, model, "ixrovik:read", "Read content",
				"Read items, fields, media and search results you can see in the content stores.",
				model.ReadChecked, true );

			AppendScope( scopes, model, "ixrovik:write", "Change content",
				"Create, edit, move and delete items with your permissions.",
				model.WriteChecked, model.WriteAvailable );

			AppendScope( scopes, model, "ixrovik:agents", "Run agents",
				"Start Ixrovik agents that act with your permissions, without a browser. They use their profile's tools, except tools that reach the server, the web or email and tools that add more tools.",
				model.AgentsChecked, model.AgentsAvailable );

			var notes = new StringBuilder();

			// The else makes the two client warnings exclusive. The metadata-document text wins
			// when both flags are set, and a verified client gets neither.
			if( model.ClientIsUnverified && model.ClientUsesMetadataDocument )
				notes.Append( "<p class=\"warn\">This client describes itself in a document published at its client ID address. Its name is not verified by an administrator; only approve clients from a site you trust.</p>" );
			else if( model.ClientIsUnverified )
				notes.Append( "<p class=\"warn\">This client registered itself and is not verified by an administrator.</p>" );

			// The loopback note is independent of the client warnings, so both can appear
			// together.
			if( isLoopback )
				notes.Append( "<p class=\"warn\">The client receives the approval on this computer (" ).Append( Encode( redirectHost ) ).Append( "). Only approve if you just started the connection yourself.</p>" );

			var html = new StringBuilder();

			// Model values placed inside attributes are encoded too, since HtmlEncode escapes the
			// double quote that delimits them. The ask_before_writes box posts 1 only when ticked,
			// and the clicked button posts decision as approve or deny.
			html.Append( @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
<meta name=""robots"" content=""noindex"" />
<meta name=""referrer"" content=""same-origin"" />
<title>Allow access to Ixrovik</title>
<style>
	:root { color-scheme: light dark; }
	body { margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
		font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif; background: #f4f4f5; color: #18181b; }
	.card { max-width: 30rem; margin: 1.5rem; padding: 2rem 2.25rem; background: #ffffff; border: 1px solid #e4e4e7;
		border-radius: 0.75rem; box-shadow: 0 1px 3px rgba(0, 0, 0, 0.08); }
	h1 { font-size: 1.15rem; margin: 0 0 0.75rem; }
	p, li, label { font-size: 0.9rem; line-height: 1.5; color: #52525b; }
	p { margin: 0 0 0.75rem; }
	code { font-size: 0.8rem; word-break: break-all; }
	fieldset { border: 1px solid #e4e4e7; border-radius: 0.5rem; margin: 0 0 1rem; padding: 0.5rem 0.9rem; }
	legend { font-size: 0.8rem; color: #71717a; padding: 0 0.25rem; }
	.scope { display: flex; gap: 0.6rem; align-items: flex-start; margin: 0.5rem 0; }
	.scope strong { color: #18181b; display: block; }
	.warn { color: #9a3412; background: #fff7ed; border-radius: 0.4rem; padding: 0.5rem 0.7rem; }
	.actions { display: flex; gap: 0.6rem; margin-top: 1rem; }
	button { padding: 0.55rem 1.1rem; border-radius: 0.5rem; font-size: 0.9rem; cursor: pointer; border: 1px solid #18181b; }
	.approve { background: #18181b; color: #ffffff; }
	.deny { background: transparent; color: #18181b; }
	@media (prefers-color-scheme: dark) {
		body { background: #18181b; color: #fafafa; }
		.card { background: #27272a; border-color: #3f3f46; }
		p, li, label { color: #a1a1aa; }
		.scope strong { color: #fafafa; }
		fieldset { border-color: #3f3f46; }
		.warn { color: #fed7aa; background: #431407; }
		button { border-color: #fafafa; }
		.approve { background: #fafafa; color: #18181b; }
		.deny { color: #fafafa; }
	}
</style>
</head>
<body>
<main class=""card"">
<h1>Allow " ).Append( Encode( model.ClientName ) ).Append( @" to access Ixrovik?</h1>
<p>You are signed in as <strong>" ).Append( Encode( model.UserName ) ).Append( @"</strong>. The client acts with your own permissions in each content store, within the access you allow here.</p>
<p>Client: <code>" ).Append( Encode( model.ClientId ) ).Append( @"</code><br />Approval is sent to: <code>" ).Append( Encode( redirectHost ) ).Append( @"</code></p>
" ).Append( notes ).Append( @"
<form method=""post"" action=""" ).Append( Encode( model.FormAction ) ).Append( @""">
<input type=""hidden"" name=""request_id"" value=""" ).Append( Encode( model.RequestId ) ).Append( @""" />
<input type=""hidden"" name=""consent_token"" value=""" ).Append( Encode( model.ConsentToken ) ).Append( @""" />
<fieldset>
<legend>Access</legend>
" ).Append( scopes ).Append( @"
</fieldset>
<fieldset>
<legend>Approvals</legend>
<label class=""scope""><input type=""checkbox"" name=""ask_before_writes"" value=""1""" ).Append( model.AskBeforeWritesChecked ? " checked" : string.Empty ).Append( @" />
<span><strong>Ask me before every change</strong>The client shows each change for your approval. This needs a client that supports approval prompts (elicitation); other clients cannot make changes.</span></label>
</fieldset>
<div class=""actions"">
<button class=""approve"" type=""submit"" name=""decision"" value=""approve"">Allow</button>
<button class=""deny"" type=""submit"" name=""decision"" value=""deny"">Deny</button>
</div>
</form>
</main>
</body>
</html>" );

			return html.ToString();
		}

		/// <summary>
		/// Both title and message are encoded, and title is used for the tab and the heading; null
		/// gives empty text.
		/// </summary>
		public static string BuildErrorHtml( string title, string message )
		{
			return @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
<meta name=""robots"" content=""noindex"" />
<title>" + Encode( title ) + @"</title>
<style>
	:root { color-scheme: light dark; }
	body { margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
		font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif; background: #f4f4f5; color: #18181b; }
	.card { max-width: 26rem; margin: 1.5rem; padding: 2rem 2.25rem; background: #ffffff; border: 1px solid #e4e4e7; border-radius: 0.75rem; }
	h1 { font-size: 1.15rem; margin: 0 0 0.75rem; }
	p { font-size: 0.9rem; line-height: 1.5; color: #52525b; }
	@media (prefers-color-scheme: dark) { body { background: #18181b; color: #fafafa; } .card { background: #27272a; border-color: #3f3f46; } p { color: #a1a1aa; } }
</style>
</head>
<body>
<main class=""card"">
<h1>" + Encode( title ) + @"</h1>
<p>" + Encode( message ) + @"</p>
</main>
</body>
</html>";
		}

		/// <summary>
		/// Checks run in order: the requested-scope filter, then availability. Only a scope passing
		/// both emits a checkbox named scope, so a form post carries one scope field per ticked
		/// box.
		/// </summary>
		private static void AppendScope( StringBuilder html, OAuthConsentModel model, string scope, string title, string description, bool isChecked, bool available )
		{
			if( model.RequestedScopes != null &&
				model.RequestedScopes.Count > 0 &&
				!Contains( model.RequestedScopes, scope ) )
			{
				return;
			}

			if( !available )
				return;

			html.Append( "<label class=\"scope\"><input type=\"checkbox\" name=\"scope\" value=\"" )
				.Append( Encode( scope ) ).Append( "\"" ).Append( isChecked ? " checked" : string.Empty ).Append( " />" )
				.Append( "<span><strong>" ).Append( Encode( title ) ).Append( "</strong>" ).Append( Encode( description ) ).Append( "</span></label>\n" );
		}

		/// <summary>
		/// Case-sensitive, so IXROVIK:READ does not match ixrovik:read.
		/// </summary>
		private static bool Contains( System.Collections.Generic.IEnumerable<string> values, string value )
		{
			foreach( string candidate in values )
			{
				if( string.Equals( candidate, value, StringComparison.Ordinal ) )
					return true;
			}

			return false;
		}

		/// <summary>
		/// A null, relative or unparseable value is returned as given (null as empty) with
		/// isLoopback false, so no loopback warning is shown for it. Otherwise the result keeps the
		/// port only when it differs from the scheme default.
		/// </summary>
		private static string DescribeRedirect( string redirectUri, out bool isLoopback )
		{
			isLoopback = false;

			if( !Uri.TryCreate( redirectUri ?? string.Empty, UriKind.Absolute, out Uri uri ) )
				return redirectUri ?? string.Empty;

			isLoopback = RedirectUriMatcher.IsLoopbackHost( uri.Host );

			return uri.Scheme + "://" + uri.Authority;
		}

		/// <summary>
		/// Null becomes empty text, so a missing model value never throws here.
		/// </summary>
		private static string Encode( string value )
		{
			return WebUtility.HtmlEncode( value ?? string.Empty );
		}
	}
}
