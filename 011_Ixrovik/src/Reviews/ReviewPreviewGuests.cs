/*
 * Decides whether a preview request belongs to a review guest and, if so, which pages that guest
 * may see. BindAsync turns the signed assignment cookie, plus the unlock cookie where the review
 * demands one, into a binding that holds only the review and assignment ids. ScopeAsync and
 * PagesByStoreAsync take that binding later and reopen the review through the same OpenAsync
 * check, so a review that expired or was removed after binding is caught on every call. Pages come
 * from the review's collection memberships, either filtered to one store or grouped by store. The
 * second class renders the page that asks a signed-in user whether to continue as the guest and
 * posts the answer from the browser.
 */
namespace Ixrovik.Reviews
{
	/// <summary>
	/// The IPreviewReviewGuests implementation over the editor store.
	///
	/// BindAsync checks the two signed cookies exactly as the guest path
	/// does before a guest acts: the assignment cookie names a live id,
	/// the assignment belongs to the review, the review has not ended,
	/// and an unlock-gated review carries its unlock cookie.  A request
	/// without one binds nothing - the preview falls through to plain
	/// preview identity rather than half-binding a review.
	/// </summary>
	internal sealed class ReviewPreviewGuests : Ixrovik.PersonPreview.IPreviewReviewGuests
	{
		/// <summary>
		/// The store facts - the two reads the guest path also uses,
		/// named the way the guest path names them.  The Over sibling
		/// below is the production shape over the stores.
		/// </summary>
		private readonly IReviewGuestFacts _facts;
		/// <summary>
		/// Clock read only by OpenAsync to compare against the review's expiry.
		/// </summary>
		private readonly System.Func<System.DateTime> _utcNow;
		/// <summary>
		/// Turns raw assignment cookie text into a validated cookie, or null when validation fails.
		/// </summary>
		private readonly System.Func<string, SignedReviewAssignmentCookie> _assignmentCookie;
		/// <summary>
		/// Takes review id, assignment id and unlock cookie text, and reports whether that unlock
		/// cookie is valid for exactly that pair.
		/// </summary>
		private readonly System.Func<System.Guid, System.Guid, string, bool> _unlockCookie;

		/// <summary>
		/// Each delegate may be supplied in place of its default. Only the facts are required, and
		/// a null facts object throws at construction.
		/// </summary>
		internal ReviewPreviewGuests(
			IReviewGuestFacts facts,
			System.Func<System.DateTime> utcNow = null,
			System.Func<string, SignedReviewAssignmentCookie> assignmentCookie = null,
			System.Func<System.Guid, System.Guid, string, bool> unlockCookie = null)
		{
			_facts = facts ?? throw new System.ArgumentNullException(nameof(facts));
			// The default clock is UTC, matching the ExpiresAtUtc value it is compared with.
			_utcNow = utcNow ?? (() => System.DateTime.UtcNow);
			// The default validation reports failure as null rather than throwing, so BindAsync
			// treats a forged or malformed cookie the same as a missing one.
			_assignmentCookie = assignmentCookie ?? (value =>
				ReviewUnlockCookieHelper.TryValidateAssignmentCookie(value, out SignedReviewAssignmentCookie cookie) ? cookie : null);
			_unlockCookie = unlockCookie ?? ReviewUnlockCookieHelper.ValidateUnlockToken;
		}

		/// <summary>
		/// Production wiring: real stores behind StoreFacts, with the default clock and cookie
		/// validators.
		/// </summary>
		internal static ReviewPreviewGuests Over(
			ReviewStore reviews,
			Ixrovik.Services.ItemCollectionStore collections)
			=> new ReviewPreviewGuests(new StoreFacts(reviews, collections));

