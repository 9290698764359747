using System.Text.Json;
using Ixrovik.Integrations.Kit;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>The single owner of the TYPO3 (third-party CMS) mount's stored shape (ADR 0010): its
/// connection values as one settings document (key <c>settings</c>), its connection <b>key</b>
/// masked to the database's mount-secret surface (never reaching the UI or the document row),
/// and the named installation a stored mount is bound to. The one enumeration of the shape; the
/// provider, the planner, the settings integration, and the named ops all use it.</summary>
internal static class Typo3MountCodec
{
    /// <summary>The connection key's mount-secret name.</summary>
    internal const string KeySecret = "key";

    /// <summary>The origin label of a manually configured connection (the installation it is
    /// bound to is the explicit binding).</summary>
    internal const string ConnectionSource = "manual";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Encodes settings as a database document: the connection with its key masked, the
    /// document's <c>Bound</c> column the installation the mount is bound to (falling back to the
    /// connection's own binding).</summary>
    public static ContentMountChange Encode(Typo3MountSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var connection = settings.Connection;
        // Only the connection values and the name go into the document; the key is left out here
        // and travels as a secret, so it never reaches the settings column.
        StoredSettings stored = new(
            connection.BaseUrl, connection.KeyId, connection.Installation,
            connection.Workspace, connection.RequestsPerSecond, settings.Name,
            string.IsNullOrWhiteSpace(connection.ReviewUser) ? null : connection.ReviewUser.Trim());
        // An explicit binding on the settings wins; the connection's own named installation is
        // only the fallback, and with neither the column stays null.
        Guid? bound = settings.Bound ?? connection.NamedInstallation;
        return new ContentMountChange(
            settings.Mount.StoreId,
            ConnectionSource,
            JsonSerializer.Serialize(stored, Json),
            new Dictionary<string, string>(StringComparer.Ordinal) { [KeySecret] = connection.Key },
            bound is { } installation ? MountInstallationBinding.Spell(installation) : null);
    }

    /// <summary>Decodes a stored document into the settings it denotes (key from the secret
    /// surface); the stored content is validated on return.</summary>
    public static Typo3MountSettings Decode(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var mount = row.Mount.Key.Value;
        StoredSettings? stored;
        try
        {
            // A malformed document and a JSON null literal both end up as null here, so both take
            // the single unreadable-mount error below.
            stored = JsonSerializer.Deserialize<StoredSettings>(row.SettingsJson, Json);
        }
        catch (JsonException)
        {
            stored = null;
        }

        if (stored is null)
        {
            throw new InvalidOperationException(
                $"The stored settings of TYPO3 mount '{mount}' are not readable.");
        }

        // Missing stored strings become empty rather than null, so an absent field is reported by
        // Validate as a problem instead of failing with a null reference.
        Typo3ConnectionSettings connection = new()
        {
            BaseUrl = stored.BaseUrl ?? "",
            KeyId = stored.KeyId ?? "",
            Key = row.Secrets.TryGetValue(KeySecret, out string? key) ? key : "",
            Installation = stored.Installation ?? "",
            Workspace = stored.Workspace,
            RequestsPerSecond = stored.RequestsPerSecond,
            ReviewUser = stored.ReviewUser ?? "",
        };
        // The path prefix is empty because a stored row has no configuration section; the error
        // lists only the problem paths, never the values, so the key cannot leak into the message.
        var problems = connection.Validate("");
        if (problems is { Count: > 0 })
        {
            throw new InvalidOperationException(
                $"The stored connection of TYPO3 mount '{mount}' is not valid: "
                + string.Join("; ", problems.Select(p => p.Path)));
        }

        // A blank stored name falls back to the host of the base address, which Validate has just
        // accepted.
        string label = string.IsNullOrWhiteSpace(stored.Name)
            ? connection.BaseUri.Host
            : stored.Name;
        return new Typo3MountSettings(
            Ixrovik.Integrations.Mounts.MountIdentity.Of("typo3", mount),
            label,
            connection,
            Typo3Installations.BoundOf(row.RemoteIdentity, mount));
    }

    /// <summary>The document's installation binding as the owner slot's remote identity column
    /// (configured mounts carry none); derived from the connection when the column is absent.</summary>
    public static string? RemoteIdentityOf(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A recorded column always wins, even when the document names another installation.
        if (row.RemoteIdentity is { } recorded)
        {
            return recorded;
        }

        try
        {
            StoredSettings? stored = JsonSerializer.Deserialize<StoredSettings>(row.SettingsJson, Json);
            // Only the hyphenated "D" form counts, and the empty GUID is treated as no binding, so
            // a stored blank or all-zero installation yields null.
            return Guid.TryParseExact(stored?.Installation?.Trim(), "D", out Guid installation)
                && installation != Guid.Empty
                    ? MountInstallationBinding.Spell(installation)
                    : null;
        }
        catch (JsonException)
        {
            // An unreadable document means no binding here rather than an error; Decode is the
            // place that reports it.
            return null;
        }
    }

    /// <summary>The stored document's value shape (the connection values; the key lives in the
    /// secret).</summary>
    private sealed record StoredSettings(
        string? BaseUrl,
        string? KeyId,
        string? Installation,
        long Workspace,
        int RequestsPerSecond,
        string? Name,
        string? ReviewUser = null);
}
