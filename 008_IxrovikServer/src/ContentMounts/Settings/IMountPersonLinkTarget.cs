namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>Checks and forgets a person's link to a mount.</summary>
public interface IMountPersonLinkTarget
{
    string LinkScope { get; }

    /// <summary>
    /// Checks one user's link to the mount.
    /// </summary>
    Task<MountPersonCheck> CheckAsync(string user, CancellationToken cancellationToken);

    /// <summary>
    /// Drops what the target holds for the subject.
    /// </summary>
    void ForgetPerson(string subjectId);
}
