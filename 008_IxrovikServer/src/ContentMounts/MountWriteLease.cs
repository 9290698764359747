namespace Ixrovik.Server.ContentMounts;

/// <summary>
/// A write lease on a mount generation: while it is held, the generation is not switched or
/// flushed under the write. A write's outcome is answered through the lease before the lease is
/// released.
/// </summary>
public sealed class MountWriteLease : IDisposable
{
    private IDisposable? _lease;

    public MountWriteLease(IDisposable lease)
    {
        _lease = lease ?? throw new ArgumentNullException(nameof(lease));
    }

    /// <summary>Passes the write's outcome on while the lease is still held.</summary>
    public T Answer<T>(T outcome) => outcome;

    /// <summary>Releases the generation lease once, however often it is called.</summary>
    public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}
