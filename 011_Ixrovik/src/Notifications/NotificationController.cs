/*
 * Serves JSON endpoints through which the signed-in user reads and marks notifications and manages
 * subscriptions to items, projects, reviews and agent runs, with the work handed to
 * INotificationService. Every action first calls IsAuthorized, then takes the user id from the
 * injected user context's UserName and never from the request. The target endpoints share one
 * validation sequence: a required type and id, NotificationTargetIdentity.Create used as a
 * validator whose ArgumentException becomes a 400, then a trimmed lowercase type and a trimmed id.
 * Subscribe and Subscriptions turn stored subscriptions into views whose display name, path and
 * existence are resolved per target type against the item contracts, the task service and the
 * review store.
 */
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;
using Ixrovik.Reviews;

namespace Ixrovik.Notifications;

#region Request Models

/// <summary>
/// Body of Subscribe. Only TargetType and TargetId are required; EventTypes may be null or empty,
/// in which case the target type's defaults are used.
/// </summary>
public class SubscribeNotificationRequest
{
    public string TargetType { get; set; }
    public string TargetId { get; set; }
    /// <summary>
    /// Nullable, so a missing value counts as false; Subscribe honours it only when it is true and
    /// the target is an item.
    /// </summary>
    public bool? IncludeDescendants { get; set; }
    /// <summary>
    /// A blank value is stored as null, and the value is kept only for item targets.
    /// </summary>
    public string Language { get; set; }
    public List<string> EventTypes { get; set; }
    public string TargetStoreId { get; set; }
}

/// <summary>
/// Body shared by Unsubscribe, Mute and Unmute.
/// </summary>
public class NotificationTargetRequest
{
    public string TargetType { get; set; }
    public string TargetId { get; set; }
    public string TargetStoreId { get; set; }
}

public class MarkReadRequest
{
    public string Id { get; set; }
}

#endregion

#region Response Models

public class UnreadCountResponse
{
    public int Count { get; set; }
}

public class MarkAllReadResponse
{
    public int Updated { get; set; }
}

public class SuccessResponse
{
    public bool Success { get; set; }
}

#endregion

/// <summary>
/// Session is disabled, so these requests do not take the ASP.NET session lock; the actions rely
/// only on the injected user context.
/// </summary>
[SessionState(SessionStateBehavior.Disabled)]
public class NotificationController : BaseController
{
    private readonly INotificationService _notificationService;
    private readonly Tasks.ITaskService _taskService;
    private readonly ReviewStore _reviewStore;
    private readonly IPreviewProvider _previewProvider;
    private readonly Users.IUserContext _userContext;

    public NotificationController(
        INotificationService notificationService,
        Tasks.ITaskService taskService,
        ReviewStore reviewStore,
        IPreviewProvider previewProvider,
        Users.IUserContext userContext)
    {
        _notificationService = notificationService;
        _taskService = taskService;
        _reviewStore = reviewStore;
        _previewProvider = previewProvider;
        _userContext = userContext;
    }

    /// <summary>
    /// Pages the user's notifications. skip and take go straight to the service without checks, 50
    /// is the default page size, and unreadOnly restricts the page to unread entries.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult> Get(bool unreadOnly = false, int skip = 0, int take = 50)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        // Explicit userId
        string userId = _userContext.UserName;

