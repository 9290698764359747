using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Sites;
using Ixrovik.Users;

namespace Ixrovik.Reviews
{
	/// <summary>
	/// Opens the editor shell in preview for a reviewer opening an emailed review link.
	/// </summary>
	[SessionState(SessionStateBehavior.Required)]
	public class ReviewPreviewLoginController : BaseController
	{
		/// <summary>The path of the review invitation link.</summary>
		public const string LinkPath = "/ixrovik/review-preview-login";
		/// <summary>Shown for a reviewer who did not give a name when the invitation was created.</summary>
		public const string ReviewGuestFallbackName = "Review guest";

		private readonly ReviewStore _reviewStore;
		private readonly ItemCollectionStore _collectionStore;
		private readonly IPreviewProvider _previewProvider;

		/// <summary>The fetch-metadata request header that tells where a navigation came from.</summary>
		public const string SecFetchSiteHeader = "Sec-Fetch-Site";

		/// <summary>The invitation link does not check review guest standing.</summary>
		protected override bool ChecksReviewGuestStanding => false;

		/// <summary>Supplies the invitation and preview-session dependencies.</summary>
		public ReviewPreviewLoginController(ReviewStore reviewStore, ItemCollectionStore collectionStore, IPreviewProvider previewProvider)
		{
			_reviewStore = reviewStore;
			_collectionStore = collectionStore;
			_previewProvider = previewProvider;
		}

		/// <summary>Renders the invitation landing page and falls back quietly when client hints prove the session cookie did not arrive.</summary>
		public async System.Threading.Tasks.Task<ActionResult> Index(string token)
		{
			using (Ixrovik.Security.SystemContentScope.Enter())
			{
			// Every path below reads its invitation through LoadLinkAsync, so a bad, unknown or
			// expired token returns its status result before any cookie is set or any identity is
			// signed in.
			var (assignment, review, failure) = await LoadLinkAsync(token);
			if (failure != null)
			{
				return failure;
			}

			// An assignment that names a real account is handled before the guest branch: it opens
			// only for that exact signed-in account and never signs in a guest identity.
			if (!string.IsNullOrWhiteSpace(assignment.ReviewerUserName) && !PreviewUserHelper.IsPreviewUserName(assignment.ReviewerUserName))
			{
				// Without a session cookie an anonymous visitor would be sent to sign in and come
				// back to a new session, so the question page is shown instead of the gateway.
				if (!AmbientUser.IsAuthenticated && !SessionCookieWasSent(Request.Headers[SecFetchSiteHeader]))
				{
					return ShowGuestQuestionPage(token, assignment.ReviewerName, null);
				}

				// RawUrl is the invitation link itself, so after signing in the reviewer returns
				// here and is checked again as the named account.
				var (target, gateway) = await OpenForAccountAsync(review, assignment, Request?.RawUrl);
				return target != null
					? CompletePreviewLogin(target)
					: Content(gateway, "text/html", Encoding.UTF8);
			}

			string url;
			// A Ixrovik.Core account can open its invitation only when its account name, or its registered email
			// address, matches the invitation; that recipient gets their regular re-entrant preview session.
			if (SignedInAsInvitedAccount(assignment))
			{
				// Passing signInGuest: false keeps the signed-in account as it is; only the unlock
				// cookie is added.
				url = await OpenReviewAsync(review, assignment, signInGuest: false);
				return CompletePreviewLogin(url);
			}

			var account = SignedInAccountName();
			var sessionDelivered = SessionCookieWasSent(Request.Headers[SecFetchSiteHeader]);
			// A visitor signed in as some other account is asked rather than quietly switched, and
			// a navigation that arrived without the session cookie is asked too, because a guest
			// sign-in would land in a session the browser did not send.
			if (account != null || !sessionDelivered)
			{
				return ShowGuestQuestionPage(token, assignment.ReviewerName, account);
			}

			url = await OpenReviewAsync(review, assignment, signInGuest: true);
			return CompletePreviewLogin(url);
			}
		}

