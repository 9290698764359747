using System.Text.Json;

using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Umbraco.Contracts;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// The stored shape of an Umbraco mount: the connection values in the data document, the secrets in the store
/// and the binding of the stored address to its installation. The client secret and the delivery API key live
/// in the store, not in the document.
/// </summary>
internal static class UmbracoMountCodec
{
    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so the stored document and
    /// its decode must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal const string ClientSecret = "clientSecret";
    internal const string DeliveryApiKey = "deliveryApiKey";
    /// <summary>
    /// Every change written by Encode carries this source, marking the row as entered by hand
    /// rather than from configuration.
    /// </summary>
    internal const string ConnectionSource = "manual";

    /// <summary>The change that stores a configuration; the delivery API key only when it is set.</summary>
    public static ContentMountChange Encode(UmbracoMountSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var connection = settings.Connection;
        var stored = new StoredSettings(connection.BaseUrl, connection.ClientId, connection.RequestsPerSecond,
            settings.Name, settings.Attribution.ToString(), settings.DefaultMediaFolder,
            settings.PublicBaseUri?.GetLeftPart(UriPartial.Authority));

        // The client secret is always written, even when empty, so a stored row always names it;
        // the delivery API key is left out entirely when unset.
        var secrets = new Dictionary<string, string>(StringComparer.Ordinal) { [ClientSecret] = connection.ClientSecret };
        if (!string.IsNullOrEmpty(connection.DeliveryApiKey))
        {
            secrets[DeliveryApiKey] = connection.DeliveryApiKey!;
        }

        // The binding's spelling is stored as the remote identity, or null when the mount is bound
        // to no installation.
        return new ContentMountChange(settings.Mount.StoreId, ConnectionSource, JsonSerializer.Serialize(stored, Json),
            secrets, settings.Binding?.Spelling);
    }

    /// <summary>
    /// Reconstructs the configuration from a stored row. Throws <see cref="InvalidOperationException"/> when
    /// the stored settings are unreadable, invalid under the connect-time rules or name no known attribution
    /// (secret names are never echoed).
    /// </summary>
    public static UmbracoMountSettings Decode(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var storeId = row.Mount.Key.Value;
        StoredSettings? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredSettings>(row.SettingsJson, Json);
        }
        catch (JsonException)
        {
            // A malformed document and a literal JSON null both fall through to the same "not
            // readable" error below.
            stored = null;
        }

        if (stored is null)
        {
            throw new InvalidOperationException($"The stored settings of Umbraco mount '{storeId}' are not readable.");
        }
        // Parsing is case-sensitive and IsDefined rejects numeric strings such as "7" that
        // TryParse would accept, so only a name that Encode wrote is taken.
        if (!Enum.TryParse<UmbracoAttribution>(stored.Attribution, ignoreCase: false, out var attribution) || !Enum.IsDefined(attribution))
        {
            throw new InvalidOperationException($"The stored settings of Umbraco mount '{storeId}' name no known attribution.");
        }

        UmbracoConnectionSettings connection = new()
        {
            BaseUrl = stored.BaseUrl ?? "",
            ClientId = stored.ClientId ?? "",
            ClientSecret = row.Secrets.TryGetValue(ClientSecret, out var stored_) ? stored_ : "",
            DeliveryApiKey = row.Secrets.TryGetValue(DeliveryApiKey, out var stored__) ? stored__ : "",
            RequestsPerSecond = stored.RequestsPerSecond
        };
        // The empty path prefix makes problem paths bare names, since a stored row has no
        // configuration path.
        var problems = connection.Validate("");
        if (problems.Count > 0)
        {
            // Only the problems are joined into the message, never the secret values.
            throw new InvalidOperationException($"The stored connection of Umbraco mount '{storeId}' is not valid: {string.Join("; ", problems)}");
        }

        Uri? publicBase = null;
        if (!string.IsNullOrWhiteSpace(stored.PublicBaseUrl))
        {
            publicBase = UmbracoPublicAddress.Of(stored.PublicBaseUrl);
            if (publicBase is null)
            {
                throw new InvalidOperationException($"The stored public address of Umbraco mount '{storeId}' is not valid: " +
                    "The public address is the origin a browser reaches the Umbraco site at: http or https, a host and a port, no path.");
            }
        }

        return new UmbracoMountSettings(
            MountIdentity.Of("umbraco", storeId),
            string.IsNullOrWhiteSpace(stored.Name) ? connection.BaseUri.Host : stored.Name,
            connection,
            attribution,
            stored.DefaultMediaFolder,
            publicBase,
            MountInstallationBinding.Parse(row.RemoteIdentity, storeId, UmbracoInstallations.Texts));
    }

    /// <summary>
    /// The remote identity of a stored row: its own bound identity when it has one, else the unbound binding
    /// of its stored base address. <c>null</c> when the row has neither.
    /// </summary>
    public static string? RemoteIdentityOf(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A bound identity wins over the address; the settings document is then not read at all.
        if (row.RemoteIdentity is { } bound)
        {
            return bound;
        }
        StoredAddress? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredAddress>(row.SettingsJson, Json);
        }
        catch (JsonException)
        {
            return null;
        }
        var address = new UmbracoConnectionSettings { BaseUrl = stored?.BaseUrl ?? "" };
        // Only an invalid base address yields null here; other problems such as a missing client
        // id or secret still yield an unbound binding of the address.
        return address.Validate("").Any(problem => problem.Code is "BaseUrlInvalid") ? null
            : MountInstallationBinding.Of(null, address.BaseUri).Spelling;
    }

    /// <summary>
    /// Property names here are the stored JSON names, so renaming one breaks reading existing rows.
    /// </summary>
    private sealed record StoredSettings(string? BaseUrl, string? ClientId, int RequestsPerSecond, string? Name,
        string? Attribution, Guid? DefaultMediaFolder, string? PublicBaseUrl);

    private sealed record StoredAddress(string? BaseUrl);
}
