namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// What every integration's connect request carries besides its own fields: the revisions the
/// caller read and the id that makes a retried request a replay.
/// </summary>
public interface IMountConnectionRequest
{
    int ExpectedMountRevision { get; }

    int? ExpectedRevision { get; }

    Guid MutationId { get; }

    /// <summary>
    /// Whether the mount key in the route was only suggested, so the connection may move the
    /// mount under the name its site gives; false unless a request says so.
    /// </summary>
    bool MountKeySuggested => false;
}
