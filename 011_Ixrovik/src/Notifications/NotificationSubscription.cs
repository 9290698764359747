using Newtonsoft.Json;

namespace Ixrovik.Notifications;

/// <summary>
/// A subscription to a content item or project that triggers
/// notifications when that item changes or when new tasks are created for that project
/// </summary>
[PreserveNames]
public class NotificationSubscription
{
    public Guid Id { get; set; }
    public string UserId { get; set; }
    /// <summary>
    /// The type is lowercased on subscribe; display lookup also lowercases, so older mixed-case
    /// rows still resolve.
    /// </summary>
    public string TargetType { get; set; } // "item", "project", "review" or "agent-run"
    public string TargetId { get; set; }
    /// <summary>
    /// Content store the target belongs to (multi-store addressing). Null for
    /// subscriptions registered before anchoring.
    /// </summary>
    [JsonProperty("targetStoreId")]
    public string TargetStoreId { get; set; }
    /// <summary>
    /// Forced false on subscribe for every target other than "item".
    /// </summary>
    public bool IncludeDescendants { get; set; } // item subscriptions only
    /// <summary>
    /// Null unless the target is an item and a non-blank language was sent; the value is trimmed.
    /// </summary>
    public string Language { get; set; } // item subscriptions only
    /// <summary>
    /// Starts as an empty list, not null. Subscribe always stores a normalized or default non-empty
    /// set.
    /// </summary>
    public List<string> EventTypes { get; set; } = new List<string>();
    public bool IsAuto { get; set; }
    public bool IsMuted { get; set; }

    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Subscription view enriched with friendly name and path
/// </summary>
[PreserveNames]
public class NotificationSubscriptionView : NotificationSubscription
{
    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    [JsonProperty("path")]
    public string Path { get; set; }

    /// <summary>
    /// False for deleted, malformed or failed targets. An item or project the viewer cannot read is
    /// still true.
    /// </summary>
    [JsonProperty("exists")]
    public bool Exists { get; set; }
}
