namespace Ixrovik.Server;

/// <summary>
/// Attaches the host's local consumer to content event sources.
/// </summary>
public interface IContentEventSourceAttacher
{
    /// <summary>
    /// Attaches to every event source the host constructs; the returned attachment owns the handles.
    /// <paramref name="isAuthoritative"/> reports, per store, whether this process is authoritative
    /// for the store's source.
    /// </summary>
    ContentEventSourceAttachment Attach(Func<string, bool> isAuthoritative);
}