		/// <summary>Lets an already signed-in invitee choose their real account or the explicitly separate guest identity.</summary>
		[HttpPost]
		[ActionName("Index")]
		public async System.Threading.Tasks.Task<ActionResult> Enter(string token, bool asGuest = false)
		{
			using (Ixrovik.Security.SystemContentScope.Enter())
			{
			var (assignment, review, failure) = await LoadLinkAsync(token);
			if (failure != null)
			{
				return failure;
			}

			if (!string.IsNullOrWhiteSpace(assignment.ReviewerUserName) && !PreviewUserHelper.IsPreviewUserName(assignment.ReviewerUserName))
			{
				// The POST comes from the question page, so its RawUrl cannot serve as the return
				// link; the GET link is rebuilt from the token, which is escaped because it is
				// passed through unchanged.
				var gatewayReturn = "/ixrovik/review-preview-login?token=" + Uri.EscapeDataString(token);
				var (target, gateway) = await OpenForAccountAsync(review, assignment, gatewayReturn);
				return target != null
					? JsonResult(new ReviewLinkTargetResponse { Target = target })
					: JsonResult(new ReviewLinkGatewayResponse { Gateway = gateway });
			}

			if (SignedInAsInvitedAccount(assignment))
			{
				return JsonResult(new ReviewLinkTargetResponse { Target = await OpenReviewAsync(review, assignment, signInGuest: false) });
			}

			var account = SignedInAccountName();
			// asGuest is the visitor's explicit choice on the question page; without it a
			// signed-in account is never replaced by a guest identity.
			if (account != null && !asGuest)
			{
				// A 409 with Ask = true tells the question page to offer the choice;
				// TrySkipIisCustomErrors keeps IIS from replacing the JSON body with its error
				// page.
				Response.StatusCode = 409;
				Response.TrySkipIisCustomErrors = true;
				return JsonResult(new ReviewLinkAskResponse { Ask = true, Account = account });
			}

			return JsonResult(new ReviewLinkTargetResponse { Target = await OpenReviewAsync(review, assignment, signInGuest: true) });
			}
		}

		private async Task<(ReviewAssignment Assignment, Review Review, ActionResult Failure)> LoadLinkAsync(string token)
		{
			// Both null and non-GUID text give 400 before any store lookup, so the store only ever
			// receives a parsed Guid.
			if (string.IsNullOrEmpty(token) || !Guid.TryParse(token, out var tokenGuid))
			{
				return (null, null, new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid token"));
			}

			var assignment = await _reviewStore.GetAssignmentByTokenAsync(tokenGuid);
			if (assignment == null)
			{
				return (null, null, new HttpStatusCodeResult(HttpStatusCode.NotFound, "Assignment not found"));
			}

			var review = await _reviewStore.GetReviewAsync(assignment.ReviewId);
			if (review == null)
			{
				return (null, null, new HttpStatusCodeResult(HttpStatusCode.NotFound, "Review not found"));
			}

			// A review with no expiry never expires; the comparison is in UTC on both sides.
			if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow)
			{
				return (null, null, new HttpStatusCodeResult(HttpStatusCode.Gone, "Review has expired"));
			}

			// This runs before the callers check ReviewerUserName, so an email-only invitation
			// whose address matches an account follows the account path on this same request.
			await NameInvitedAccountAsync(assignment);

			return (assignment, review, null);
		}

		/// <summary>
		/// An invitation addressed by email alone is tied to the matching account the first time that account opens it —
		/// from then on it behaves as an account invitation, and the reviewer keeps the link across their own guest
		/// detour instead of always meeting the account gateway.
		/// </summary>
		private async Task NameInvitedAccountAsync(ReviewAssignment assignment)
		{
			if (!string.IsNullOrWhiteSpace(assignment.ReviewerUserName))
			{
				return;
			}

			// No account found means the invitation stays email-addressed and keeps using the
			// guest flow.
			var account = await ReviewerAccounts.FindByEmailAsync(assignment.ReviewerEmail);
			if (string.IsNullOrWhiteSpace(account))
			{
				return;
			}

			await _reviewStore.SetAssignmentReviewerUserNameAsync(assignment.AssignmentId, account);
			// The in-memory copy is updated as well as the store, so later checks on this request
			// see the account name without reloading.
			assignment.ReviewerUserName = account;
		}

