/*
 * An exception raised when the host refuses to start. It keeps the bare reason apart from the
 * prefixed message.
 */
using System;

namespace Ixrovik.Server.Host;

public sealed class HostCoreBootRefusedException : InvalidOperationException
{
    public HostCoreBootRefusedException(string reason, Exception? inner = null)
        : base($"[Ixrovik.Server.Host] Boot refused: {reason}", inner)
    {
        Reason = reason;
    }

    public string Reason { get; }
}
