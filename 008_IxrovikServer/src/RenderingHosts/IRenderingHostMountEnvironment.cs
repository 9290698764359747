namespace Ixrovik.Server.RenderingHosts;

/// <summary>The environment lines a mount contributes to its rendering host.</summary>
public interface IRenderingHostMountEnvironment
{
    /// <summary>
    /// The lines a mount adds to its rendering host's environment; the list may be empty.
    /// </summary>
    Task<IReadOnlyList<string>> LinesForAsync(
        string mountKey, CancellationToken cancellationToken);
}
