/*
 * Serves the HTTP endpoints for suggested edits: listing them for one main item version, listing
 * recent ones, and fetching, creating or updating, and deleting a single edit. Each action first
 * checks IsAuthorized. Each then resolves items from the master database and hands the work to
 * SuggestedEditsService, which stores the edit and broadcasts the change. Add and Delete also
 * apply an ownership rule that compares the stored Author with the session user.
 */
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.SessionState;


namespace Ixrovik.SuggestedEdits
{
    [SessionState(SessionStateBehavior.Disabled)]
    public class SuggestedEditsController : BaseController
    {
        private readonly SuggestedEditsService _suggestedEditsService;
        private readonly EditSessions _sessions;

        public SuggestedEditsController(SuggestedEditsService suggestedEditsService, EditSessions sessions)
        {
            _suggestedEditsService = suggestedEditsService;
            _sessions = sessions;
        }

        /// <summary>
        /// Resolves the exact id, language and version given in the query. A language or version
        /// that does not exist yields a 404 JSON error. reviewId is passed through unchanged to
        /// narrow the list.
        /// </summary>
        public async Task<ActionResult> Index([FromUri] Guid mainItemId, [FromUri] string mainItemLanguage, [FromUri] int mainItemVersion, [FromUri] Guid? reviewId = null)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var masterDb = Factory.GetDatabase("master");
            var mainItem = masterDb.GetItem(ID.Parse(mainItemId.ToString()), Language.Parse(mainItemLanguage), global::Sitecore.Data.Version.Parse(mainItemVersion.ToString()));
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");
            }
            var edits = await _suggestedEditsService.GetSuggestedEditsByMainItemAsync(mainItem, reviewId);
            return JsonResult(edits);
        }

        [HttpGet]
        public async Task<ActionResult> Latest([FromUri] int? take = null, [FromUri] string language = null)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            // Only edits from the last 30 days (UTC) are considered, and take defaults to 50 when
            // omitted.
            var since = DateTime.UtcNow.AddDays(-30);
            var edits = await _suggestedEditsService.GetLatestSuggestedEditsAsync(since, take ?? 50, language);
            return JsonResult(edits);
        }

        [HttpPost]
        public async Task<ActionResult> Add(SuggestedEdit suggestion)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var mainItem = GetMainItemFromSuggestion(suggestion);
            if (mainItem == null)
            {
                return ErrorResult(HttpStatusCode.NotFound, "Main item not found.");
            }

            var user = _sessions.GetUser();
            // An empty Id means a new suggestion. Any other Id is treated as an update, and if no
            // stored edit has that Id the request still goes ahead as a create using the client's
            // Id.
            if (suggestion.Id == Guid.Empty)
            {
                suggestion.Id = Guid.NewGuid();
            }
            else
            {
                var existing = await _suggestedEditsService.GetSuggestedEditByIdAsync(suggestion.Id);
                // Administrators may edit anything, and a stored edit with a null Author may be
                // edited by anyone.
                if (existing != null && !global::Sitecore.Context.User.IsAdministrator && existing.Author != null && existing.Author != user.Name)
                {
                    return ErrorResult(HttpStatusCode.Forbidden, "You can only edit your own suggestions.");
                }
            }
            // A Created value posted by the client is kept, and the current UTC time is used only
            // when it is unset (DateTime's default).
            if (suggestion.Created == default(DateTime))
            {
                suggestion.Created = DateTime.UtcNow;
            }

            // The author is always replaced with the session user, whatever the client posted.
            suggestion.Author = user.Name;
            suggestion.AuthorDisplayName = user.FullName;
            suggestion.Updated = DateTime.UtcNow;
            suggestion.UpdatedBy = user.Name ?? "unknown";

            // The target item is looked up in the main item's database and language. If the item
            // or field is missing, OldValue becomes "" and ItemName becomes null.
            var item = mainItem.Database.GetItem(ID.Parse(suggestion.ItemId), mainItem.Language);
            suggestion.ItemName = item?.Name;
            suggestion.MainItemName = mainItem.Name;
            suggestion.OldValue = item?.Fields[ID.Parse(suggestion.FieldId)]?.Value ?? "";

            await _suggestedEditsService.CreateOrUpdateSuggestedEditAsync(mainItem, suggestion);
            return JsonResult(suggestion);
        }

        public async Task<ActionResult> Get(Guid id)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var suggestion = await _suggestedEditsService.GetSuggestedEditByIdAsync(id);
            if (suggestion == null)
            {
                return HttpNotFound();
            }
            return JsonResult(suggestion);
        }

        [HttpPost]
        public async Task<ActionResult> Delete(Guid id)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            var suggestion = await _suggestedEditsService.GetSuggestedEditByIdAsync(id);
            if (suggestion == null) return HttpNotFound();

            // The item is resolved only so the service can address broadcasts and notifications
            // for it.
            var mainItem = GetMainItemFromSuggestion(suggestion);

            var user = _sessions.GetUser();
            // Uses the same ownership rule as Add: administrators or the author may delete, and an
            // edit with no Author may be deleted by anyone.
            if (!global::Sitecore.Context.User.IsAdministrator && suggestion.Author != null && suggestion.Author != user.Name)
            {
                return ErrorResult(HttpStatusCode.Forbidden, "You can only delete your own comments.");
            }

            await _suggestedEditsService.DeleteSuggestedEditAsync(mainItem, id);

            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Uses the same master-database lookup as Index, but driven by the edit's own MainItemId,
        /// MainItemLanguage and MainItemVersion fields.
        /// </summary>
        private Item GetMainItemFromSuggestion(SuggestedEdit suggestion)
        {
            var masterDb = Factory.GetDatabase("master");
            var mainItem = masterDb.GetItem(ID.Parse(suggestion.MainItemId.ToString()), Language.Parse(suggestion.MainItemLanguage), global::Sitecore.Data.Version.Parse(suggestion.MainItemVersion.ToString()));
            return mainItem;
        }
    }
}
