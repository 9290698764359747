namespace Ixrovik.Server.ContentMounts;

/// <summary>Reads the current revision row of a mount's settings.</summary>
public interface IMountRevisionSource<TSettings> where TSettings : class
{
    /// <summary>
    /// The current settings row of a mount, with its revision.
    /// </summary>
    Task<MountRevisionRow<TSettings>> ReadAsync(CancellationToken cancellationToken);
}