		private async Task<string> OpenReviewAsync(Review review, ReviewAssignment assignment, bool signInGuest)
		{
			// The unlock cookie and its signed value share one expiry, 30 days from now; for
			// example, opened at noon on one day, both stop working at noon thirty days later.
			var expiresAt = DateTime.UtcNow.AddDays(30);
			var unlockVal = ReviewUnlockCookieHelper.GenerateAssignmentCookie(review.ReviewId, assignment.AssignmentId, expiresAt);
			var unlockCookie = new HttpCookie("ixrovik-review-assignment", unlockVal)
			{
				HttpOnly = true,
				Secure = Request.IsSecureConnection,
				SameSite = SameSiteMode.Lax,
				Expires = expiresAt
			};

			var memberships = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);

			if (signInGuest)
			{
				// The guest sign-in happens before the target is computed and the cookie is added,
				// so any failure in the target lookup happens after the identity has already
				// changed.
				PreviewUserHelper.LoginPreviewUser(
					assignment.AssignmentId,
					assignment.ReviewerName,
					assignment.ReviewerEmail
				);
			}

			var target = await ReviewPreviewLoginTarget.ForAsync(review, memberships);
			Response.Cookies.Add(unlockCookie);

			return target;
		}

		/// <summary>
		/// Whether the browser sent the session cookie with this navigation. The fresh-session grant rides in the session,
		/// so a navigation without it visibly resets the session instead. Sec-Fetch-Site: same-origin (or same-site)
		/// proves the request is ours and its cookies apply — including Lax-restricted SameSite=Lax cookies on redirect
		/// chains. none is a direct typed or pasted URL, whose cookies apply as well. Cross-site is
		/// conclusive (cookies withheld). An absent hint — old or hint-stripping browser — stays conclusive cookie-less,
		/// since preview entry is a local GET whose modern clients always send the hint.
		/// Public for unit testing.
		/// </summary>
		public static bool SessionCookieWasSent(string secFetchSite)
		{
			// Only these three hint values count as proof that the cookie was sent; anything else,
			// including a missing header (null), returns false.
			return string.Equals(secFetchSite, "none", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(secFetchSite, "same-origin", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(secFetchSite, "same-site", StringComparison.OrdinalIgnoreCase);
		}

		private string SignedInAccountName()
		{
			var user = AmbientUser;
			if (user == null || !user.IsAuthenticated)
			{
				return null;
			}

			if (IsReviewGuest(user))
			{
				// This also keeps a preview guest from being offered the account question.
				return null; // A guest told us who they are; asking again answers nothing.
			}

			return SignedInName(user);
		}

		private bool SignedInAsInvitedAccount(ReviewAssignment assignment)
		{
			var user = AmbientUser;
			return user != null
				&& user.IsAuthenticated
				&& !IsReviewGuest(user)
				&& ReviewAuthorizationService.AssignmentMatchesUser(assignment, user.UserName, user.Email);
		}

		private static bool IsReviewGuest(IUserContext user)
		{
			// A guest is detected either by the limited flag or by the preview user-name form, so
			// either marker alone is enough.
			return user.IsLimitedPreviewUser || PreviewUserHelper.IsPreviewUserName(user.UserName);
		}

		private string SignedInName(IUserContext user)
		{
			if (!IsReviewGuest(user))
			{
				return string.IsNullOrWhiteSpace(user.DisplayName) ? user.UserName : user.DisplayName;
			}

			// A guest's own display name is preferred over the ambient user's, which may hold the
			// internal preview user name.
			var guestName = _previewProvider?.GetContext()?.User?.DisplayName;
			if (!string.IsNullOrWhiteSpace(guestName))
			{
				return guestName;
			}

			// A display name shaped like a preview user name is internal and never shown, so the
			// fallback name is used instead.
			if (!string.IsNullOrWhiteSpace(user.DisplayName) && !PreviewUserHelper.IsPreviewUserName(user.DisplayName))
			{
				return user.DisplayName;
			}

			return ReviewGuestFallbackName;
		}

		private ActionResult ShowGuestQuestionPage(string token, string reviewerName, string accountName)
		{
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
			Response.Cache.SetNoStore();
			// Both headers keep the question page, which posts the visitor's choice, from being
			// framed by another site.
			Response.Headers["X-Frame-Options"] = "DENY";
			Response.Headers["Content-Security-Policy"] = "frame-ancestors 'none'";
			// The question page receives the readable CSRF cookie name so its script can send the
			// matching token with the POST.
			var csrfCookie = RealtimeCsrfPolicy.CookieNamesFor(CreateCsrfFacts(Request)).Readable;

			return Content(
				ReviewPreviewGuestQuestionPage.BuildHtml(token, reviewerName, accountName, csrfCookie, LinkPath),
				"text/html",
				Encoding.UTF8);
		}

		private ActionResult CompletePreviewLogin(string targetUrl)
		{
			// The completion page must not be cached, because replaying it would navigate without
			// running the invitation checks again.
			Response.Cache.SetCacheability(HttpCacheability.NoCache);
			Response.Cache.SetNoStore();
			return Content(ReviewPreviewRuntimeCompletionPage.BuildHtml(targetUrl), "text/html", Encoding.UTF8);
		}

		/// <summary>
		/// The second leg of opening an account-addressed invitation: the reviewer has signed in and is
		/// sent back to here, where the named account is confirmed before the preview opens. Disagreement
		/// gets an explanation and a way past the invitation rather than access — granting on farce would
		/// leave two people collaborating under one identity.
		/// </summary>
		private async Task<(string Target, string Gateway)> OpenForAccountAsync(Review review, ReviewAssignment assignment, string linkUrl)
		{
			var user = AmbientUser;
			// Not signed in is the first leg: the gateway offers sign-in with a return to the
			// link.
			if (!user.IsAuthenticated)
			{
				return (null, LoginGatewayHtml(assignment.ReviewerName, linkUrl));
			}

			// Only the account name is compared here, not the email, because the assignment is
			// bound to that exact account.
			if (!ReviewAuthorizationService.UserNameMatches(assignment.ReviewerUserName, user.UserName))
			{
				return (null, LoginGatewayHtml(assignment.ReviewerName, linkUrl, SignedInName(user)));
			}

			var target = await OpenReviewAsync(review, assignment, signInGuest: false);
			return (target, null);
		}

		private string LoginGatewayHtml(string reviewerName, string linkUrl, string signedInName = null)
		{
			if (!string.IsNullOrWhiteSpace(signedInName))
			{
				// The 403 is set only for the wrong-account case; a plain sign-in prompt stays
				// 200.
				Response.StatusCode = 403;
				Response.TrySkipIisCustomErrors = true;
			}

			var configuredLoginPage = AmbientSites.GetByName("shell")?.LoginPage;
			var returnUrl = ReviewPreviewLoginRedirectUrl.EnsureShellSite(linkUrl);
			var loginUrl = ReviewPreviewLoginRedirectUrl.BuildLoginRedirectUrl(configuredLoginPage, returnUrl);
			return ReviewPreviewLoginGatewayPage.BuildHtml(reviewerName, loginUrl, signedInName);
		}
	}

	/// <summary>
	/// Renders the account gateway shown to an invited reviewer who is not — or not as the right account.
	/// Same gate Ixrovik.Editor draws, so logging in feels like one place, and the way forward is always
	/// a way out: switch accounts, or carry on without the invitation as a guest.
	/// </summary>
	public static class ReviewPreviewLoginGatewayPage
	{
		/// <summary>
		/// Builds the gateway page with a single plain link onward.
		/// </summary>
		/// <param name="reviewerName">The name under the invitation, or blank for an anonymous link.</param>
		/// <param name="loginUrl">Sign-in page with <c>returnUrl</c> pointing back at the invitation link.</param>
		/// <param name="signedInName">Non-null when the browser is signed in as <em>some other</em> account; null when nobody is.</param>
		public static string BuildHtml(string reviewerName, string loginUrl, string signedInName = null)
		{
			var wrongAccount = !string.IsNullOrWhiteSpace(signedInName);
			var heading = wrongAccount ? "Switch accounts to open this review" : "Sign in required";
			// Never send a wrong account into an invited editor session: the
			// invitation deliberately does not change Ixrovik.Core's user.
			var continueUrl = wrongAccount ? "/ixrovik" : (loginUrl ?? "/");
			// The href is HTML-encoded because loginUrl carries the escaped return link, which
			// contains & characters.
			var continueHref = WebUtility.HtmlEncode(continueUrl);
			var detail = wrongAccount
				? $"<p>You are signed in as <strong>{WebUtility.HtmlEncode(signedInName)}</strong>, but this invitation belongs to a different account.</p><p>Open the invitation link from your email in a private browser window and sign in with the invited account.</p><p>Or return to Ixrovik, sign out, and reopen the invitation link to sign in with the invited account.</p>"
				: "<p>This review link was sent to your account. Sign in to open the review.</p><p>After signing in you will be taken straight to the review.</p>";
			var greeting = string.IsNullOrWhiteSpace(reviewerName) ? "Hello," : "Hello " + WebUtility.HtmlEncode(reviewerName.Trim()) + ",";

			return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
<meta name=""robots"" content=""noindex"" />
<title>{heading}</title>
<style>{ReviewPreviewLoginGatewayPage.Styles}</style>
</head>
<body>
<main class=""card"">
<h1>{heading}</h1>
<p>{greeting}</p>
{detail}
<a class=""button"" href=""{continueHref}"">{(wrongAccount ? "Return to Ixrovik" : "Proceed to sign in")}</a>
</main>
</body>
</html>";
		}

		internal const string Styles = @"
	:root { color-scheme: light dark; }
	body {
		margin: 0;
		min-height: 100vh;
		display: flex;
		align-items: center;
		justify-content: center;
		font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, Helvetica, Arial, sans-serif;
		background: #f4f4f5;
		color: #18181b;
	}
	.card {
		max-width: 26rem;
		margin: 1.5rem;
		padding: 2rem 2.25rem;
		background: #ffffff;
		border: 1px solid #e4e4e7;
		border-radius: 0.75rem;
		box-shadow: 0 1px 3px rgba(0, 0, 0, 0.08);
	}
	h1 { font-size: 1.15rem; margin: 0 0 0.75rem; }
	p { font-size: 0.9rem; line-height: 1.5; margin: 0 0 0.75rem; color: #52525b; }
	.button {
		display: inline-block;
		margin-top: 0.5rem;
		padding: 0.55rem 1.1rem;
		border-radius: 0.5rem;
		background: #18181b;
		color: #ffffff;
		font-size: 0.9rem;
		text-decoration: none;
	}
	.button:hover { background: #3f3f46; }
	@media (prefers-color-scheme: dark) {
		body { background: #18181b; color: #fafafa; }
		.card { background: #27272a; border-color: #3f3f46; }
		p { color: #a1a1aa; }
		.button { background: #fafafa; color: #18181b; }
		.button:hover { background: #d4d4d8; }
	}
";
	}

	/// <summary>
	/// Where a reviewer landing on the preview links shell is sent to sign in. The redirect target names a
	/// path only, and sc_site is the explicit switch that keeps the page on the shell site.
	/// </summary>
	public static class ReviewPreviewLoginRedirectUrl
	{
		/// <summary>Used when the shell site configures no login page.</summary>
		public const string DefaultLoginPage = "/ixrovik/auth/login";
		private const string ShellSiteQuery = "sc_site=shell";

		/// <summary>
		/// The login page the shell site shows to anyone not signed in — which is how every reviewer meets
		/// this site, by emailed link. Empty or unconfigured falls back to the default sign-in page.
		/// </summary>
		public static string LoginPage()
		{
			return LoginPageOr(AmbientSites.GetByName("shell")?.LoginPage);
		}

		private static string LoginPageOr(string loginPage)
		{
			// Trim makes a configured value with stray spaces still usable; blank gives the
			// default page.
			return string.IsNullOrWhiteSpace(loginPage) ? DefaultLoginPage : loginPage.Trim();
		}

		/// <summary>Builds the sign-in redirect, returning to <paramref name="returnUrl"/> after authentication.</summary>
		/// <param name="loginPage">The page to redirect to; falls back to <see cref="DefaultLoginPage"/> when empty.</param>
		/// <param name="returnUrl">The link to return to after signing in; use "/" for the links site root.</param>
		public static string BuildLoginRedirectUrl(string loginPage, string returnUrl)
		{
			var login = LoginPageOr(loginPage);
			var target = string.IsNullOrWhiteSpace(returnUrl) ? "/" : returnUrl;

			// For example, "/login?x=1" plus return "/a" gives "/login?x=1&returnUrl=%2Fa".
			var separator = login.IndexOf("?", StringComparison.Ordinal) >= 0 ? "&" : "?";
			return login + separator + "returnUrl=" + Uri.EscapeDataString(target);
		}

		/// <summary>
		/// Appends the links-shell switch when absent, leaving any url the caller already pinned — to another shell
		/// or to no shell at all — untouched.
		/// </summary>
		public static string EnsureShellSite(string returnUrl)
		{
			if (string.IsNullOrWhiteSpace(returnUrl))
			{
				return "/?" + ShellSiteQuery;
			}

			// Any sc_site value the caller set, whatever its case, is kept rather than overridden.
			if (returnUrl.IndexOf("sc_site=", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return returnUrl;
			}

			// The query must go before the fragment: "/p?t=1#s" becomes "/p?t=1&sc_site=shell#s".
			var hashIndex = returnUrl.IndexOf("#", StringComparison.Ordinal);
			var path = hashIndex >= 0 ? returnUrl.Substring(0, hashIndex) : returnUrl;
			var hash = hashIndex >= 0 ? returnUrl.Substring(hashIndex) : string.Empty;

			var separator = path.IndexOf("?", StringComparison.Ordinal) >= 0 ? "&" : "?";
			return path + separator + ShellSiteQuery + hash;
		}
	}

	internal static class ReviewPreviewLoginTarget
	{
		internal static async Task<string> ForAsync(
			Review review,
			IEnumerable<CollectionItem> memberships,
			CancellationToken cancellationToken = default)
		{
			if (review == null)
			{
				throw new ArgumentNullException(nameof(review));
			}
			// The memberships are copied once, so a lazy sequence is enumerated a single time and
			// For sees the same list as the prefetch.
			var selections = new List<CollectionItem>(memberships ?? Array.Empty<CollectionItem>());
			var stores = ContractRowReads.Stores;
			var prefetch = new List<ContentRef>();
			foreach (var membership in selections)
			{
				if (membership == null || string.IsNullOrWhiteSpace(membership.Store) || membership.ItemId == Guid.Empty)
				{
					continue;
				}
				string locale;
				// A store that fails to resolve skips only that membership's prefetch; For still
				// considers it.
				try
				{
					locale = LocaleOf(membership, review) ?? stores?.Resolve(membership.Store)?.DefaultLocale;
				}
				catch (Exception)
				{
					continue;
				}
				// Without a locale no exact reference can be made, so the item is not prefetched.
				if (!string.IsNullOrWhiteSpace(locale))
				{
					prefetch.Add(new ContentRef(
						membership.Store,
						membership.ItemId,
						locale,
						VersionSelector.Current));
				}
			}

			if (stores != null && prefetch.Count > 0)
			{
				try
				{
					await ContentPrefetch.PrefetchAsync(
						storeId => stores.Resolve(storeId)?.Browse,
						null,
						prefetch,
						cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					// Cancellation propagates; any other prefetch failure is ignored because For
					// reads the rows directly anyway.
					throw;
				}
				catch (Exception)
				{
					// An unavailable descriptive cache simply falls through to
					// the exact shared row/history chain below.
				}
			}

			return For(review, selections);
		}

		internal static string For(Review review, IEnumerable<CollectionItem> memberships)
		{
			if (review == null)
			{
				throw new ArgumentNullException(nameof(review));
			}

			// The first membership that resolves wins, in collection order; if none do, the editor
			// root is used.
			foreach (var membership in memberships ?? Array.Empty<CollectionItem>())
			{
				if (membership == null
					|| string.IsNullOrWhiteSpace(membership.Store)
					|| membership.ItemId == Guid.Empty)
				{
					continue;
				}

				var current = Operations.ContractRowReads.Describe(
					membership.Store, membership.ItemId, LocaleOf(membership, review), membership.ItemVersion);
				// The described row must match the requested store (ordinal) and item, so a
				// redirected or substituted row does not choose the target.
				if (current != null
					&& string.Equals(current.StoreId, membership.Store, StringComparison.Ordinal)
					&& current.ItemId == membership.ItemId)
				{
					return PageUrl(review.ReviewId, current.StoreId, current.ItemId, current.Locale, current.Version);
				}

				// The index may be disposable. Only an already-typed archival Person drill-through has a
				// safe fallback: its selected store, direct row and immutable version remain authority.
				if (current == null && IsExact(membership) && StatesReadsAsPerson(membership.Store))
				{
					return PageUrl(
						review.ReviewId,
						membership.Store,
						membership.ItemId,
						membership.Language,
						membership.ItemVersion.GetValueOrDefault());
				}
			}

			return EditorRootUrl(review.ReviewId);
		}

		/// <summary>
		/// Read-route fallback only: the store owns the claim and validates it at read time. Never consulted by
		/// membership normalization, which stays extension-agnostic.
		/// </summary>
		private static bool StatesReadsAsPerson(string storeId)
		{
			try
			{
				return Content.PersonReadRoute.Extensions?.Of<Extensions.Attribution.IReadAttributionExtension>(storeId)?.ReadsAsPerson ?? false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static bool IsExact(CollectionItem membership)
		{
			// "*" means any language, and a missing or negative version is not a pinned version,
			// so neither counts as exact.
			return !string.IsNullOrWhiteSpace(membership.Language)
				&& membership.Language != "*"
				&& membership.ItemVersion.HasValue
				&& membership.ItemVersion.Value >= 0;
		}

		internal static string PageUrl(Guid reviewId, string storeId, Guid itemId, string locale, int version)
		{
			// The locale and store are escaped; Guids and the invariant-culture version need no
			// escaping.
			return "/ixrovik?itemid=" + itemId +
				"&lang=" + Uri.EscapeDataString(locale) +
				"&store=" + Uri.EscapeDataString(storeId) +
				"&version=" + version.ToString(System.Globalization.CultureInfo.InvariantCulture) +
				"&mode=preview" +
				"&reviewId=" + reviewId +
				"&workspace=editor" +
				"&sidebar=reviews" +
				"&noTour=true";
		}

		internal static string EditorRootUrl(Guid reviewId)
		{
			return "/ixrovik" +
				"?mode=preview" +
				"&reviewId=" + reviewId +
				"&workspace=editor" +
				"&sidebar=reviews" +
				"&noTour=true";
		}

		private static string LocaleOf(CollectionItem membership, Review review)
		{
			// A membership's own language wins; the review language is used only when it names a
			// single locale, not "*" or "mixed".
			if (!string.IsNullOrWhiteSpace(membership.Language) && membership.Language != "*")
			{
				return membership.Language;
			}

			var language = review.Language;
			return !string.IsNullOrWhiteSpace(language) && language != "*" && language != "mixed"
				? language
				: null;
		}
	}

	/// <summary>
	/// The minimal page that completes preview entry for an emailed reviewer. It performs exactly one
	/// navigation, by meta refresh, script and a plain link.
	/// </summary>
	public static class ReviewPreviewRuntimeCompletionPage
	{
		/// <summary>Returns a page that navigates to the target URL, or to the editor root when none is given.</summary>
		public static string BuildHtml(string targetUrl)
		{
			// An empty target opens the editor root so the page always navigates somewhere.
			var safeTarget = string.IsNullOrWhiteSpace(targetUrl) ? "/ixrovik" : targetUrl;
			var htmlAttribute = System.Web.HttpUtility.HtmlEncode(safeTarget);
			// The target goes into HTML and a script, so each context gets its own encoding;
			// JavaScriptStringEncode also adds the quotes.
			var scriptString = System.Web.HttpUtility.JavaScriptStringEncode(safeTarget, addDoubleQuotes: true);

			return $@"<!doctype html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"">
  <meta http-equiv=""cache-control"" content=""no-store"">
  <meta http-equiv=""refresh"" content=""0;url={htmlAttribute}"">
  <title>Opening review</title>
</head>
<body>
  <p>Opening review... <a href=""{htmlAttribute}"">Continue</a></p>
  <script>location.replace({scriptString});</script>
</body>
</html>";
		}
	}
}
