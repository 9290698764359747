using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Contentful.Server.Mounts;

/// <summary>
/// The codec between a Contentful mount's stored (non-secret) settings, its named secrets,
/// and the typed connection record.
/// <para>
/// <b>Non-secret settings</b> live on the mount as <c>spaceId</c> (the Contentful space
/// id), <c>environment</c> (normalised through <c>ContentfulLinkScope.NormalEnvironment</c>),
/// the optional <c>apiKeyId</c> and <c>apiKeyName</c>, and an optional content <c>mapping</c>.
/// </para>
/// <b>Named secrets</b>: the Preview token (<c>previewToken</c>) and the optional Delivery
/// (CDA) token (<c>deliveryToken</c>).
/// </summary>
internal static class ContentfulMountCodec
{
    private const string PreviewTokenSecret = "previewToken";
    private const string DeliveryTokenSecret = "deliveryToken";

    /// <summary>Builds the mount change the admin boundary records.</summary>
    public static ContentMountChange Encode(
        string spaceId,
        string environment,
        string? apiKeyId,
        string? apiKeyName,
        string? deliveryToken,
        string previewToken,
        string source,
        ContentfulContentMapping? mapping)
    {
        if (string.IsNullOrWhiteSpace(spaceId))
        {
            throw new ArgumentException("A space id is required.", nameof(spaceId));
        }

        if (string.IsNullOrWhiteSpace(environment))
        {
            throw new ArgumentException("An environment is required.", nameof(environment));
        }

        if (string.IsNullOrWhiteSpace(previewToken))
        {
            // The parameter name reported is the secret's name, matching the key the token is
            // stored under.
            throw new ArgumentException("A Preview token is required.", PreviewTokenSecret);
        }

        spaceId = spaceId.Trim();
        // The environment is normalised the same way as in StoreIdOf, so the stored settings and
        // the store id agree.
        environment = ContentfulLinkScope.NormalEnvironment(environment.Trim());
        mapping = ContentfulContentMapping.Normalize(mapping);

        var secrets = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [PreviewTokenSecret] = previewToken,
        };
        // A blank Delivery token is left out entirely rather than stored as an empty secret.
        if (!string.IsNullOrWhiteSpace(deliveryToken))
        {
            secrets[DeliveryTokenSecret] = deliveryToken;
        }

        var settings = new JsonObject
        {
            ["spaceId"] = spaceId,
            ["environment"] = environment,
        };
        // Only a null leaves these keys out; an empty string is still stored.
        if (apiKeyId is not null)
        {
            settings["apiKeyId"] = apiKeyId;
        }

        if (apiKeyName is not null)
        {
            settings["apiKeyName"] = apiKeyName;
        }

        if (mapping is not null)
        {
            // The mapping is embedded as a JSON object, not a string, which ReadSettings requires
            // when it reads "mapping" back.
            settings["mapping"] = JsonNode.Parse(mapping.ToJson());
        }

        // The source is lower-cased so that differently cased inputs are recorded as the same
        // connection source.
        return new ContentMountChange(
            StoreIdOf(spaceId, environment),
            source.ToLowerInvariant(),
            settings.ToJsonString(),
            secrets);
    }

    /// <summary>
    /// The store id of a space and environment as the provider resolves them to a config.
    /// The codec and the admin boundary share this so the create gate identifies a mount
    /// exactly like the read path does.
    /// </summary>
    public static string StoreIdOf(string spaceId, string environment)
    {
        environment = ContentfulLinkScope.NormalEnvironment(environment.Trim());
        // The normalised environment is passed for both environment arguments of the binding.
        return new ContentfulStoreBinding(spaceId.Trim(), environment, environment).StoreId;
    }

    /// <summary>The typed record of a connected mount. Fails loudly on unexpected storage shape.</summary>
    public static ContentfulConnectionRecord Record(ContentMountRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var settings = ReadSettings(row);

        var spaceId = settings.SpaceId;
        var environment = settings.Environment;
        var apiKeyId = settings.ApiKeyId;
        var apiKeyName = settings.ApiKeyName;
        var deliveryToken = row.Secrets.TryGetValue(DeliveryTokenSecret, out var delivery) ? delivery : null;
        // A missing Preview token is a storage fault; a missing Delivery token is allowed and
        // reads as null.
        if (!row.Secrets.TryGetValue(PreviewTokenSecret, out var previewToken))
        {
            throw new InvalidOperationException($"Contentful mount '{row.Mount.Key}' holds no Preview token.");
        }

        return new ContentfulConnectionRecord(
            spaceId,
            environment,
            apiKeyId,
            apiKeyName,
            deliveryToken,
            previewToken,
            row.ConnectionSource,
            row.MountRevision,
            row.Revision,
            row.LastMutationId,
            row.UpdatedBy,
            row.UpdatedAtUtc,
            settings.Mapping);
    }

    /// <summary>The typed mount settings a serving generation captured from its connected record.</summary>
    public static ContentfulMountSettings Decode(ContentMountRow row)
        => ContentfulMountSettings.Of(Record(row));

    /// <summary>
    /// The link-scope string identifying this mount's current space and environment, used to
    /// prove that a stored CMS credential belongs to the exact connected environment.
    /// </summary>
    internal static string LinkScopeOf(ContentMountRow row) => LinkScopeOf(row.SettingsJson);

    internal static string LinkScopeOf(string settingsJson)
    {
        // Parsing failures surface as InvalidOperationException, so a credential operation on
        // unreadable settings fails instead of binding to a guessed scope.
        var settings = ReadSettings(settingsJson, "the stored mount");
        return ContentfulLinkScope.Of(settings.SpaceId, settings.Environment);
    }

    private static Settings ReadSettings(ContentMountRow row)
        => ReadSettings(row.SettingsJson, $"Contentful mount '{row.Mount.Key}'");

    private static Settings ReadSettings(string json, string owner)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var spaceId = Text(root, "spaceId") ?? throw new InvalidOperationException(
                $"The stored settings of {owner} name no space.");
            // Settings stored without an environment read as "master".
            var environment = Text(root, "environment") ?? "master";
            var apiKeyId = Text(root, "apiKeyId");
            var apiKeyName = Text(root, "apiKeyName");
            ContentfulContentMapping? mapping = null;
            // A mapping that is not a JSON object is ignored rather than rejected.
            if (root.TryGetProperty("mapping", out var mappingElement) && mappingElement.ValueKind == JsonValueKind.Object)
            {
                mapping = ContentfulContentMapping.FromJson(mappingElement.GetRawText());
            }

            return new Settings(spaceId, environment, apiKeyId, apiKeyName, mapping);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidOperationException($"The stored settings of {owner} are not readable.", exception);
        }
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    private sealed record Settings(
        string SpaceId,
        string Environment,
        string? ApiKeyId,
        string? ApiKeyName,
        ContentfulContentMapping? Mapping);
}
