using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Ixrovik.Services;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Mvc.Controllers;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using Settings = Sitecore.Configuration.Settings;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Handles review link validation, cookie setup, and redirect to preview page
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class ReviewPreviewLoginController : Controller
    {
        private readonly ReviewStore _reviewStore;
        private readonly ItemCollectionStore _collectionStore;

        public ReviewPreviewLoginController(ReviewStore reviewStore, ItemCollectionStore collectionStore)
        {
            _reviewStore = reviewStore;
            _collectionStore = collectionStore;
        }

        /// <summary>
        /// GET /review/preview/login?token={linkToken}
        /// Validates token, sets cookie, and redirects to Ixrovik preview page
        /// </summary>
        public async Task<ActionResult> Index(string token)
        {
            if (string.IsNullOrEmpty(token) || !Guid.TryParse(token, out var linkToken))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Invalid token");
            }

            // Store lookups and the master item read run with Sitecore security disabled, so an
            // anonymous visitor's rights never limit them. The disabler is disposed on every
            // return path.
            using (new SecurityDisabler())
            {
                // Get assignment by token
                var assignment = await _reviewStore.GetAssignmentByTokenAsync(linkToken);
                if (assignment == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Assignment not found");
                }

                // Get review
                var review = await _reviewStore.GetReviewAsync(assignment.ReviewId);
                if (review == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.NotFound, "Review not found");
                }

                // Check if review is expired
                if (review.ExpiresAtUtc.HasValue && review.ExpiresAtUtc.Value < DateTime.UtcNow)
                {
                    // A review with no ExpiresAtUtc never expires and only a past expiry gives
                    // 410.
                    return new HttpStatusCodeResult(HttpStatusCode.Gone, "Review has expired");
                }

                // Check if reviewer is a Sitecore authenticated user with matching email
                var isSitecoreUserWithMatchingEmail = !string.IsNullOrWhiteSpace(assignment.ReviewerUserName);
                
                // Only assignments without a reviewer user name sign in the preview user. A named
                // reviewer keeps whatever session the request already carries, signed in or not.
                if (isSitecoreUserWithMatchingEmail)
                {
                    // If already logged in as this user, skip login
                    if (Sitecore.Context.User.IsAuthenticated && 
                        string.Equals(((Account)Sitecore.Context.User).Name, assignment.ReviewerUserName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Already logged in as the correct user
                    }
                    else
                    {
                        // The current Sitecore user session is kept as it is
                    }
                }
                else
                {
                    // No matching Sitecore user - login as ixrovik_preview
                    PreviewUserHelper.LoginPreviewUser();
                }

                // Set cookie with assignment ID (HttpOnly, SameSite=Lax)
                var cookie = new HttpCookie("ixrovik-review-assignment", assignment.AssignmentId.ToString())
                {
                    HttpOnly = true,
                    Secure = HttpContext.Request.IsSecureConnection,
                    SameSite = SameSiteMode.Lax,
                    Expires = DateTime.UtcNow.AddDays(30)
                };
                // The cookie's 30-day lifetime is independent of the review's expiry. Secure is
                // set only when this request itself came over HTTPS.
                Response.Cookies.Add(cookie);

                // Get first item from collection
                var items = await _collectionStore.GetCollectionItemsAsync(review.CollectionId);
                // Only the first item in the returned order is used. An empty collection goes to
                // the fallback redirect.
                var firstItem = items.FirstOrDefault();

                if (firstItem != null)
                {
                    // Get Sitecore item
                    var db = Sitecore.Data.Database.GetDatabase("master");
                    // A blank or "*" item language falls back to the review language, then to
                    // "en". For example, "*" with "mixed" gives "en", "" with "de-DE" gives
                    // "de-DE", and "fr" gives "fr" whatever the review says.
                    var language = string.IsNullOrEmpty(firstItem.Language) || firstItem.Language == "*"
                        ? Sitecore.Globalization.Language.Parse(review.Language == "*" || review.Language == "mixed" ? "en" : review.Language ?? "en")
                        : Sitecore.Globalization.Language.Parse(firstItem.Language);
                    var sitecoreItem = db.GetItem(new Sitecore.Data.ID(firstItem.ItemId), language);

                    // A missing item, or one with no version in that language, also ends in the
                    // fallback.
                    if (sitecoreItem != null)
                    {
                        // Redirect to Ixrovik preview with reviewId
                        var targetUrl = $"/ixrovik?itemid={sitecoreItem.ID.Guid}&lang={sitecoreItem.Language.Name}&mode=preview&reviewId={review.ReviewId}&workspace=editor&sidebar=reviews&noTour=true";
                        return Redirect(targetUrl);
                    }
                }

                // If no items found or item not found, redirect to Ixrovik with review ID (no item selected)
                var fallbackUrl = $"/ixrovik?mode=preview&reviewId={review.ReviewId}&workspace=editor&sidebar=reviews&noTour=true";
                return Redirect(fallbackUrl);
            }
        }
    }
}
