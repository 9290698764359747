/*
 * Defines the event type names and how a subscription picks them. A client's list is normalised,
 * and an empty result is replaced by the target type's defaults. The default list also serves as
 * the test for whether a target type is supported at all.
 */
namespace Ixrovik.Notifications;

public static class NotificationEventTypes
{
    public const string ItemChanged = "item-changed";
    public const string Feedback = "feedback";
    public const string Mention = "mention";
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
    /// Drops null and blank entries, trims and lowercases the rest, then removes duplicates. For
    /// example, [" Feedback ", "feedback", null, ""] gives ["feedback"], and null input gives an
    /// empty list. Names are not checked against the constants, so unknown event types pass
    /// through.
    /// </summary>
    public static List<string> NormalizeEventTypes(IEnumerable<string> eventTypes)
    {
        return (eventTypes ?? Enumerable.Empty<string>())
            .Where(eventType => !string.IsNullOrWhiteSpace(eventType))
            .Select(eventType => eventType.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static List<string> NormalizeOrDefaultEventTypes(string targetType, IEnumerable<string> eventTypes)
    {
        List<string> normalized = NormalizeEventTypes(eventTypes);
        return normalized.Count > 0
            ? normalized
            : GetDefaultEventTypesForTarget(targetType).ToList();
    }

    /// <summary>
    /// The target type is matched after trimming and ignoring case. An unknown or null type gets an
    /// empty array, which callers treat as unsupported.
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
