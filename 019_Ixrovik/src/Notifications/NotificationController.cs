/*
 * Exposes HTTP endpoints that let the signed-in user list their notifications, get the unread
 * count, mark one or all as read, and manage subscriptions to targets, along with the request and
 * response shapes these endpoints exchange. Every action first calls IsAuthorized. It then takes
 * the user name from Sitecore.Context.User and passes it, with the validated input, to the
 * injected INotificationService, and returns the service's result through JsonResult. Subscribe is
 * the only action that inspects the target itself: for item targets it resolves the item in the
 * master database and requires read access before anything is stored. NotificationEventTypes
 * normalizes event-type lists and supplies defaults for each target type when a request names
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Security.AccessControl;
using Sitecore.Security.Accounts;

namespace Ixrovik.Notifications
{
    /// <summary>
    /// Session state is disabled, so these actions neither read nor lock the ASP.NET session, and
    /// concurrent requests from one user are not serialized by a session lock.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class NotificationController : BaseController
    {
        /// <summary>
        /// This is the only dependency; every action hands its storage and delivery work to it.
        /// </summary>
        private readonly INotificationService _notificationService;

        public NotificationController(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Get(bool unreadOnly = false, int skip = 0, int take = 50)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            // The user name, not a numeric id, is the key every service call receives; the as-cast
            // gives null when the context user is not a User.
            var userId = (Sitecore.Context.User as User)?.Name;
            var notifications = await _notificationService.GetNotificationsAsync(userId, unreadOnly, skip, take);
            return JsonResult(notifications);
        }

        [System.Web.Http.HttpGet]
        public async Task<ActionResult> UnreadCount()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var userId = (Sitecore.Context.User as User)?.Name;
            var count = await _notificationService.GetUnreadCountAsync(userId);
            // The count is wrapped in a response object so the JSON body is an object with a count
            // property rather than a bare number.
            return JsonResult(new UnreadCountResponse { Count = count });
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Read([System.Web.Http.FromBody] string id)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (!Guid.TryParse(id, out var notificationId)) return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Invalid notification id");

            var userId = (Sitecore.Context.User as User)?.Name;
            // The user name goes to the service together with the id, and the boolean it returns
            // becomes Success in the response.
            var updated = await _notificationService.MarkReadAsync(notificationId, userId);
            return JsonResult(new SuccessResponse { Success = updated });
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> MarkRead([System.Web.Http.FromBody] MarkReadRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request == null || string.IsNullOrWhiteSpace(request.Id)) return ErrorResult(System.Net.HttpStatusCode.BadRequest, "id is required");
            if (!Guid.TryParse(request.Id, out var notificationId)) return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Invalid notification id");

            var userId = (Sitecore.Context.User as User)?.Name;
            var updated = await _notificationService.MarkReadAsync(notificationId, userId);
            return JsonResult(new SuccessResponse { Success = updated });
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> ReadAll()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var userId = (Sitecore.Context.User as User)?.Name;
            var updated = await _notificationService.MarkAllReadAsync(userId);
            // Updated carries the integer the service returns after marking all of this user's
            // notifications read.
            return JsonResult(new MarkAllReadResponse { Updated = updated });
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Subscribe([System.Web.Http.FromBody] SubscribeNotificationRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "targetType and targetId are required");
            }

            var userId = (Sitecore.Context.User as User)?.Name;
            // The type is lower-cased once here so that the value sent to the service is already
            // normalized; the OrdinalIgnoreCase checks below would match either way.
            var targetType = request.TargetType.Trim().ToLowerInvariant();
            // A blank language becomes null, and the SubscribeAsync call below forwards it only
            // for item targets.
            var language = string.IsNullOrWhiteSpace(request.Language) ? null : request.Language.Trim();
            // When the request lists no usable event types, the target's defaults are used
            // instead. An unrecognized target type has no defaults, so it ends with an empty list
            // and gets the 400 below.
            var eventTypes = NotificationEventTypes.NormalizeOrDefaultEventTypes(targetType, request.EventTypes);
            if (eventTypes.Count == 0) return ErrorResult(System.Net.HttpStatusCode.BadRequest, "At least one event type is required");

            // Only item targets are resolved and checked for access; every other target type goes
            // to the service with its id merely trimmed.
            if (string.Equals(targetType, "item", StringComparison.OrdinalIgnoreCase))
            {
                var item = ResolveItem(request.TargetId);
                if (item == null) return ErrorResult(System.Net.HttpStatusCode.BadRequest, "Item not found");

                // The account is looked up again by name instead of reusing the context user, and
                // a failed lookup is treated the same as missing read access.
                var user = Sitecore.Security.Accounts.User.FromName(userId, false);
                if (user == null || !AuthorizationManager.IsAllowed(item, AccessRight.ItemRead, user))
                    return ErrorResult(System.Net.HttpStatusCode.Forbidden, "No read access for this item");
            }

            var subscription = await _notificationService.SubscribeAsync(
                userId,
                targetType,
                request.TargetId.Trim(),
                request.IncludeDescendants ?? false,
                isAuto: false,
                language: string.Equals(targetType, "item", StringComparison.OrdinalIgnoreCase) ? language : null,
                eventTypes: eventTypes);
            return JsonResult(subscription);
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Unsubscribe([System.Web.Http.FromBody] NotificationTargetRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "targetType and targetId are required");
            }

            var userId = (Sitecore.Context.User as User)?.Name;
            var success = await _notificationService.UnsubscribeAsync(userId, request.TargetType.Trim().ToLowerInvariant(), request.TargetId.Trim());
            return JsonResult(new SuccessResponse { Success = success });
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Mute([System.Web.Http.FromBody] NotificationTargetRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "targetType and targetId are required");
            }

            var userId = (Sitecore.Context.User as User)?.Name;
            var success = await _notificationService.SetSubscriptionMutedAsync(userId, request.TargetType.Trim().ToLowerInvariant(), request.TargetId.Trim(), true);
            return JsonResult(new SuccessResponse { Success = success });
        }

        [System.Web.Http.HttpPost]
        public async Task<ActionResult> Unmute([System.Web.Http.FromBody] NotificationTargetRequest request)
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();
            if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
            {
                return ErrorResult(System.Net.HttpStatusCode.BadRequest, "targetType and targetId are required");
            }

            var userId = (Sitecore.Context.User as User)?.Name;
            var success = await _notificationService.SetSubscriptionMutedAsync(userId, request.TargetType.Trim().ToLowerInvariant(), request.TargetId.Trim(), false);
            return JsonResult(new SuccessResponse { Success = success });
        }

        [System.Web.Http.HttpGet]
        public async Task<ActionResult> Subscriptions()
        {
            if (!IsAuthorized()) return new HttpUnauthorizedResult();

            var userId = (Sitecore.Context.User as User)?.Name;
            var subscriptions = await _notificationService.GetUserSubscriptionsAsync(userId);
            return JsonResult(subscriptions);
        }

        /// <summary>
        /// Always reads the master database, whatever the context database is. A value that parses
        /// as a Sitecore ID is looked up by ID; anything else goes to GetItem as a path, for
        /// example /sitecore/content/Home. Returns null when the database is unavailable, the id is
        /// blank, or no item matches.
        /// </summary>
        private static Item ResolveItem(string targetId)
        {
            var db = Factory.GetDatabase("master");
            if (db == null || string.IsNullOrWhiteSpace(targetId)) return null;

            if (ID.TryParse(targetId, out var id))
            {
                return db.GetItem(id);
            }

            return db.GetItem(targetId);
        }
    }

    /// <summary>
    /// The event-type names are lower-case hyphenated strings, which is the same form
    /// NormalizeEventTypes produces, so normalized input can be compared to these constants
    /// directly.
    /// </summary>
    public static class NotificationEventTypes
    {
        public const string ItemChanged = "item-changed";
        public const string Feedback = "feedback";
        public const string ReviewInvitation = "review-invitation";
        public const string ReviewCompleted = "review-completed";
        public const string ReviewRejected = "review-rejected";
        public const string TaskAssigned = "task-assigned";
        public const string TaskStatusChanged = "task-status-changed";
        public const string ProjectAttentionRequired = "project-attention-required";
        public const string ProjectTaskCompleted = "project-task-completed";
        public const string ProjectFinished = "project-finished";
        public const string AgentNotification = "agent-notification";

        /// <summary>
        /// Null input gives an empty list. Blank entries are dropped, the rest are trimmed and
        /// lower-cased, and repeats are removed; for example [" Feedback", "feedback", ""] becomes
        /// ["feedback"]. Entries are not checked against the constants, so unknown names pass
        /// through unchanged.
        /// </summary>
        public static List<string> NormalizeEventTypes(IEnumerable<string> eventTypes)
        {
            return (eventTypes ?? Enumerable.Empty<string>())
                .Where(eventType => !string.IsNullOrWhiteSpace(eventType))
                .Select(eventType => eventType.Trim().ToLowerInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A non-empty explicit list always wins; the defaults apply only when normalization leaves
        /// nothing.
        /// </summary>
        public static List<string> NormalizeOrDefaultEventTypes(string targetType, IEnumerable<string> eventTypes)
        {
            var normalized = NormalizeEventTypes(eventTypes);
            return normalized.Count > 0 ? normalized : GetDefaultEventTypesForTarget(targetType).ToList();
        }

        /// <summary>
        /// The target type is trimmed and lower-cased before matching, so "Project " gets the
        /// project defaults, while null or unrecognized types get an empty array. task-assigned and
        /// task-status-changed belong to no default set.
        /// </summary>
        public static IReadOnlyList<string> GetDefaultEventTypesForTarget(string targetType)
        {
            switch ((targetType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "item":
                    return new[] { ItemChanged, Feedback };
                case "review":
                    return new[] { ReviewInvitation, ReviewCompleted, ReviewRejected };
                case "project":
                    return new[] { ProjectAttentionRequired, ProjectTaskCompleted, ProjectFinished };
                case "agent-run":
                    return new[] { AgentNotification };
                default:
                    return Array.Empty<string>();
            }
        }
    }

    [PreserveNames]
    public class NotificationRecord
    {
        public Guid Id { get; set; }
        public string UserId { get; set; }
        public string Type { get; set; }
        public string Priority { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Holds the caller's context object already serialized to JSON by NotifyAsync, or null
        /// when no context was given.
        /// </summary>
        public string ContextJson { get; set; }
        /// <summary>
        /// When this key is set, a later NotifyAsync with the same key for the same user refreshes
        /// the record the store finds instead of adding a new one.
        /// </summary>
        public string DeduplicationKey { get; set; }
        public bool IsRead { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    [PreserveNames]
    public class NotificationSubscription
    {
        public Guid Id { get; set; }
        public string UserId { get; set; }
        public string TargetType { get; set; }
        public string TargetId { get; set; }
        public bool IncludeDescendants { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Starts as an empty list, so the property is not null even when no event types are
        /// assigned.
        /// </summary>
        public List<string> EventTypes { get; set; } = new List<string>();
        public bool IsAuto { get; set; }
        public bool IsMuted { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    [PreserveNames]
    public class SubscribeNotificationRequest
    {
        [Newtonsoft.Json.JsonProperty("targetType")]
        public string TargetType { get; set; }

        [Newtonsoft.Json.JsonProperty("targetId")]
        public string TargetId { get; set; }

        /// <summary>
        /// Declared nullable so an absent field can be told apart from an explicit false; Subscribe
        /// maps absent to false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("includeDescendants")]
        public bool? IncludeDescendants { get; set; }

        [Newtonsoft.Json.JsonProperty("language")]
        public string Language { get; set; }

        /// <summary>
        /// This field is optional; if it is missing or holds only blank entries, the target type's
        /// default event types are used.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("eventTypes")]
        public List<string> EventTypes { get; set; }
    }

    [PreserveNames]
    public class NotificationTargetRequest
    {
        [Newtonsoft.Json.JsonProperty("targetType")]
        public string TargetType { get; set; }

        [Newtonsoft.Json.JsonProperty("targetId")]
        public string TargetId { get; set; }
    }

    [PreserveNames]
    public class NotificationRecipientsContext
    {
        [Newtonsoft.Json.JsonProperty("recipientUsernames")]
        public List<string> RecipientUsernames { get; set; }

        [Newtonsoft.Json.JsonProperty("targetType")]
        public string TargetType { get; set; }

        [Newtonsoft.Json.JsonProperty("targetId")]
        public string TargetId { get; set; }
    }

    [PreserveNames]
    public class UnreadCountResponse
    {
        [Newtonsoft.Json.JsonProperty("count")]
        public int Count { get; set; }
    }

    [PreserveNames]
    public class SuccessResponse
    {
        [Newtonsoft.Json.JsonProperty("success")]
        public bool Success { get; set; }
    }

    [PreserveNames]
    public class MarkAllReadResponse
    {
        [Newtonsoft.Json.JsonProperty("updated")]
        public int Updated { get; set; }
    }

    [PreserveNames]
    public class MarkReadRequest
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }
    }
}
