namespace Ixrovik.Notifications;

[PreserveNames]
public class NotificationRecord
{
    public Guid Id { get; set; }
    public string UserId { get; set; }
    public string Type { get; set; } // "task" | "project" | "content" | "review" | "agent" | "system"
    
    public string Priority { get; set; } // "high" | "medium" | "low"
    public string Title { get; set; }
    public string Message { get; set; }
    public string ContextJson { get; set; } // JSON string containing arbitrary context
    /// <summary>
    /// Content store the notification's target (task project, subscription
    /// item, review) lives in; null when there is no store scope.
    /// </summary>
    public string ContextStoreId { get; set; }

    /// <summary>
    /// Notifications can be recognised as duplicates by this key; the rule for comparing it is not
    /// set in this class.
    /// </summary>
    public string DeduplicationKey { get; set; }
    /// <summary>
    /// Set by MarkRead and ReadAll for the owning user only. Unread counts are based on this flag.
    /// </summary>
    public bool IsRead { get; set; }

    public DateTime CreatedAt { get; set; }
}
