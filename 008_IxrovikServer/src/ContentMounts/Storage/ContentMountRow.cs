using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>
/// A mount's active connection as stored: the store it is bound to, where its settings came
/// from, the settings and the unprotected secrets, with the revisions and the mutation that wrote
/// it. <see cref="RemoteIdentity"/> is the remote origin the connection serves, if known.
/// </summary>
public sealed record ContentMountRow(
    MountIdentity Mount,
    string? StoreId,
    string ConnectionSource,
    string SettingsJson,
    IReadOnlyDictionary<string, string> Secrets,
    int MountRevision,
    int Revision,
    Guid? LastMutationId,
    Guid UpdatedBy,
    DateTime UpdatedAtUtc,
    string? RemoteIdentity)
{
    public string MountKey => Mount.Key.Value;
}
