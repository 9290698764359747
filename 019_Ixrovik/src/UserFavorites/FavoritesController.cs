/*
 * Exposes the signed-in user's favorites as JSON. One read action lists them, and five write
 * actions save, remove, toggle, reprioritize or rename a single favorite identified by item ID and
 * language. Every action passes the same gate in the same order: first IsAuthorized, then a user
 * from the injected EditSessions, and it answers 401 if either fails. The user's Name is the only
 * owner key handed to UserFavoritesService, so the request body never chooses whose favorites are
 * touched. Write actions turn any service exception into a 500 whose text includes the exception
 * message, while Index lets exceptions propagate.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Mvc;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.UserFavorites
{
    /// <summary>
    /// ASP.NET session state is turned off for this controller, so its actions cannot use the
    /// Session object.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class FavoritesController : BaseController
    {
        private readonly UserFavoritesService _favoritesService;
        private readonly EditSessions _sessions;

        /// <summary>
        /// Both dependencies are stored as given and every action relies on them; the constructor
        /// does not check them for null.
        /// </summary>
        public FavoritesController(UserFavoritesService favoritesService, EditSessions sessions)
        {
            _favoritesService = favoritesService;
            _sessions = sessions;
        }

        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Index()
        {
            // Check authentication
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            // A user is still required after IsAuthorized succeeds, because its Name keys the
            // service call below.
            var user = _sessions.GetUser();
            if (user == null)
                return new HttpUnauthorizedResult();

            // Index has no try block, so a failure in the service is not turned into an
            // ErrorResult here.
            var favorites = await _favoritesService.GetUserFavoritesAsync(user.Name);
            return JsonResult(favorites);
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Save([FromBody] SaveFavoriteRequest request)
        {
            // A request with no bound body is rejected with 400 before authorization is checked,
            // so an anonymous caller sending no body gets 400, not 401.
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null.");

            // Check authentication
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null)
                return new HttpUnauthorizedResult();

            try
            {
                // Priority is 0 when the body omits it, because SaveFavoriteRequest defaults it to
                // 0.
                await _favoritesService.SaveFavoriteAsync(user.Name, request.ItemId, request.Language, request.Priority, request.Name);
                return JsonResult(new SuccessMessageResponse { Success = true, Message = "Favorite saved successfully" });
            }
            catch (Exception ex)
            {
                // The exception message is passed through to the client inside the 500 response
                // text.
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to save favorite: {ex.Message}");
            }
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Remove([FromBody] RemoveFavoriteRequest request)
        {
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null.");

            // Check authentication
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null)
                return new HttpUnauthorizedResult();

            try
            {
                // Only ItemId and Language select the favorite to remove; the owner comes from the
                // session, not the body.
                await _favoritesService.RemoveFavoriteAsync(user.Name, request.ItemId, request.Language);
                return JsonResult(new SuccessMessageResponse { Success = true, Message = "Favorite removed successfully" });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to remove favorite: {ex.Message}");
            }
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Toggle([FromBody] SaveFavoriteRequest request)
        {
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null.");

            // Check authentication
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null)
                return new HttpUnauthorizedResult();

            try
            {
                // The returned flag is the state after the call: true means the item is now a
                // favorite. It also picks the message text below.
                var isNowFavorite = await _favoritesService.ToggleFavoriteAsync(user.Name, request.ItemId, request.Language, request.Priority, request.Name);
                return JsonResult(new ToggleFavoriteResponse
                {
                    Success = true,
                    IsFavorite = isNowFavorite,
                    Message = isNowFavorite ? "Added to favorites" : "Removed from favorites"
                });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to toggle favorite: {ex.Message}");
            }
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> UpdatePriority([FromBody] SaveFavoriteRequest request)
        {
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null.");

            // Check authentication
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null)
                return new HttpUnauthorizedResult();

            try
            {
                // This action reuses SaveFavoriteRequest but reads only ItemId, Language and
                // Priority, so a Name in the body is ignored here.
                await _favoritesService.UpdateFavoritePriorityAsync(user.Name, request.ItemId, request.Language, request.Priority);
                return JsonResult(new SuccessMessageResponse { Success = true, Message = "Priority updated successfully" });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to update priority: {ex.Message}");
            }
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> UpdateName([FromBody] UpdateFavoriteNameRequest request)
        {
            if (request == null)
                return ErrorResult(HttpStatusCode.BadRequest, "Request cannot be null.");

            // Check authentication
            if (!IsAuthorized())
                return new HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null)
                return new HttpUnauthorizedResult();

            try
            {
                // Only the name changes; the favorite is still located by ItemId and Language for
                // the session user.
                await _favoritesService.UpdateFavoriteNameAsync(user.Name, request.ItemId, request.Language, request.Name);
                return JsonResult(new SuccessMessageResponse { Success = true, Message = "Name updated successfully" });
            }
            catch (Exception ex)
            {
                return ErrorResult(HttpStatusCode.InternalServerError, $"Failed to update name: {ex.Message}");
            }
        }
    }
}
