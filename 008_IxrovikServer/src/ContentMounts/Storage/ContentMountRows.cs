using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Server.ContentMounts.Storage;

// --- the schema ---------------------------------------------------------------

// A mount's stored configuration:

public sealed record ContentMountBinding(
    int MountRevision, // The store's revision of the mount's configuration.
    string StoreId,
    string SettingsJson);

// A change to a mount's connection:

public sealed record ContentMountChange(
    string StoreId,
    string ConnectionSource,
    string SettingsJson,
    IReadOnlyDictionary<string, string> Secrets,
    string? RemoteIdentity = null);

// Reads a mount's revision and, when it has a connection, its decoded settings.
public sealed class ContentMountRevisions<TSettings> : IMountRevisionSource<TSettings>
    where TSettings : class
{
    private string _mountKey;
    private readonly IContentMountRows _rows;
    private readonly Func<ContentMountRow, TSettings> _decode;

    public ContentMountRevisions(
        IContentMountRows rows, string mountKey, Func<ContentMountRow, TSettings> decode)
    {
        // mountKey is not checked here, so a null or blank key is only found out when the rows are
        // read.
        _mountKey = mountKey;
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        _decode = decode ?? throw new ArgumentNullException(nameof(decode));
    }

    public async Task<MountRevisionRow<TSettings>> ReadAsync(CancellationToken cancellationToken)
    {
        var snapshot = await _rows.GetAsync(_mountKey, cancellationToken).ConfigureAwait(false);
        return new MountRevisionRow<TSettings>(
            snapshot.MountRevision,
            snapshot.Connection is { } connection ? _decode(connection) : null);
    }
}
