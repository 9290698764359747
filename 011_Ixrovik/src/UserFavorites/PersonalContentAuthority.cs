/*
 * Serves a signed-in user's favorites over HTTP and supplies the coordinate checks, guarded reads
 * and SQL session setup used around them. Each FavoritesController action rejects a null body,
 * checks authorization and resolves the user from EditSessions. It then hands the user name and
 * request fields to UserFavoritesService and turns that service's exceptions into status codes.
 * PersonalContentCoordinates validates a store, item id, language and version, compares them
 * against several content shapes, and returns a contract row only when it matches and
 * ContractAccess lets the user read it. PersonalContentSql opens SQL Server connections with a
 * fixed set of SET options, and the remaining classes are request and response shapes.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.UserFavorites
{
    /// <summary>
    /// Session state is disabled, so these actions neither read ASP.NET session data nor wait on
    /// the per-session lock that serializes concurrent requests from one session.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class FavoritesController : BaseController
    {
        private readonly UserFavoritesService _favoritesService;
        private readonly Ixrovik.Operations.EditSessions _sessions;

        public FavoritesController(
            UserFavoritesService favoritesService,
            Ixrovik.Operations.EditSessions sessions)
        {
            _favoritesService = favoritesService;
            _sessions = sessions;
        }

        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> Index()
        {
            // Authorization is checked first, then a user must resolve from the edit session; if
            // either fails the caller gets 401. The other actions repeat this sequence.
            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null) return new System.Web.Mvc.HttpUnauthorizedResult();

            // Index has no try/catch, so a failure in GetUserFavoritesAsync propagates instead of
            // becoming an error result as it does in the other actions.
            var favorites = await _favoritesService.GetUserFavoritesAsync(user.Name);
            return JsonResult(favorites);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Save([System.Web.Http.FromBody] SaveFavoriteRequest request)
        {
            // The null-body check runs before authorization, so a missing body yields 400 even for
            // a caller who would get 401.
            if (request == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Request cannot be null.");
            }

            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null) return new System.Web.Mvc.HttpUnauthorizedResult();

            // Service exceptions map to status codes: ArgumentException gives 400 with its
            // message, UnauthorizedAccessException gives 404 rather than 401, and anything else
            // gives 500 with the exception message appended.
            try
            {
                await _favoritesService.SaveFavoriteAsync(
                    user.Name,
                    request.Store,
                    request.ItemId,
                    request.Language,
                    request.Priority,
                    request.Name);
                return JsonResult(new Ixrovik.Models.SuccessMessageResponse { Success = true, Message = "Favorite saved successfully" });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException)
            {
                return new System.Web.Mvc.HttpNotFoundResult();
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Failed to save favorite: " + ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Remove([System.Web.Http.FromBody] RemoveFavoriteRequest request)
        {
            if (request == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Request cannot be null.");
            }

            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null) return new System.Web.Mvc.HttpUnauthorizedResult();

            try
            {
                // Removal passes no priority or name; the favorite is identified by user, store,
                // item id and language alone.
                await _favoritesService.RemoveFavoriteAsync(
                    user.Name,
                    request.Store,
                    request.ItemId,
                    request.Language);
                return JsonResult(new Ixrovik.Models.SuccessMessageResponse { Success = true, Message = "Favorite removed successfully" });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException)
            {
                return new System.Web.Mvc.HttpNotFoundResult();
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Failed to remove favorite: " + ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Toggle([System.Web.Http.FromBody] SaveFavoriteRequest request)
        {
            if (request == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Request cannot be null.");
            }

            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null) return new System.Web.Mvc.HttpUnauthorizedResult();

            try
            {
                var isFavorite = await _favoritesService.ToggleFavoriteAsync(
                    user.Name,
                    request.Store,
                    request.ItemId,
                    request.Language,
                    request.Priority,
                    request.Name);
                // The flag returned by the service decides the message: true is reported as added
                // to favorites, false as removed.
                return JsonResult(new Ixrovik.Models.ToggleFavoriteResponse
                {
                    Success = true,
                    IsFavorite = isFavorite,
                    Message = isFavorite ? "Added to favorites" : "Removed from favorites"
                });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException)
            {
                return new System.Web.Mvc.HttpNotFoundResult();
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Failed to toggle favorite: " + ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<System.Web.Mvc.ActionResult> UpdateName([System.Web.Http.FromBody] UpdateFavoriteNameRequest request)
        {
            if (request == null)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Request cannot be null.");
            }

            if (!IsAuthorized()) return new System.Web.Mvc.HttpUnauthorizedResult();

            var user = _sessions.GetUser();
            if (user == null) return new System.Web.Mvc.HttpUnauthorizedResult();

            try
            {
                // Only the display name changes; store, item id and language identify which
                // favorite to update.
                await _favoritesService.UpdateFavoriteNameAsync(
                    user.Name,
                    request.Store,
                    request.ItemId,
                    request.Language,
                    request.Name);
                return JsonResult(new Ixrovik.Models.SuccessMessageResponse { Success = true, Message = "Name updated successfully" });
            }
            catch (ArgumentException ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
            catch (UnauthorizedAccessException)
            {
                return new System.Web.Mvc.HttpNotFoundResult();
            }
            catch (Exception ex)
            {
                return ErrorResult(System.Net.HttpStatusCode.InternalServerError, "Failed to update name: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Static checks and reads for a personal content coordinate made of a store, an item id, a
    /// language and a version. Version 0 is used on the favorite and visit paths when no particular
    /// version is named.
    /// </summary>
    internal static class PersonalContentCoordinates
    {
        /// <summary>
        /// Full validation: the shape checks plus ContractCoordinateGuard.Default, which must
        /// accept the version for the store.
        /// </summary>
        internal static void Validate(string store, Guid id, string language, int version)
        {
            Validate(store, id, language, version, ContractCoordinateGuard.Default);
        }

        /// <summary>
        /// Favorites carry no version, so this checks shape with version 0 and passes no guard,
        /// skipping the version check.
        /// </summary>
        internal static void ValidateFavorite(string store, Guid id, string language)
        {
            Validate(store, id, language, 0, null);
        }

        /// <summary>
        /// Reads the requested version when it is above 0, otherwise reads with no version. It then
        /// re-runs full guarded validation on the row's actual version, and a row the guard rejects
        /// is treated as absent. Example: version 0 reads with null, gets a row at version 7, and
        /// returns it only if 7 passes the guard.
        /// </summary>
        internal static ContractRow ReadVisit(
            string user,
            string store,
            Guid id,
            string language,
            int version)
        {
            ValidateVisit(store, id, language, version);
            var row = Read(user, store, id, language, version > 0 ? (int?)version : null);
            if (row == null) return null;
            try { Validate(store, id, language, row.Version); }
            catch (ArgumentException) { return null; }
            return row;
        }

        /// <summary>
        /// Positive versions go through the guard, 0 is accepted without it, and negative versions
        /// still fail the shape check.
        /// </summary>
        internal static void ValidateVisit(string store, Guid id, string language, int version)
        {
            if (version > 0) { Validate(store, id, language, version); }
            else { Validate(store, id, language, version, null); }
        }

        internal static void Validate(
            string store,
            Guid id,
            string language,
            int version,
            ContractCoordinateGuard guard)
        {
            // Store must be non-blank, at most 450 characters, free of leading or trailing
            // whitespace and free of NUL characters; for example " main" fails the trim
            // comparison.
            if (string.IsNullOrWhiteSpace(store) || store.Length > 450 || store != store.Trim() ||
                store.IndexOf('\0') >= 0)
                throw new ArgumentException("An explicit store is required.", nameof(store));
            // Language "*" is refused, and language must also be non-blank, trimmed and at most 50
            // characters. The id must not be Guid.Empty, and version must be 0 or more.
            if (id == Guid.Empty || string.IsNullOrWhiteSpace(language) || language == "*" ||
                language.Length > 50 || language != language.Trim() || version < 0)
                throw new ArgumentException("A concrete item, locale and non-negative version are required.");

            // A null guard skips the version check entirely; the favorite path and the version-0
            // visit path depend on this.
            guard?.RequireExactVersion(store, version, "personal content coordinate", nameof(version));
        }

        internal static bool Matches(
            ContentItemDescriptor item,
            string store,
            Guid id,
            string language,
            int version)
        {
            // String comparisons here are ordinal and case-sensitive, so "en-US" does not match
            // "en-us"; a null descriptor never matches, and the version must be equal too.
            return item != null &&
                string.Equals(item.StoreId, store, StringComparison.Ordinal) &&
                item.Id == id &&
                string.Equals(item.LanguageName, language, StringComparison.Ordinal) &&
                item.Version == version;
        }

        internal static bool Matches(
            ContentRef reference,
            string store,
            Guid id,
            string language)
        {
            // References carry no version, so only store, item id and locale are compared; a null
            // reference never matches.
            return reference != null &&
                string.Equals(reference.StoreId, store, StringComparison.Ordinal) &&
                reference.ItemId == id &&
                string.Equals(reference.Locale, language, StringComparison.Ordinal);
        }

        internal static bool Matches(ContentStub stub, string store, Guid id, string language)
        {
            // A null stub, or a stub with no reference, reaches the reference overload as null and
            // yields false.
            return Matches(stub?.Reference, store, id, language);
        }

        internal static bool Matches(ContractRow row, string store, Guid id, string language, int version)
        {
            return row != null && row.Is(store, id, language, version);
        }

        internal static string Icon(string store, Guid id, string language, int version)
        {
            // Unlike Read, this validation is guarded and throws ArgumentException for a bad
            // coordinate instead of returning null.
            Validate(store, id, language, version);
            var presentation = ContractRowReads.PresentationOf(store, id, language, version);
            // A missing presentation passes a null icon on to the resolver.
            var icon = Helper.ResolveItemIconUrl(presentation?.Icon, true);
            return Ixrovik.Utils.IconCatalogAccess.EnsureIconUrlIsAccessible(icon);
        }

        internal static ContractRow Read(
            string user,
            string store,
            Guid id,
            string language,
            int? version = null)
        {
            // Any exception, validation failures included, makes Read return null, so callers
            // cannot tell a bad coordinate from a missing or unreadable row.
            try
            {
                // No version means a favorite-style check without the guard; any explicit version,
                // 0 included, goes through the guarded check.
                if (version == null) { ValidateFavorite(store, id, language); } else { Validate(store, id, language, version.Value); }
                // The lifted comparison null > 0 is false, so null and 0 both become null and only
                // positive versions reach Describe; 5 stays 5.
                int? storeVersion = version > 0 ? version : (int?)null;
                var row = ContractRowReads.Describe(store, id, language, storeVersion);
                // Precedence makes this (all four conditions) ? row : null. With no version
                // requested, the row's own version is compared, so that part of the match always
                // holds. MayReadAs must compare equal to true for the row to be returned.
                return row != null
                    && row.Version >= 0
                    && Matches(row, store, id, language, storeVersion ?? row.Version)
                    && ContractAccess.MayReadAs(
                        store, id, language, user) == true ? row : null;
            }
            catch { return null; }
        }
    }
    /// <summary>
    /// Helpers that open a SQL connection and fix its session options before any other command runs
    /// on it.
    /// </summary>
    internal static class PersonalContentSql
    {
        /// <summary>
        /// ANSI_NULLS, QUOTED_IDENTIFIER, ANSI_PADDING, ANSI_WARNINGS, ARITHABORT and
        /// CONCAT_NULL_YIELDS_NULL set ON, with NUMERIC_ROUNDABORT OFF, are the values SQL Server
        /// requires for working with indexed views and indexes on computed columns.
        /// </summary>
        internal const string RequiredOptions =
            @"SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON; SET ANSI_PADDING ON; SET ANSI_WARNINGS ON; SET ARITHABORT ON; SET CONCAT_NULL_YIELDS_NULL ON; SET NUMERIC_ROUNDABORT OFF;";

        /// <summary>
        /// Opens the caller's connection, then applies the options on it; the connection stays open
        /// and is still the caller's to close and dispose.
        /// </summary>
        internal static async Task OpenAsync(SqlConnection connection)
        {
            await connection.OpenAsync();
            using (var options = new SqlCommand(RequiredOptions, connection))
                await options.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Synchronous twin of OpenAsync with the same order: open first, then set the options.
        /// </summary>
        internal static void Open(SqlConnection connection)
        {
            connection.Open();
            using (var options = new SqlCommand(RequiredOptions, connection))
                options.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Stored favorite for one user, keyed by store, item id and language with no version, plus a
    /// priority, a custom name and timestamps.
    /// </summary>
    public class UserFavorite
    {
        public Guid Id { get; set; }
        public string UserId { get; set; }
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>
    /// Body for saving or toggling a favorite; priority and name travel with the coordinates.
    /// </summary>
    public class SaveFavoriteRequest
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }
    }

    public class RemoveFavoriteRequest
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
    }

    /// <summary>
    /// Favorite as returned to clients, adding an optional version and item details for display to
    /// the stored fields.
    /// </summary>
    public class UserFavoriteResponse
    {
        public Guid Id { get; set; }
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public int? Version { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }

        // For display purposes
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>
    /// Body for renaming a favorite, identified by store, item id and language.
    /// </summary>
    public class UpdateFavoriteNameRequest
    {
        public string Store { get; set; }
        public Guid ItemId { get; set; }
        public string Language { get; set; }
        public string Name { get; set; }
    }
}
