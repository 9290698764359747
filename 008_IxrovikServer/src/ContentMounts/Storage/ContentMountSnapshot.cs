using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>
/// A mount's durable state: its revisions and last mutation, and its connection, null while the
/// mount is disconnected.
/// </summary>
public sealed record ContentMountSnapshot(
    MountIdentity Mount,
    ContentMountRow? Connection,
    int MountRevision,
    int StateRevision,
    Guid? LastMutationId,
    string? RemoteIdentity);
