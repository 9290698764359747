namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>The connection changed since the caller read it; <see cref="CurrentRevision"/> is null while none exists.</summary>
public sealed class MountSettingsConflictException : Exception
{
    public MountSettingsConflictException(int? currentRevision)
        : base(currentRevision is null
            ? "The mount has no connection any more."
            : $"The connection changed; its revision is now {currentRevision}.")
    {
        CurrentRevision = currentRevision;
    }

    public int? CurrentRevision { get; }
}