        var notifications = await _notificationService.GetNotificationsAsync(userId, unreadOnly, skip, take);
        return JsonResult(notifications);
    }

    [HttpGet]
    public async Task<ActionResult> UnreadCount()
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        // Explicit userId
        string userId = _userContext.UserName;

        var count = await _notificationService.GetUnreadCountAsync(userId);
        return JsonResult(new UnreadCountResponse { Count = count });
    }

    /// <summary>
    /// Takes the id as a raw string body, while MarkRead below takes a JSON object with an Id. Both
    /// parse a Guid, pass it with the user id to MarkReadAsync, and return that call's boolean as
    /// Success.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Read([System.Web.Http.FromBody] string id)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (!Guid.TryParse(id, out Guid notificationId))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "Invalid notification id");
        }

        string userId = _userContext.UserName;

        var success = await _notificationService.MarkReadAsync(notificationId, userId);
        return JsonResult(new SuccessResponse { Success = success });
    }

    [HttpPost]
    public async Task<ActionResult> MarkRead([System.Web.Http.FromBody] MarkReadRequest request)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        // A null or blank id is rejected before parsing, so the client gets "id is required"
        // instead of "Invalid notification id".
        if (request == null || string.IsNullOrWhiteSpace(request.Id))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "id is required");
        }

        if (!Guid.TryParse(request.Id, out Guid notificationId))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "Invalid notification id");
        }

        string userId = _userContext.UserName;

        var success = await _notificationService.MarkReadAsync(notificationId, userId);
        return JsonResult(new SuccessResponse { Success = success });
    }

    [HttpPost]
    public async Task<ActionResult> ReadAll()
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        // Explicit userId

        string userId = _userContext.UserName;

        // Updated carries the count that MarkAllReadAsync returns.
        var updated = await _notificationService.MarkAllReadAsync(userId);
        return JsonResult(new MarkAllReadResponse { Updated = updated });
    }

    [HttpPost]
    public async Task<ActionResult> Subscribe([System.Web.Http.FromBody] SubscribeNotificationRequest request)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "targetType and targetId are required");
        }

        // Create is called only to validate, and its result is discarded. The ArgumentException
        // message becomes the text of the 400 response.
        try
        {
            NotificationTargetIdentity.Create(request.TargetType, request.TargetId, request.TargetStoreId);
        }
        catch (ArgumentException ex)
        {
            return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
        }

        string userId = _userContext.UserName;
        Security.ContentSubject user = Security.ContentSubjects.DescribeAccount(userId);
        // Lowercasing here gives one spelling for the comparisons against "item" and for the
        // default event lookup. TargetStoreId is still passed exactly as received, without
        // trimming.
        string targetType = request.TargetType.Trim().ToLowerInvariant();
        string targetId = request.TargetId.Trim();

        string language = string.IsNullOrWhiteSpace(request.Language) ? null : request.Language.Trim();
        // A target type with no default event types is treated as unsupported. Only item, review,
        // project and agent-run have defaults, so for example "Task" is rejected here with a 400.
        if (NotificationEventTypes.GetDefaultEventTypesForTarget(targetType).Count == 0)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "Unsupported notification target type");
        }

        // Client event types are trimmed, lowercased and deduplicated, and if none remain the
        // target type's defaults are used. For example, an item subscription sent with no list
        // gets item-changed and feedback.
        List<string> eventTypes = NotificationEventTypes.NormalizeOrDefaultEventTypes(targetType, request.EventTypes);
        if (eventTypes.Count == 0)
        {
            return ErrorResult(HttpStatusCode.BadRequest, "At least one event type is required");
        }

        // The preview provider is optional. When it yields a preview user, that user's name and
        // email go to the access check; otherwise the current user name and the context email are
        // used. Roles and the administrator flag come from the described account in both cases.
        PreviewContext previewContext = _previewProvider?.GetContext();
        if (!await _notificationService.CanAccessTargetAsync(
            targetType,
            targetId,
            previewContext?.User?.UserName ?? userId,
            previewContext?.User?.Email ?? _userContext.Email,
            GetRoleNames(user),
            user?.IsAdministrator ?? false,
            request.TargetStoreId))
        {
            return ErrorResult(HttpStatusCode.Forbidden, "No access to this notification target");
        }

        // IncludeDescendants and language apply only to item targets: for every other type the
        // flag is forced to false and the language to null. isAuto is false because this
        // subscription comes from the user's own request.
        NotificationSubscription subscription = await _notificationService.SubscribeAsync(
            userId,
            targetType,
            targetId,
            targetType == "item" && request.IncludeDescendants == true,
            isAuto: false,
            language: targetType == "item" ? language : null,
            eventTypes: eventTypes,
            targetStoreId: request.TargetStoreId);

        // The new subscription is returned as a view resolved the same way as in Subscriptions, so
        // the client gets its display name and existence straight away.
        var view = await BuildSubscriptionViewAsync(subscription, user, GetRoleNames(user),
            previewContext?.User?.UserName ?? user?.UserName,
            previewContext?.User?.Email ?? user?.Email);

        return JsonResult(view);
    }

    [HttpPost]
    public async Task<ActionResult> Unsubscribe([System.Web.Http.FromBody] NotificationTargetRequest request)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "targetType and targetId are required");
        }

        try
        {
            NotificationTargetIdentity.Create(request.TargetType, request.TargetId, request.TargetStoreId);
        }
        catch (ArgumentException ex)
        {
            return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
        }

        // Unsubscribe does not run the access check or the event-type checks that Subscribe makes;
        // the service's boolean result is returned as it is.
        string userId = _userContext.UserName; var success = await _notificationService.UnsubscribeAsync(userId, request.TargetType.Trim().ToLowerInvariant(), request.TargetId.Trim(), request.TargetStoreId);
        return JsonResult(new SuccessResponse { Success = success });
    }

    [HttpPost]
    public async Task<ActionResult> Mute([System.Web.Http.FromBody] NotificationTargetRequest request)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "targetType and targetId are required");
        }

        try
        {
            NotificationTargetIdentity.Create(request.TargetType, request.TargetId, request.TargetStoreId);
        }
        catch (ArgumentException ex)
        {
            return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
        }

        // Mute and Unmute differ only in the boolean passed to SetSubscriptionMutedAsync (true
        // here, false in Unmute).
        string userId = _userContext.UserName; var success = await _notificationService.SetSubscriptionMutedAsync(userId, request.TargetType.Trim().ToLowerInvariant(), request.TargetId.Trim(), true, request.TargetStoreId);
        return JsonResult(new SuccessResponse { Success = success });
    }

    [HttpPost]
    public async Task<ActionResult> Unmute([System.Web.Http.FromBody] NotificationTargetRequest request)
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        if (request == null || string.IsNullOrWhiteSpace(request.TargetType) || string.IsNullOrWhiteSpace(request.TargetId))
        {
            return ErrorResult(HttpStatusCode.BadRequest, "targetType and targetId are required");
        }

        try
        {
            NotificationTargetIdentity.Create(request.TargetType, request.TargetId, request.TargetStoreId);
        }
        catch (ArgumentException ex)
        {
            return ErrorResult(HttpStatusCode.BadRequest, ex.Message);
        }

        string userId = _userContext.UserName; var success = await _notificationService.SetSubscriptionMutedAsync(userId, request.TargetType.Trim().ToLowerInvariant(), request.TargetId.Trim(), false, request.TargetStoreId);
        return JsonResult(new SuccessResponse { Success = success });
    }

    [HttpGet]
    public async Task<ActionResult> Subscriptions()
    {
        if (!IsAuthorized())
        {
            return new HttpUnauthorizedResult();
        }

        // Explicit userId
        string userId = _userContext.UserName;

        // The account, roles and review identity are computed once and shared by every view built
        // in the loop.
        var subscriptions = await _notificationService.GetUserSubscriptionsAsync(userId);
        var user = Security.ContentSubjects.DescribeAccount(userId);
        var roleNames = GetRoleNames(user);
        PreviewContext previewContext = _previewProvider?.GetContext();
        string reviewUserName = previewContext?.User?.UserName ?? user?.UserName;
        string reviewUserEmail = previewContext?.User?.Email ?? user?.Email;

        // If the service returns null subscriptions, the response is an empty JSON list, not an
        // error.
        var views = new List<NotificationSubscriptionView>(subscriptions?.Count ?? 0);
        if (subscriptions != null)
        {
            // Operation batch reads: register every subscribed item first,
            // then describe, rather than one walk per entry.
            await Ixrovik.Content.PersonReadPrefetch.PrefetchStoredAsync(SubscribedItems(subscriptions));

            // Views are built one at a time in the service's order. A failure while resolving one
            // is caught inside BuildSubscriptionViewAsync and affects only that view.
            foreach (var sub in subscriptions)
            {
                views.Add(await BuildSubscriptionViewAsync(sub, user, roleNames, reviewUserName, reviewUserEmail));
            }
        }

        return JsonResult(views);
    }

    /// <summary>Registered item subscriptions as store-qualified prefetch names.</summary>
    internal static IReadOnlyList<Content.Contracts.ContentPrefetchName> SubscribedItems(
        IEnumerable<NotificationSubscription> subscriptions)
    {
        var names = new List<Content.Contracts.ContentPrefetchName>();
        if (subscriptions == null)
        {
            return names;
        }

        // Only item subscriptions that have a store id are collected. Null entries, other target
        // types, unanchored items and ids that fail identity validation or Guid parsing are
        // skipped, so a bad row never stops the prefetch. Each name requests Item coverage and
        // leaves its two optional arguments null.
        foreach (NotificationSubscription sub in subscriptions)
        {
            if (sub == null || !string.Equals(sub.TargetType, "item", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(sub.TargetStoreId))
            {
                continue;
            }

            Guid itemId;
            try
            {
                itemId = Guid.Parse(NotificationTargetIdentity.Create("item", sub.TargetId, sub.TargetStoreId).TargetId);
            }
            catch (ArgumentException) { continue; }
            catch (FormatException) { continue; }

            names.Add(new Ixrovik.Content.Contracts.ContentPrefetchName(
                itemId, sub.TargetStoreId, null, null, Ixrovik.Content.Contracts.ContentPrefetchCoverage.Item));
        }

        return names;
    }

    /// <summary>
    /// Copies every stored field onto the view, then fills DisplayName, Path and Exists according
    /// to the target type. Any exception during resolution is logged as a warning, and the view
    /// falls back to a formatted id with Exists false, so one unreadable target never fails the
    /// whole list.
    /// </summary>
    private async Task<NotificationSubscriptionView> BuildSubscriptionViewAsync(NotificationSubscription sub,
        Security.ContentSubject user, IEnumerable<string> roleNames, string reviewUserName, string reviewUserEmail)
    {
        var view = new NotificationSubscriptionView
        {
            Id = sub.Id,
            UserId = sub.UserId,
            TargetType = sub.TargetType,
            TargetId = sub.TargetId,
            TargetStoreId = sub.TargetStoreId,
            IncludeDescendants = sub.IncludeDescendants,
            Language = sub.Language,
            EventTypes = sub.EventTypes,
            IsAuto = sub.IsAuto,
            IsMuted = sub.IsMuted,
            CreatedAt = sub.CreatedAt
        };

        try
        {
            // The type is matched case-insensitively; a null type goes to the default branch.
            switch ((sub.TargetType ?? string.Empty).ToLowerInvariant())
            {
                case "item":
                    ResolveItemDisplay(sub.TargetStoreId, sub.TargetId, user, view);
                    break;

                case "project":
                    await ResolveProjectDisplayAsync(sub.TargetId, user, roleNames, view);
                    break;

                // Review access is checked against the preview identity when one is present, with
                // the administrator flag taken from the described account.
                case "review":
                    await ResolveReviewDisplayAsync(sub.TargetId, reviewUserName, reviewUserEmail,
                        user?.IsAdministrator == true, view);
                    break;

                // Agent runs and unknown types are not looked up. They are marked as existing and
                // named by their id, for example "Agent run 7f3a".
                case "agent-run":
                    view.DisplayName = FormatTargetId("Agent run", sub.TargetId);
                    view.Exists = true;
                    break;

                default:
                    view.DisplayName = FormatTargetId(sub.TargetType ?? "Target", sub.TargetId);
                    view.Exists = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            TraceLogResolver.Resolve().Warn<NotificationController>($"Failed to resolve display name for subscription {sub.Id} ({sub.TargetType}/{sub.TargetId})", ex);
            view.DisplayName = FormatTargetId(sub.TargetType ?? "Target", sub.TargetId);
            view.Exists = false;
        }

        return view;
    }

    /// <summary>
    /// Display an item subscription through the same contract access the
    /// content tree uses. An item the viewer may not read resolves to a
    /// placeholder rather than leaking a title; a deleted item resolves to
    /// no backend row at all, so its degradation is stated rather than invented.
    /// </summary>
    private void ResolveItemDisplay(string storeId, string targetId,
        Security.ContentSubject user, NotificationSubscriptionView view)
    {
        // A subscription without a store id cannot be addressed, so it gets a placeholder name and
        // Exists keeps its default of false.
        if (string.IsNullOrWhiteSpace(storeId))
        {
            view.DisplayName = "(unanchored legacy item)";
            return;
        }

        // ResolveItem throws when the id fails identity validation or is not a Guid. The exception
        // reaches the catch in BuildSubscriptionViewAsync, which sets Exists to false.
        Operations.ContractRow item = ResolveItem(storeId, targetId);
        if (item == null)
        {
            view.DisplayName = "(deleted item)";
            view.Exists = false;
            return;
        }

        // ContractAccess.MayReadItemAs admits administrators and
        // superusers, so an unresolved subject is a denial.
        if (user == null || !(Operations.ContractAccess.MayReadItemAs(
            item.StoreId, item.ItemId, item.Locale, item.Version, user.UserName) ?? false))
        {
            // A denied item keeps Exists true, so the client can tell "no access" apart from
            // "deleted". Path is cleared so the item's location is not shown.
            view.DisplayName = "(no access)";
            view.Path = null;
            view.Exists = true;
            return;
        }

        // Uses the item's display name, or its plain name when the display name is blank.
        view.DisplayName = !string.IsNullOrWhiteSpace(item.DisplayName) ? item.DisplayName : item.Name;
        view.Path = item.Place;
        view.Exists = true;
    }

    private async Task ResolveProjectDisplayAsync(string targetId,
        Security.ContentSubject user, IEnumerable<string> roleNames, NotificationSubscriptionView view)
    {
        // A non-Guid id or an unresolved user stops here without calling the task service; the
        // view shows "Project <id>" with Exists false.
        if (!Guid.TryParse(targetId, out Guid projectId) || user == null)
        {
            view.DisplayName = FormatTargetId("Project", targetId);
            view.Exists = false;
            return;
        }

        var project = await _taskService.GetProjectAsync(projectId, user.UserName, roleNames);
        // A null result or a null inner project is shown as no access with Exists true; this
        // branch does not separate a missing project from a denied one.
        if (project?.Project == null)
        {
            view.DisplayName = "(no access)";
            view.Exists = true;
            return;
        }

        view.DisplayName = !string.IsNullOrWhiteSpace(project.Project.Title)
            ? project.Project.Title
            : FormatTargetId("Project", targetId);
        view.Exists = true;
    }

    private async Task ResolveReviewDisplayAsync(string targetId, string userName, string userEmail, bool isAdministrator,
        NotificationSubscriptionView view)
    {
        if (!Guid.TryParse(targetId, out Guid reviewId))
        {
            view.DisplayName = FormatTargetId("Review", targetId);
            view.Exists = false;
            return;
        }

        // A deleted review is detected before assignments are loaded. The assignments then feed
        // the access check together with the name, email and administrator flag.
        var review = await _reviewStore.GetReviewAsync(reviewId);
        if (review == null)
        {
            view.DisplayName = "(deleted review)";
            view.Exists = false;
            return;
        }

        var assignments = await _reviewStore.GetAssignmentsAsync(reviewId);

        if (!ReviewAuthorizationService.CanAccessReview(review, assignments, userName, userEmail, isAdministrator))
        {
            view.DisplayName = "(no access)";
            view.Exists = true;
            return;
        }

        view.DisplayName = !string.IsNullOrWhiteSpace(review.Title)
            ? review.Title
            : FormatTargetId("Review", targetId);
        view.Exists = true;
    }

    /// <summary>
    /// For example, ("Review", " 42 ") gives "Review 42", and a null or blank id gives just
    /// "Review".
    /// </summary>
    private static string FormatTargetId(string prefix, string id)
        => string.IsNullOrWhiteSpace(id) ? prefix : prefix + " " + id.Trim();

    /// <summary>
    /// Copies the role names into a list. A null user or null roles give an empty list, so callers
    /// never receive null.
    /// </summary>
    private static IEnumerable<string> GetRoleNames(Security.ContentSubject user)
        => user?.RoleNames?.ToList() ?? new List<string>();

    /// <summary>
    /// Resolve a content item by contract identity — no Sitecore item load.
    /// The subscription target id is the contract item id, not the Sitecore ItemId.
    /// </summary>
    private Operations.ContractRow ResolveItem(string storeId, string targetId)
    {
        // The contract id comes from identity validation and Guid parsing. A row whose item id
        // differs, or whose store id does not match ordinally (case-sensitively), is treated as
        // missing, so a lookup that lands on the wrong store or item is never displayed.
        Guid itemId = Guid.Parse(NotificationTargetIdentity.Create("item", targetId, storeId).TargetId);
        Operations.ContractRow item = Operations.ContractRowReads.Describe(storeId, itemId);
        if (item == null || item.ItemId != itemId
            || !string.Equals(item.StoreId, storeId, StringComparison.Ordinal))
        {
            return null;
        }

        return item;
    }
}
