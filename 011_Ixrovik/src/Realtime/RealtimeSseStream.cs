using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Operations;

namespace Ixrovik.Realtime;

// This service deliberately has no HttpContext/Response type dependency. The
// caller adapts its output stream and flush into the delegate.
public sealed class RealtimeSseStream
{
    // Multi-line text is framed as repeated data fields. This prevents
    // hand-rolled writers from breaking across newlines and creating phantom
    // SSE events with an empty payload.
    public static byte[] Frame(byte[] payload)
    {
        // A null payload becomes one empty data line, giving "data: \n\n".
        var text = Encoding.UTF8.GetString(payload ?? Array.Empty<byte>());
        var builder = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            // CRLF input is split on LF and the trailing CR trimmed, so "a\r\nb" frames as "data:
            // a\ndata: b\n\n".
            builder.Append("data: ").Append(line.TrimEnd('\r')).Append('\n');
        }
        builder.Append('\n');
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    private readonly EditSessions _sessions;
    /// <summary>
    /// The retry field tells the browser to wait 5000 ms before reconnecting; the comment line gets
    /// bytes to the client at once.
    /// </summary>
    private static readonly byte[] Prelude = Encoding.UTF8.GetBytes("retry: 5000\n\n: connected\n\n");
    private static readonly byte[] Keepalive = Encoding.UTF8.GetBytes(": ping\n\n");

    public RealtimeSseStream(EditSessions sessions)
    {
        _sessions = sessions;
    }

    // Keep ownership of the owning session's active transport only for the
    // lifetime of this HTTP request without pinning a fixed request thread. The
    // server remains the only initiator of messages on a republish/revoke.
    public async Task RunAsync(
        Guid sessionId,
        RealtimeSessionGateResult gate,
        Func<byte[], CancellationToken, Task> writeAndFlush,
        CancellationToken disconnected,
        bool isolateSessions,
        TimeSpan? keepaliveInterval = null)
    {
        // The prelude goes out before the revocation check, so even a revoked client receives the
        // retry interval and a well-formed stream.
        await writeAndFlush(Prelude, disconnected);
        var session = gate.Session;
        if (gate.Revoked || session.IsRevoked)
        {
            var payload = Websockets.SerializeMessage("session:revoked", new SessionRevokedPayload { SessionId = sessionId });
            await writeAndFlush(Frame(payload), disconnected);
            return;
        }

        async Task TransportWriter(byte[] payload, CancellationToken cancellationToken) =>
            await writeAndFlush(Frame(payload), cancellationToken);

        // The linked source ends the loop on client disconnect and also lets the transport cancel
        // it, for example when the session is revoked.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(disconnected);
        var transport = new SseOutboundTransport(TransportWriter, lifetime);
        await Websockets.AttachTransportForRealtimeAsync(session, transport, _sessions, isolateSessions);
        try
        {
            // The default keepalive is every 20 seconds. Comment lines are used because SSE
            // clients ignore them as events.
            var interval = keepaliveInterval ?? TimeSpan.FromSeconds(20);
            while (!lifetime.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(interval, lifetime.Token);
                    // Enter the same session-send exclusion as application
                    // messages. Any timeout or disconnect exits before a
                    // worker is consumed; shutdown skips while a bounded send is
                    // in flight.
                    if (await session.SendLock.WaitAsync(TimeSpan.FromMilliseconds(500), lifetime.Token))
                    {
                        try
                        {
                            await writeAndFlush(Keepalive, lifetime.Token);
                        }
                        finally
                        {
                            session.SendLock.Release();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // The HTTP stream stopped accepting data; release promptly.
                    break;
                }
            }
        }
        finally
        {
            // Only the caller that actually detaches this transport reports the disconnect. If a
            // newer transport replaced it, the session is not marked disconnected.
            if (await Websockets.TryDetachTransportAsync(session, transport))
            {
                _sessions.SessionDisconnected(session, isolateSessions);
            }
        }
    }
}
