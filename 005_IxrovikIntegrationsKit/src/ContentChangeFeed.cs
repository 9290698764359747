using Ixrovik.Content.Contracts;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// One store's change feed: every notice the store's faces report, and every outside change its followers announce,
/// delivered to each subscriber in the order notified. A store publishes exactly one feed, named by its backend id.
/// </summary>
public sealed class ContentChangeFeed : IContentChanges
{
    private readonly object _gate = new();
    private Action<ChangeNotice>[] _handlers = [];

    /// <summary>A feed whose notices name <paramref name="backendId"/>.</summary>
    public ContentChangeFeed(string backendId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backendId);
        BackendId = backendId;
    }

    /// <summary>The backend the feed's notices name.</summary>
    public string BackendId { get; }

    /// <summary>Hears every notice from now on, until the returned subscription is disposed.</summary>
    public IDisposable Subscribe(Action<ChangeNotice> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_gate) _handlers = [.. _handlers, handler];
        return new Subscription(this, handler);
    }

    /// <summary>Delivers <paramref name="notice"/> to every subscriber.</summary>
    public void Notify(ChangeNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // The handlers are read once, so a subscriber added or removed while delivering does not change who hears
        // this notice.
        var handlers = Volatile.Read(ref _handlers);
        foreach (var handler in handlers) handler(notice);
    }

    /// <summary>The per-item notice of <paramref name="exact"/>, naming this feed's backend.</summary>
    public ChangeNotice Notice(ContentRef exact, ContentChangeKind kind) => new(exact, kind, BackendId);

    /// <summary>Reports <paramref name="notice"/> to <paramref name="changes"/>; nothing when either is missing.</summary>
    public static void Report(IContentChanges? changes, ChangeNotice? notice)
    {
        if (changes is not null && notice is not null) changes.Notify(notice);
    }

    /// <summary>
    /// The notice of a save made through the store itself: the saved coordinate, the values it replaced and wrote,
    /// and the item as the save left it.
    /// </summary>
    public static ChangeNotice OwnSave(ContentRef saved, IEnumerable<ChangeFieldValue> values, ChangeImage? image, string? backendId)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(values);
        return new ChangeNotice(
            saved.ToAddress(),
            saved.Locale,
            saved.IsMoving ? null : saved.Version,
            ContentChangeKind.Saved,
            new ChangeObservation(ChangeOrigin.Local, null, image, fieldChanges: values.ToArray()),
            backendId);
    }

    private void Unsubscribe(Action<ChangeNotice> handler)
    {
        lock (_gate)
        {
            var index = Array.IndexOf(_handlers, handler);
            if (index >= 0) _handlers = [.. _handlers[..index], .. _handlers[(index + 1)..]];
        }
    }

    private sealed class Subscription(ContentChangeFeed feed, Action<ChangeNotice> handler) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Disposing twice removes the handler once, so a second subscription of the same handler stays.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) feed.Unsubscribe(handler);
        }
    }
}
