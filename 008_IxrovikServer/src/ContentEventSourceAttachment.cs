namespace Ixrovik.Server;

/// <summary>
/// Holds the databases an attachment covers together with its subscription;
/// disposing detaches the subscription.
/// </summary>
public sealed class ContentEventSourceAttachment : IDisposable
{
    /// <summary>
    /// May be null; Dispose then does nothing.
    /// </summary>
    private readonly IDisposable _subscription;

    public ContentEventSourceAttachment(IReadOnlyList<string> databases,
        IDisposable subscription)
    {
        Databases = databases ?? throw new ArgumentNullException(nameof(databases));
        _subscription = subscription;
    }

    public IReadOnlyList<string> Databases { get; }

    /// <summary>
    /// Disposing the subscription a second time is left to the subscription itself.
    /// </summary>
    public void Dispose() => _subscription?.Dispose();
}
