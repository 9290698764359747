namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>The mount moved on since the caller read it; <see cref="CurrentMountRevision"/> is where it stands now.</summary>
public sealed class MountRevisionConflictException : Exception
{
    public MountRevisionConflictException(int currentMountRevision)
        : base($"The mount changed; its revision is now {currentMountRevision}.")
    {
        CurrentMountRevision = currentMountRevision;
    }

    public int CurrentMountRevision { get; }
}
