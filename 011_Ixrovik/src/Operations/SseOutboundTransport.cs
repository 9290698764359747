using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Operations
{
  public sealed class SseOutboundTransport : IOutboundTransport
  {
    private readonly Func<byte[], CancellationToken, Task> _writeFrame;
    /// <summary>
    /// Cancelling this ends the connection; IsOpen turns false as soon as it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;

    // Set once the channel has been declared useless. IsOpen reads it
    // before the next send.
    private volatile bool _closed;

    public SseOutboundTransport(Func<byte[], CancellationToken, Task> writeFrame, CancellationTokenSource lifetime)
    {
      _writeFrame = writeFrame ?? throw new ArgumentNullException(nameof(writeFrame));
      _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
    }

    /// <inheritdoc />
    public TransportKind Kind => TransportKind.Sse;

    /// <inheritdoc />
    public bool IsOpen => !_closed && !_lifetime.IsCancellationRequested;

    /// <inheritdoc />
    public Task SendAsync(byte[] payload, CancellationToken ct)
    {
      // Sending on a closed channel throws rather than being dropped quietly.
      if (!IsOpen)
      {
        throw new ObjectDisposedException(nameof(SseOutboundTransport));
      }

      return _writeFrame(payload, ct);
    }

    /// <inheritdoc />
    public void Abort()
    {
      // Marked closed before cancelling, so IsOpen is false even if Cancel throws.
      _closed = true;
      try
      {
        _lifetime.Cancel();
      }
      catch (ObjectDisposedException)
      {
        // The lifetime source has already been disposed.
      }
    }
  }
}
