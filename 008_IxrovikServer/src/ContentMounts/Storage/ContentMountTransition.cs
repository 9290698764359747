/*
 * Decides, without any I/O, whether a mount upsert or disconnect replays the last mutation or is a
 * new change. Replay is checked first, by mutation id together with the resulting connection
 * state. Otherwise the caller's expected connection revision must equal the current one or a
 * conflict exception is thrown. A new change adds one to both revisions with overflow checking.
 */
using System;

namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>Pure mount-revision decision used by every durable content-mount mutation.</summary>
internal static class ContentMountTransition
{
    public static Decision Upsert(ContentMountSnapshot current, int? expectedRevision, Guid mutationId)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (current.LastMutationId == mutationId && current.Connection is not null)
            return new Decision(true, current.MountRevision, current.StateRevision);
        // A null expected revision matches only when no connection exists. For example, current
        // revision 3 and expected 3 passes.
        if (current.Connection?.Revision != expectedRevision)
            throw new MountSettingsConflictException(current.Connection?.Revision);
        return new Decision(false, checked(current.MountRevision + 1), checked(current.StateRevision + 1));
    }

    public static Decision Disconnect(ContentMountSnapshot current, int? expectedRevision, Guid mutationId)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (current.LastMutationId == mutationId && current.Connection is null)
            return new Decision(true, current.MountRevision, current.StateRevision);
        // Disconnecting a mount with no connection is always a conflict.
        if (current.Connection is null || current.Connection.Revision != expectedRevision)
            throw new MountSettingsConflictException(current.Connection?.Revision);
        return new Decision(false, checked(current.MountRevision + 1), checked(current.StateRevision + 1));
    }

    internal readonly record struct Decision(bool IsReplay, int MountRevision, int StateRevision);
}