		public async System.Threading.Tasks.Task<Ixrovik.PersonPreview.PreviewReviewBinding> BindAsync(
			Ixrovik.PersonPreview.PreviewPerson person,
			System.Func<string, string> requestCookie,
			System.Threading.CancellationToken cancellationToken)
		{
			// Only a person whose user name passes the preview-user check can be bound. Any other
			// person, or a request with no cookie reader, gets null and stays plain preview
			// identity.
			if (person is null || requestCookie is null || !PreviewUserHelper.IsPreviewUserName(person.UserName))
				return null;

			// The assignment cookie has a fixed name, while the unlock cookie read below is named
			// per review.
			string signedCookie = requestCookie("ixrovik-review-assignment");
			SignedReviewAssignmentCookie signed = string.IsNullOrWhiteSpace(signedCookie)
				? null
				: _assignmentCookie(signedCookie);
			// A blank cookie and a cookie that fails validation both end here without touching the
			// stores.
			if (signed is null)
				return null;

			(ReviewAssignment assignment, Review review) = await OpenAsync(
				signed.ReviewId,
				signed.AssignmentId).ConfigureAwait(false);
			if (assignment is null || review is null)
				return null;

			// A review with a secret hash is unlock-gated. One without a secret binds on the
			// assignment cookie alone.
			if (!string.IsNullOrEmpty(review.SecretHash))
			{
				string unlockCookie = requestCookie(ReviewUnlockCookieHelper.GetCookieName(review.ReviewId));
				// The unlock cookie is checked against both the review and the assignment, so an
				// unlock cookie issued for another assignment of the same review is refused.
				if (string.IsNullOrWhiteSpace(unlockCookie) || !_unlockCookie(review.ReviewId, assignment.AssignmentId, unlockCookie))
					return null;
			}

			return new Ixrovik.PersonPreview.PreviewReviewBinding(review.ReviewId, assignment.AssignmentId);
		}

		/// <summary>
		/// Unlike BindAsync, null arguments throw here, while a review that ended comes back as a
		/// refusal rather than an exception.
		/// </summary>
		public async System.Threading.Tasks.Task<Ixrovik.PersonPreview.PreviewReviewGuestScope> ScopeAsync(
			Ixrovik.PersonPreview.PreviewReviewBinding binding,
			Ixrovik.Content.ActingSubject guest,
			string storeId,
			System.Threading.CancellationToken cancellationToken)
		{
			if (binding is null)
				throw new System.ArgumentNullException(nameof(binding));
			if (guest is null)
				throw new System.ArgumentNullException(nameof(guest));

			(ReviewAssignment assignment, Review review) = await OpenAsync(
				binding.ReviewId,
				binding.AssignmentId).ConfigureAwait(false);
			if (assignment is null || review is null)
				return Refused("preview-review-ended", "The review this preview belongs to has ended (it expired or was removed); open the invitation link again.");

			// A null membership result is treated as empty, which leads to the "not served"
			// refusal.
			System.Collections.Generic.IEnumerable<Ixrovik.Services.CollectionItem> memberships =
				await _facts.MembershipsAsync(review.CollectionId).ConfigureAwait(false);
			// Keeps memberships with a real item id whose store equals storeId under ordinal
			// comparison, so "Web" and "web" are different stores. Each surviving membership
			// becomes one page carrying its language, version and subitem flag.
			System.Collections.Generic.List<Ixrovik.Extensions.Preview.PersonPreviewReviewPage> pages = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
				System.Linq.Enumerable.Where(memberships ?? System.Linq.Enumerable.Empty<Ixrovik.Services.CollectionItem>(), membership =>
					membership != null && membership.ItemId != System.Guid.Empty && string.Equals(membership.Store, storeId, System.StringComparison.Ordinal)),
				membership => new Ixrovik.Extensions.Preview.PersonPreviewReviewPage(
					membership.ItemId,
					membership.Language,
					membership.ItemVersion,
					membership.IncludeSubitems)));

			// A review whose collection holds pages only in other stores is refused for this store
			// rather than given an empty scope.
			if (pages.Count == 0)
				return Refused("preview-review-guest-not-served", "The review this preview belongs to holds no page of this content store.");

