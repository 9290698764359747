namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The span an authorized view may be read in. Each read enters it and leaves when done; ending
/// it refuses later reads and waits for the reads already inside, so what the view owns is never
/// released under a read.
/// </summary>
internal sealed class ContentfulAuthorizedContentLifetime
{
    private readonly object _gate = new();
    private int _inside;
    private bool _ended;

    /// <summary>Enters the lifetime for one read; disposing the answer leaves it.</summary>
    /// <exception cref="ObjectDisposedException">The lifetime has ended.</exception>
    public IDisposable Enter()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ended, this);
            _inside++;
        }
        return new Stay(this);
    }

    /// <summary>True once the lifetime has ended.</summary>
    public bool Ended
    {
        get { lock (_gate) return _ended; }
    }

    /// <summary>Ends the lifetime and waits until no read is inside it.</summary>
    public void End()
    {
        lock (_gate)
        {
            _ended = true;
            while (_inside > 0)
                Monitor.Wait(_gate);
        }
    }

    private void Leave()
    {
        lock (_gate)
        {
            _inside--;
            if (_inside == 0)
                Monitor.PulseAll(_gate);
        }
    }

    private sealed class Stay(ContentfulAuthorizedContentLifetime lifetime) : IDisposable
    {
        private int _left;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _left, 1) == 0)
                lifetime.Leave();
        }
    }
}
