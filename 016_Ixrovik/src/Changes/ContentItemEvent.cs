/*
 * Base for per-item change events. It fixes one item version in a store and language, together
 * with its name, path, template, parent, origin, actor, session and time. All of these are
 * read-only after construction.
 */
namespace Ixrovik.Changes;

public abstract class ContentItemEvent
{
    protected ContentItemEvent(
        string databaseName,
        Guid itemId,
        string languageName,
        int version,
        string name,
        string path,
        Guid templateId,
        Guid parentId,
        ContentEventOrigin origin,
        Ixrovik.Content.ActingSubject actor,
        Guid sessionId,
        bool notificationsSuppressed,
        DateTimeOffset occurredAtUtc)
    {
        // The store name is the one required value; null throws ArgumentNullException.
        DatabaseName = databaseName ?? throw new ArgumentNullException(nameof(databaseName));
        ItemId = itemId;
        LanguageName = languageName;
        Version = version;
        Name = name;
        Path = path;
        TemplateId = templateId;
        ParentId = parentId;
        Origin = origin;
        // A null actor becomes ActingSubject.Unknown, so Actor is never null.
        Actor = actor ?? Ixrovik.Content.ActingSubject.Unknown;
        SessionId = sessionId;
        NotificationsSuppressed = notificationsSuppressed;
        OccurredAtUtc = occurredAtUtc;
    }

    public string DatabaseName { get; }
    /// <summary>
    /// StoreName reads the same value as DatabaseName.
    /// </summary>
    public string StoreName => DatabaseName;
    public Guid ItemId { get; }
    public string LanguageName { get; }
    public int Version { get; }
    public string Name { get; }
    public string Path { get; }
    public Guid TemplateId { get; }
    public Guid ParentId { get; }
    public ContentEventOrigin Origin { get; }
    public Ixrovik.Content.ActingSubject Actor { get; }
    public Guid SessionId { get; }
    public bool NotificationsSuppressed { get; }
    public DateTimeOffset OccurredAtUtc { get; }
}
