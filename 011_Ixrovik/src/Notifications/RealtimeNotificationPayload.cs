namespace Ixrovik.Notifications;

/// <summary>
/// A notification as it is pushed live to a connected user.
/// </summary>
[PreserveNames]
public class RealtimeNotificationPayload
{
    public Guid Id { get; set; }
    public string NotificationType { get; set; }
    public string Priority { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public object Context { get; set; }
    public DateTime CreatedAt { get; set; }
}
