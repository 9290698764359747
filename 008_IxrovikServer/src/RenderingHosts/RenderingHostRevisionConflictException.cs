namespace Ixrovik.Server.RenderingHosts;

/// <summary>
///     A write named a revision the stored head no longer has; <see cref="CurrentRevision" /> is the
///     one it has now, or null when the head is gone.
/// </summary>
internal sealed class RenderingHostRevisionConflictException : Exception
{
    public RenderingHostRevisionConflictException(int? currentRevision)
        : base(currentRevision is null
            ? "The rendering host no longer exists; reload and try again."
            : "The rendering host is at revision " + currentRevision + "; reload and try again.")
    {
        CurrentRevision = currentRevision;
    }

    public int? CurrentRevision { get; }
}
