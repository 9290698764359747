namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// A mount set in the host's configuration rather than in Settings: its key, the store id it
/// reaches, its settings, and the error that makes it unusable, if any.
/// </summary>
public sealed class ConfiguredMount<TSettings>
    where TSettings : class
{
    public ConfiguredMount(string mountKey, string storeId, TSettings settings, string? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mountKey);
        MountKey = mountKey;
        StoreId = storeId;
        Settings = settings;
        Error = error;
    }

    public string MountKey { get; }

    public string StoreId { get; }

    public TSettings Settings { get; }

    public string? Error { get; }

    /// <summary>The remote the mount's settings reach, when known; it claims that remote for this key.</summary>
    public string? RemoteIdentity { get; init; }
}
