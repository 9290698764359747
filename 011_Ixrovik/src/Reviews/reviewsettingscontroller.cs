/*
 * Serves the Review capability's settings as JSON: general settings, reviewer groups, reviewer
 * mappings and comment tags. Every action passes through Run, which answers 401 or 403 before any
 * work and maps a ReviewerSettingsRefusedException code to a status with StatusOf. Comment-tag
 * actions first pass through RunTags, which adds a 409 when no tag store was supplied and maps
 * CommentTagRefusedException codes with TagStatusOf. Each write answers with the id it touched
 * plus a fresh read of the stored settings or tags.
 */
using System;
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Settings;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// The reviewer and comment settings of the Review capability:
    /// group and mapping maintenance and the comment tags, administrators only.
    /// </summary>
    [SessionState(SessionStateBehavior.Required)]
    public class ReviewSettingsController : BaseController
    {
        /// <summary>
        /// Handles every non-tag read and write; it is built in the constructor and is never null.
        /// </summary>
        private readonly ReviewSettingsAdministration _administration;

        /// <summary>The comment tags of one installation.</summary>
        private readonly CommentTagAdministration _commentTags;

        public ReviewSettingsController(
            IReviewsSettingsStore settings,
            IReviewerSettingsStore reviewers,
            SettingsDefaultsProvider defaults,
            IAgentProfileStore profiles = null,
            IContentStores stores = null,
            IHostSettings hostSettings = null,
            ICommentTagStore commentTags = null)
        {
            // The comment-resolve profile id is fixed here; optional stores that were not supplied
            // are passed on as null.
            _administration = new ReviewSettingsAdministration(
                settings,
                reviewers,
                defaults,
                profiles,
                stores,
                SettingsDefaults.DefaultCommentResolveProfileId,
                hostSettings);
            // Null when no tag store is injected; RunTags answers first in that case, so the tag
            // calls below never run against null.
            _commentTags = commentTags == null
                ? null
                : new CommentTagAdministration(commentTags);
        }

        [HttpGet]
        public ActionResult Index()
        {
            return Run(() => _administration.Read());
        }

        [HttpPost]
        public ActionResult SaveGeneral([JsonModelBinder] ReviewGeneralSettingsDto request)
        {
            // A null body still goes through BadBody's auth checks, so an anonymous caller gets
            // 401, not 400.
            return request == null ? BadBody() : Run(() =>
            {
                _administration.SaveGeneral(request);
                // Guid.Empty makes Saved emit a null id, since this save names no single record.
                return Saved(Guid.Empty);
            });
        }

        [HttpPost]
        public ActionResult SaveGroup([JsonModelBinder] ReviewerGroupRequest request)
        {
            return request == null ? BadBody() : Run(() => Saved(_administration.SaveGroup(request)));
        }

        [HttpPost]
        public ActionResult DeleteGroup([JsonModelBinder] IdRequest request)
        {
            Guid groupId;
            // The short-circuit keeps request.Id from being read when request is null; an id such
            // as "abc" fails TryParse and answers 400 request-invalid.
            return request == null || !Guid.TryParse(request.Id, out groupId)
                ? BadBody()
                : Run(() =>
                {
                    _administration.DeleteGroup(groupId);
                    return Saved(Guid.Empty);
                });
        }

        [HttpPost]
        public ActionResult AddMapping([JsonModelBinder] ReviewerMappingRequest request)
        {
            return request == null ? BadBody() : Run(() => Saved(_administration.AddMapping(request)));
        }

        [HttpPost]
        public ActionResult RemoveMapping([JsonModelBinder] IdRequest request)
        {
            Guid mappingId;
            return request == null || !Guid.TryParse(request.Id, out mappingId)
                ? BadBody()
                : Run(() =>
                {
                    _administration.RemoveMapping(mappingId);
                    return Saved(Guid.Empty);
                });
        }

        [HttpGet]
        public ActionResult CommentTags()
        {
            // With a null tag store this lambda never runs: RunTags answers 409, or Run refuses
            // the caller first.
            return RunTags(() => _commentTags.Read());
        }

        [HttpPost]
        public ActionResult SaveCommentTag([JsonModelBinder] CommentTagRequest request)
        {
            // A null body answers 400 through BadBody before RunTags' missing-store check, even
            // where no tag store exists.
            return request == null ? BadBody() : RunTags(() => TagsSaved(_commentTags.Save(request)));
        }

        [HttpPost]
        public ActionResult DeleteCommentTag([JsonModelBinder] IdRequest request)
        {
            Guid tagId;
            return request == null || !Guid.TryParse(request.Id, out tagId)
                ? BadBody()
                : RunTags(() =>
                {
                    _commentTags.Delete(tagId);
                    return TagsSaved(Guid.Empty);
                });
        }

        [HttpPost]
        public ActionResult ReorderCommentTags([JsonModelBinder] CommentTagOrderRequest request)
        {
            return request == null ? BadBody() : RunTags(() =>
            {
                _commentTags.Reorder(request.Ids);
                return TagsSaved(Guid.Empty);
            });
        }

        private CommentTagsSaved TagsSaved(Guid id)
        {
            // Re-reads the tags after the write so the answer shows the stored state; an empty id
            // becomes null, and any other id is formatted as "D", the hyphenated 36-character
            // form.
            return new CommentTagsSaved
            {
                Id = id == Guid.Empty ? null : id.ToString("D"),
                Tags = _commentTags.Read()
            };
        }

        /// <summary>
        /// Runs one comment-tag action: the refusal codes answer
        /// 400/409/404, and an installation without a comment tag
        /// store answers 409.
        /// </summary>
        private ActionResult RunTags(Func<object> action)
        {
            // Only an authorized administrator is told the store is missing; anyone else falls
            // through to Run, which answers 401 or 403 before the action can touch the null field.
            if (_commentTags == null && IsAuthorized() && IsAmbientAdministrator())
            {
                return ErrorResult(
                    HttpStatusCode.Conflict,
                    "This installation keeps no comment tags.",
                    "comment-tag-settings-missing");
            }
            try
            {
                return Run(action);
            }
            catch (CommentTagRefusedException exception)
            {
                // A CommentTagRefusedException that escapes Run's own catch lands here, and its
                // code both chooses the status and is echoed to the client.
                return ErrorResult(TagStatusOf(exception.Code), exception.Message, exception.Code);
            }
        }

        internal static HttpStatusCode TagStatusOf(string code)
        {
            // For example, "comment-tag-label-taken" gives 409, and any unlisted or null code
            // gives 400. The missing-store code maps to 409, matching RunTags' direct answer.
            switch (code)
            {
                case "comment-tag-not-found":
                    return HttpStatusCode.NotFound;
                case "comment-tag-key-taken":
                case "comment-tag-label-taken":
                case "comment-tag-order-stale":
                case "comment-tag-settings-missing":
                    return HttpStatusCode.Conflict;
                default:
                    return HttpStatusCode.BadRequest;
            }
        }

        private ReviewSettingsSaved Saved(Guid id)
        {
            // The fresh Read runs inside Run's try, so a refusal raised while reading is mapped
            // the same way as one raised by the write.
            return new ReviewSettingsSaved
            {
                Id = id == Guid.Empty ? null : id.ToString("D"),
                Settings = _administration.Read()
            };
        }

        private ActionResult Run(Func<object> action)
        {
            // Both checks come before the action, so a 401 or 403 request performs no write.
            if (!IsAuthorized()) { return new HttpUnauthorizedResult(); }
            if (!IsAmbientAdministrator()) { return ErrorResult(HttpStatusCode.Forbidden, "Administrators only"); }
            // Only ReviewerSettingsRefusedException becomes an error answer here; any other
            // exception propagates.
            try { return JsonResult(action()); }
            catch (ReviewerSettingsRefusedException exception)
            {
                return ErrorResult(StatusOf(exception.Code), exception.Message, exception.Code);
            }
        }

        private ActionResult BadBody()
        {
            // Keeps Run's order, so 401 and 403 take precedence over the 400 for a bad body.
            if (!IsAuthorized()) { return new HttpUnauthorizedResult(); }
            if (!IsAmbientAdministrator()) { return ErrorResult(HttpStatusCode.Forbidden, "Administrators only"); }
            return ErrorResult(HttpStatusCode.BadRequest, "The request has no valid JSON body.", "request-invalid");
        }

        internal static HttpStatusCode StatusOf(string code)
        {
            // For example, "mapping-exists" gives 409 and "group-not-found" gives 404; any other
            // or null code gives 400.
            switch (code)
            {
                case "group-not-found":
                case "mapping-not-found":
                    return HttpStatusCode.NotFound;
                case "group-name-taken":
                case "mapping-exists":
                case "settings-missing":
                    return HttpStatusCode.Conflict;
                default:
                    return HttpStatusCode.BadRequest;
            }
        }

        /// <summary>A request carrying a single identifier.</summary>
        [PreserveNames]
        public sealed class IdRequest
        {
            /// <summary>
            /// Kept as a string; each action parses it with Guid.TryParse and answers 400 when it
            /// is not a GUID.
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }
        }

        /// <summary>The answer to a write: the identifier and the stored settings.</summary>
        [PreserveNames]
        public sealed class ReviewSettingsSaved
        {
            /// <summary>
            /// Null when the write named no single record; otherwise the id in "D" form.
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// The full settings as read again after the write.
            /// </summary>
            [JsonProperty("settings")]
            public ReviewSettingsAnswer Settings { get; set; }
        }

        /// <summary>The answer to a comment-tag write: the identifier and the stored tags.</summary>
        [PreserveNames]
        public sealed class CommentTagsSaved
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// The full tag list as read again after the write.
            /// </summary>
            [JsonProperty("tags")]
            public CommentTagsAnswer Tags { get; set; }
        }
    }
}
