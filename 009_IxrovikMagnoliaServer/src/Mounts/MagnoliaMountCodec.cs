#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// Turns a <see cref="MagnoliaMountSettings"/> into a row to store and a stored
/// row back into the settings it was encoded from.
/// </summary>
internal static class MagnoliaMountCodec
{
    // The secret store's name for the shared key.
    internal const string KeySecret = "key";

    // The source stored rows are marked with: entered by hand.
    internal const string ConnectionSource = "manual";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; changing them would
    /// make stored rows unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The row change that stores <paramref name="settings"/>: everything but
    /// the key lives in the JSON, the key in the secrets.
    /// </summary>
    public static ContentMountChange Encode(MagnoliaMountSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var c = settings.Connection;
        // A blank review user is stored as null and any other is trimmed, so "  " and ""
        // round-trip the same.
        var stored = new StoredSettings(
            c.BaseUrl, c.KeyId, c.Installation, c.RequestsPerSecond,
            settings.Name, settings.PublicBaseUri?.AbsoluteUri,
            string.IsNullOrWhiteSpace(c.ReviewUser) ? null : c.ReviewUser.Trim());

        // The key goes only into the secrets, never into the JSON, so reading SettingsJson alone
        // never exposes it.
        return new ContentMountChange(
            settings.Mount.StoreId,
            ConnectionSource: ConnectionSource,
            SettingsJson: JsonSerializer.Serialize(stored, Json),
            Secrets: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [KeySecret] = c.Key,
            },
            RemoteIdentity: (settings.Bound ?? c.NamedInstallation) is { } bound
                ? MountInstallationBinding.Spell(bound)
                : null);
    }

    /// <summary>The settings a stored row was encoded from.</summary>
    public static MagnoliaMountSettings Decode(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var mountKey = row.Mount.Key.Value;
        StoredSettings? stored;

        try
        {
            // Malformed JSON and a literal "null" both end as a null result, and both are reported
            // by the same error below.
            stored = JsonSerializer.Deserialize<StoredSettings>(row.SettingsJson, Json);
        }
        catch (JsonException)
        {
            stored = null;
        }

        if (stored is null)
        {
            throw new InvalidOperationException(
                $"The stored settings of Magnolia mount '{mountKey}' are not readable.");
        }

        // Missing fields become empty strings so Validate reports them by path instead of failing
        // on null; a missing key secret likewise reads as "".
        var connection = new MagnoliaConnectionSettings
        {
            BaseUrl = stored.BaseUrl ?? "",
            KeyId = stored.KeyId ?? "",
            Key = row.Secrets.TryGetValue(KeySecret, out var key) ? key : "",
            Installation = stored.Installation ?? "",
            RequestsPerSecond = stored.RequestsPerSecond,
            ReviewUser = stored.ReviewUser ?? "",
        };

        // Only the problem paths go into the message, keeping entered values, the key among them,
        // out of it.
        var problems = connection.Validate("");
        if (problems is { Count: > 0 })
        {
            throw new InvalidOperationException(
                $"The stored connection of Magnolia mount '{mountKey}' is not valid: "
                + string.Join("; ", problems.Select(p => p.Path)));
        }

        Uri? publicBaseUri = null;

        // A blank public address means none; one that is present but not accepted by
        // MagnoliaPublicAddress stops the read.
        if (!string.IsNullOrWhiteSpace(stored.PublicBaseUrl)
            && (publicBaseUri = MagnoliaPublicAddress.Of(stored.PublicBaseUrl)) is null)
        {
            throw new InvalidOperationException(
                $"The stored public address of Magnolia mount '{mountKey}' is not valid: "
                + "PublicBaseUrl is the http(s) address a browser reaches the site's assets at (with its context path), without a query.");
        }

        return new MagnoliaMountSettings(
            MountIdentity.Of("magnolia", mountKey),
            string.IsNullOrWhiteSpace(stored.Name) ? connection.BaseUri.Host : stored.Name,
            connection,
            publicBaseUri,
            MagnoliaInstallations.BoundOf(row.RemoteIdentity, mountKey));
    }

    /// <summary>
    /// The remote identity of a stored row – its column or, for rows without
    /// one, the named installation's canonical spelling – or null when the
    /// connection names none or its settings are not readable.
    /// </summary>
    public static string? RemoteIdentityOf(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The column wins whenever set; the JSON fallback serves rows written before it was
        // filled.
        if (row.RemoteIdentity is { } identity)
        {
            return identity;
        }

        try
        {
            // Only an exact "D" form, trimmed and not all zeros, is spelled; braces or another
            // format give null rather than a guess.
            return Guid.TryParseExact(
                    JsonSerializer.Deserialize<StoredSettings>(row.SettingsJson, Json)?.Installation?.Trim(),
                    "D", out var installation)
                && installation != Guid.Empty
                    ? MountInstallationBinding.Spell(installation)
                    : null;
        }
        catch (JsonException)
        {
            // Unreadable settings give null here instead of throwing, so one bad row does not stop
            // a lookup over many rows.
            return null;
        }
    }

    /// <summary>A JSON rendering of the non-secret settings.</summary>
    private sealed record StoredSettings(
        string BaseUrl,
        string KeyId,
        string Installation,
        int RequestsPerSecond,
        string Name,
        string? PublicBaseUrl,
        string? ReviewUser = null);
}