			return new Ixrovik.PersonPreview.PreviewReviewGuestScope(
				new Ixrovik.Extensions.Preview.PersonPreviewReviewGuest(
					guest,
					review.ReviewId,
					storeId,
					pages),
				null);
		}

		/// <summary>
		/// Unlike ScopeAsync, an ended review yields an empty dictionary, not a refusal.
		/// </summary>
		public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<string, Ixrovik.Extensions.Preview.PersonPreviewReviewGuest>> PagesByStoreAsync(
			Ixrovik.PersonPreview.PreviewReviewBinding binding,
			Ixrovik.Content.ActingSubject guest,
			System.Threading.CancellationToken cancellationToken)
		{
			if (binding is null)
				throw new System.ArgumentNullException(nameof(binding));
			if (guest is null)
				throw new System.ArgumentNullException(nameof(guest));

			System.Collections.Generic.Dictionary<string, Ixrovik.Extensions.Preview.PersonPreviewReviewGuest> result =
				new System.Collections.Generic.Dictionary<string, Ixrovik.Extensions.Preview.PersonPreviewReviewGuest>(System.StringComparer.Ordinal);

			(ReviewAssignment assignment, Review review) = await OpenAsync(
				binding.ReviewId,
				binding.AssignmentId).ConfigureAwait(false);
			if (assignment is null || review is null)
				return result;

			System.Collections.Generic.IEnumerable<Ixrovik.Services.CollectionItem> memberships =
				await _facts.MembershipsAsync(review.CollectionId).ConfigureAwait(false);
			// Memberships with a blank store name are dropped, and the rest are grouped by store
			// name with ordinal comparison. For example, memberships in stores "a", "a" and "b"
			// give two entries: "a" with two pages and "b" with one. Within each group the pages
			// keep membership order.
			foreach (System.Linq.IGrouping<string, Ixrovik.Services.CollectionItem> group in System.Linq.Enumerable.GroupBy(
				System.Linq.Enumerable.Where(
					memberships ?? System.Linq.Enumerable.Empty<Ixrovik.Services.CollectionItem>(),
					membership => membership != null && membership.ItemId != System.Guid.Empty && !string.IsNullOrWhiteSpace(membership.Store)),
				membership => membership.Store,
				System.StringComparer.Ordinal))
			{
				// Each entry wraps the same guest and review id, but under its own store key and
				// page list.
				result[group.Key] = new Ixrovik.Extensions.Preview.PersonPreviewReviewGuest(
					guest,
					review.ReviewId,
					group.Key,
					System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
						group,
						membership => new Ixrovik.Extensions.Preview.PersonPreviewReviewPage(
							membership.ItemId,
							membership.Language,
							membership.ItemVersion,
							membership.IncludeSubitems))));
			}

			return result;
		}

		/// <summary>
		/// Shared gate for every method: it returns both the assignment and the review, or a pair
		/// of nulls when any check fails.
		/// </summary>
		private async System.Threading.Tasks.Task<(ReviewAssignment Assignment, Review Review)> OpenAsync(
			System.Guid reviewId,
			System.Guid assignmentId)
		{
			// Empty ids short-circuit before any store read.
			if (reviewId == System.Guid.Empty || assignmentId == System.Guid.Empty)
				return (null, null);

			ReviewAssignment assignment = await _facts.AssignmentAsync(assignmentId).ConfigureAwait(false);
			// The assignment is loaded first and must point back at the requested review. This
			// stops a cookie from pairing one review's assignment with another review.
			if (assignment is null || assignment.ReviewId != reviewId)
				return (null, null);

			Review review = await _facts.ReviewAsync(reviewId).ConfigureAwait(false);
			// The loaded review's own id is compared as well, not just trusted from the lookup
			// key.
			if (review is null || review.ReviewId != reviewId)
				return (null, null);

			// The comparison is strict, so a review expiring at 10:00:00 is still open at exactly
			// 10:00:00 and closed at 10:00:01. A review with no expiry never closes here.
			if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < _utcNow())
				return (null, null);

			return (assignment, review);
		}

		/// <summary>
		/// Every return of ScopeAsync holds either a guest or a refusal, never both. This helper
		/// builds the refusal half with status 403, a stable code and a user-facing message.
		/// </summary>
		private static Ixrovik.PersonPreview.PreviewReviewGuestScope Refused(string code, string message)
			=> new Ixrovik.PersonPreview.PreviewReviewGuestScope(
				null,
				new Ixrovik.PersonPreview.PreviewRefusal(403, code, message));

		/// <summary>
		/// The production facts: the two stores the guest path reads,
		/// narrowed to the read each does.
		/// </summary>
		private sealed class StoreFacts : IReviewGuestFacts
		{
			private readonly ReviewStore _reviews;
			private readonly Ixrovik.Services.ItemCollectionStore _collections;

			/// <summary>
			/// Null stores are rejected here, so the read methods below need no checks.
			/// </summary>
			internal StoreFacts(ReviewStore reviews, Ixrovik.Services.ItemCollectionStore collections)
			{
				_reviews = reviews ?? throw new System.ArgumentNullException(nameof(reviews));
				_collections = collections ?? throw new System.ArgumentNullException(nameof(collections));
			}

			public async System.Threading.Tasks.Task<ReviewAssignment> AssignmentAsync(System.Guid assignmentId)
				=> await _reviews.GetAssignmentByIdAsync(assignmentId).ConfigureAwait(false);

			public async System.Threading.Tasks.Task<Review> ReviewAsync(System.Guid reviewId)
				=> await _reviews.GetReviewAsync(reviewId).ConfigureAwait(false);

			/// <summary>
			/// The collection store's task is passed through directly instead of being awaited.
			/// </summary>
			public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Ixrovik.Services.CollectionItem>> MembershipsAsync(System.Guid collectionId)
				=> _collections.GetCollectionItemsAsync(collectionId);
		}
	}

	/// <summary>
	/// The guest question's HTML. The token reaches the script through
	/// JS content encoding, where any other escaping would let a crafted
	/// token break out of the string literal.
	/// </summary>
	public static class ReviewPreviewGuestQuestionPage
	{
		/// <summary>
		/// Where staying signed in leads.
		/// </summary>
		public const string StayUrl = "/ixrovik";

		/// <summary>
		/// Builds a complete standalone HTML document. Only the token, cookie name and post URL
		/// reach the script, through the config object, while the account and reviewer names are
		/// HTML-encoded into the markup.
		/// </summary>
		public static string BuildHtml(string token, string reviewerName, string accountName, string antiForgeryCookieName, string postUrl)
		{
			// A signed-in account decides the title, whether the account name is shown, and
			// whether the page opens in the ask state or the pending state.
			bool signedIn = !string.IsNullOrWhiteSpace(accountName);
			// A blank reviewer name falls back to generic wording, and a non-blank one is trimmed
			// before encoding.
			string guest = string.IsNullOrWhiteSpace(reviewerName) ? "the invited reviewer" : reviewerName.Trim();
			// JavaScriptStringEncode with quotes enabled yields a complete quoted string literal
			// for each value, so the object is a valid script literal. Null inputs become empty
			// strings.
			string config = "{" +
				"\"token\":" + System.Web.HttpUtility.JavaScriptStringEncode(token ?? string.Empty, true) + "," +
				"\"cookie\":" + System.Web.HttpUtility.JavaScriptStringEncode(antiForgeryCookieName ?? string.Empty, true) + "," +
				"\"url\":" + System.Web.HttpUtility.JavaScriptStringEncode(postUrl ?? string.Empty, true) + "" +
				"}";

			// The data-state attribute on main drives the CSS rules that hide every block except
			// the one for the current state. In the pending state the script immediately posts
			// asGuest false. A 409 answer switches the page to ask and fills in the account name
			// from the reply. Continue disables itself and posts asGuest true. A non-JSON reply, a
			// thrown error or a non-OK status sets the failed state. A gateway string replaces the
			// whole document. Otherwise location.replace moves to the target, defaulting to the
			// home path. The anti-forgery header is sent only when the named cookie is present and
			// decodes.
			return "<!DOCTYPE html>\n" +
				"<html lang=\"en\">\n" +
				"<head>\n" +
				"<meta charset=\"utf-8\" />\n" +
				"<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\n" +
				"<meta name=\"robots\" content=\"noindex\" />\n" +
				"<title>" + (signedIn ? "You&#39;re signed in as " + System.Net.WebUtility.HtmlEncode(accountName.Trim()) : "Opening review") + "</title>\n" +
				"<style>\n" +
				"	:root { color-scheme: light dark; }\n" +
				"	body {\n" +
				"		margin: 0;\n" +
				"		min-height: 100vh;\n" +
				"		display: flex;\n" +
				"		align-items: center;\n" +
				"		justify-content: center;\n" +
				"		font-family: -apple-system, BlinkMacSystemFont, \"Segoe UI\", Roboto, Helvetica, Arial, sans-serif;\n" +
				"		background: #f4f4f5;\n" +
				"		color: #18181b;\n" +
				"	}\n" +
				"	.card {\n" +
				"		max-width: 26rem;\n" +
				"		margin: 1.5rem;\n" +
				"		padding: 2rem 2.25rem;\n" +
				"		background: #ffffff;\n" +
				"		border: 1px solid #e4e4e7;\n" +
				"		border-radius: 0.75rem;\n" +
				"		box-shadow: 0 1px 3px rgba(0, 0, 0, 0.08);\n" +
				"	}\n" +
				"	h1 { font-size: 1.15rem; margin: 0 0 0.75rem; }\n" +
				"	p { font-size: 0.9rem; line-height: 1.5; margin: 0 0 0.75rem; color: #52525b; }\n" +
				"	.button {\n" +
				"		display: inline-block;\n" +
				"		margin-top: 0.5rem;\n" +
				"		padding: 0.55rem 1.1rem;\n" +
				"		border-radius: 0.5rem;\n" +
				"		background: #18181b;\n" +
				"		color: #ffffff;\n" +
				"		font-size: 0.9rem;\n" +
				"		text-decoration: none;\n" +
				"	}\n" +
				"	.button:hover { background: #3f3f46; }\n" +
				"	@media (prefers-color-scheme: dark) {\n" +
				"		body { background: #18181b; color: #fafafa; }\n" +
				"		.card { background: #27272a; border-color: #3f3f46; }\n" +
				"		p { color: #a1a1aa; }\n" +
				"		.button { background: #fafafa; color: #18181b; }\n" +
				"		.button:hover { background: #d4d4d8; }\n" +
				"	}\n\n" +
				"	.secondary { background: transparent; color: inherit; border: 1px solid #d4d4d8; margin-left: 0.5rem; }\n" +
				"	.secondary:hover { background: transparent; border-color: #a1a1aa; }\n" +
				"	button.button { border: 0; cursor: pointer; font: inherit; }\n" +
				"	button.button:disabled { opacity: 0.6; cursor: default; }\n" +
				"	.hint { font-size: 0.8rem; margin-top: 1rem; }\n" +
				"	.failed { color: #b91c1c; }\n" +
				"	[data-state=\"pending\"] .ask, [data-state=\"pending\"] .failed, [data-state=\"ask\"] .pending, [data-state=\"ask\"] .failed,\n" +
				"	[data-state=\"failed\"] .pending, [data-state=\"failed\"] .ask { display: none; }\n" +
				"	@media (prefers-color-scheme: dark) {\n" +
				"		.secondary { background: transparent; color: #fafafa; border-color: #52525b; }\n" +
				"		.failed { color: #f87171; }\n" +
				"	}\n" +
				"</style>\n" +
				"</head>\n" +
				"<body>\n" +
				"<main class=\"card\" id=\"review-guest\" data-testid=\"review-guest-question\" data-state=\"" + (signedIn ? "ask" : "pending") + "\">\n" +
				"<p class=\"pending\">Opening review...</p>\n" +
				"<noscript><p>This page needs JavaScript to open the review.</p></noscript>\n" +
				"<div class=\"ask\">\n" +
				"<h1>You&#39;re signed in as <span id=\"review-guest-account\" data-testid=\"review-guest-account\">" + (signedIn ? System.Net.WebUtility.HtmlEncode(accountName.Trim()) : string.Empty) + "</span></h1>\n" +
				"<p>This link opens the review as the guest <strong>" + System.Net.WebUtility.HtmlEncode(guest) + "</strong>. If you continue, you are signed out of your account in this browser.</p>\n" +
				"<button type=\"button\" class=\"button\" id=\"review-guest-continue\" data-testid=\"review-guest-continue\">Continue as guest</button><a class=\"button secondary\" href=\"/ixrovik\" data-testid=\"review-guest-stay\">Stay signed in</a>\n" +
				"<p class=\"hint\">To stay signed in and open the review, use a private window.</p>\n" +
				"</div>\n" +
				"<p class=\"failed\" data-testid=\"review-guest-failed\">This link could not be opened. <a href=\"/ixrovik\">Go to Ixrovik</a></p>\n" +
				"</main>\n" +
				"<script>\n" +
				"(function () {\n" +
				"	var config = " + config + ";\n" +
				"	var root = document.getElementById(\"review-guest\");\n" +
				"	var continueButton = document.getElementById(\"review-guest-continue\");\n" +
				"	function readCookie(name) {\n" +
				"		var prefix = encodeURIComponent(name) + \"=\";\n" +
				"		var parts = document.cookie.split(\";\");\n" +
				"		for (var i = 0; i < parts.length; i++) {\n" +
				"			var part = parts[i].trim();\n" +
				"			if (part.indexOf(prefix) === 0) {\n" +
				"				try { return decodeURIComponent(part.substring(prefix.length)); } catch (e) { return \"\"; }\n" +
				"			}\n" +
				"		}\n" +
				"		return \"\";\n" +
				"	}\n" +
				"	function enter(asGuest) {\n" +
				"		var headers = { \"Content-Type\": \"application/json\", \"X-Ixrovik-Request\": \"fetch\" };\n" +
				"		var antiForgeryToken = readCookie(config.cookie);\n" +
				"		if (antiForgeryToken) headers[\"X-Ixrovik-CSRF-Token\"] = antiForgeryToken;\n" +
				"		return fetch(config.url, {\n" +
				"			method: \"POST\",\n" +
				"			credentials: \"same-origin\",\n" +
				"			headers: headers,\n" +
				"			body: JSON.stringify({ token: config.token, asGuest: asGuest })\n" +
				"		}).then(function (response) {\n" +
				"			if (response.status === 409) {\n" +
				"				return response.json().then(function (answer) {\n" +
				"					document.getElementById(\"review-guest-account\").textContent = answer.account || \"\";\n" +
				"					document.title = \"You're signed in as \" + (answer.account || \"\");\n" +
				"					continueButton.disabled = false;\n" +
				"					root.setAttribute(\"data-state\", \"ask\");\n" +
				"				});\n" +
				"			}\n" +
				"			if ((response.headers.get(\"Content-Type\") || \"\").indexOf(\"application/json\") !== 0) throw new Error(\"HTTP \" + response.status);\n" +
				"			return response.json().then(function (answer) {\n" +
				"				if (typeof answer.gateway === \"string\") {\n" +
				"					document.open();\n" +
				"					document.write(answer.gateway);\n" +
				"					document.close();\n" +
				"					return;\n" +
				"				}\n" +
				"				if (!response.ok) throw new Error(\"HTTP \" + response.status);\n" +
				"				location.replace(answer.target || \"/ixrovik\");\n" +
				"			});\n" +
				"		}).catch(function () {\n" +
				"			root.setAttribute(\"data-state\", \"failed\");\n" +
				"		});\n" +
				"	}\n" +
				"	continueButton.addEventListener(\"click\", function () {\n" +
				"		continueButton.disabled = true;\n" +
				"		enter(true);\n" +
				"	});\n" +
				"	if (root.getAttribute(\"data-state\") === \"pending\") enter(false);\n" +
				"})();\n" +
				"</script>\n" +
				"</body>\n" +
				"</html>";
		}
	}
}
