using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.ContentMounts.Storage;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Server.Mounts;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Umbraco.Server.Integration;

/// <summary>
/// Umbraco's method bindings under its prefix: the shared mount-settings contract's methods with
/// the Umbraco schema.
/// </summary>
/// <remarks>
/// The public settings shape
/// (<c>{ mountKey, revision, mountRevision, baseUrl, clientId, attribution, defaultMediaFolder, publicBaseUrl, name, requestsPerSecond, clientSecretSet, deliveryApiKeySet, updatedAtUtc }</c>)
/// is Umbraco's own; the secrets are never returned, only whether each is stored.
/// </remarks>
internal sealed class UmbracoMountSettingsRoutes()
    : MountSettingsRoutes<UmbracoMountSettings, UmbracoMountConnectionRequest>(
        "umbraco", UmbracoMountProvider.LifecycleTexts.CmsName)
{
    public override object? PublicConnection(MountSettingsTarget<UmbracoMountSettings> target)
    {
        if (target.Snapshot?.Connection is not { } row) return null;
        var settings = target.Settings;
        return new
        {
            mountKey = row.Mount.Key.Value,
            revision = row.Revision,
            mountRevision = row.MountRevision,
            baseUrl = settings?.Connection.BaseUri.AbsoluteUri.TrimEnd('/'),
            clientId = settings?.Connection.ClientId,
            attribution = settings?.Attribution.ToString(),
            defaultMediaFolder = settings?.DefaultMediaFolder,
            publicBaseUrl = settings?.PublicBaseUri?.GetLeftPart(UriPartial.Authority),
            name = settings?.Name,
            requestsPerSecond = settings?.Connection.RequestsPerSecond,
            clientSecretSet = row.Secrets.ContainsKey(UmbracoMountCodec.ClientSecret),
            deliveryApiKeySet = row.Secrets.ContainsKey(UmbracoMountCodec.DeliveryApiKey),
            updatedAtUtc = row.UpdatedAtUtc
        };
    }

    /// <summary>
    /// The candidate, its secrets resolved against <paramref name="current"/> where the form left
    /// them blank, or its problems; a candidate comes back exactly when there are none.
    /// </summary>
    protected override (UmbracoMountSettings? Connection, IReadOnlyList<MountSettingsProblem> Problems) ReadForm(
        MountIdentity mount, UmbracoMountConnectionRequest request, UmbracoMountSettings? current)
    {
        ArgumentNullException.ThrowIfNull(mount);
        ArgumentNullException.ThrowIfNull(request);
        var stored = current?.Connection;
        var baseUrl = (request.BaseUrl ?? "").Trim().TrimEnd('/');
        var clientId = (request.ClientId ?? "").Trim();
        // A stored secret is kept only for the same site and the same API user.
        var sameAsStored = stored is not null
            && string.Equals(baseUrl, stored.BaseUrl.Trim().TrimEnd('/'), StringComparison.Ordinal)
            && string.Equals(clientId, stored.ClientId, StringComparison.Ordinal);
        var connection = new UmbracoConnectionSettings
        {
            BaseUrl = baseUrl,
            ClientId = clientId,
            ClientSecret = !string.IsNullOrEmpty(request.ClientSecret) ? request.ClientSecret.Trim() : sameAsStored ? stored!.ClientSecret : "",
            DeliveryApiKey = !string.IsNullOrEmpty(request.DeliveryApiKey) ? request.DeliveryApiKey.Trim() : sameAsStored ? stored!.DeliveryApiKey : "",
            RequestsPerSecond = request.RequestsPerSecond ?? stored?.RequestsPerSecond ?? 20,
        };
        var problems = new List<MountSettingsProblem>(connection.Validate(""));

        var attribution = current?.Attribution ?? UmbracoAttribution.ServiceCredential;
        if (!string.IsNullOrWhiteSpace(request.Attribution)
            && (!Enum.TryParse(request.Attribution.Trim(), ignoreCase: true, out attribution) || !Enum.IsDefined(attribution)
                || int.TryParse(request.Attribution, out _)))
            problems.Add(new MountSettingsProblem("AttributionInvalid", "Attribution",
                "Attribution is 'ServiceCredential' (the API user, with Ixrovik grants) or 'LinkedPerson' (each person's own Umbraco account)."));

        Guid? folder = null;
        if (!string.IsNullOrWhiteSpace(request.DefaultMediaFolder))
        {
            if (Guid.TryParse(request.DefaultMediaFolder, out var parsed) && parsed != Guid.Empty)
                folder = parsed;
            else
                problems.Add(new MountSettingsProblem("DefaultMediaFolderInvalid", "DefaultMediaFolder",
                    "The default media folder is the key (a GUID) of a media folder."));
        }

        var publicBase = UmbracoPublicAddress.Read(request.PublicBaseUrl, "PublicBaseUrl", problems);
        if (problems.Count > 0) return (null, problems);
        // Without a name entered, the mount is named after the site's host.
        var name = string.IsNullOrWhiteSpace(request.Name) ? connection.BaseUri.Host : request.Name.Trim();
        // The recorded binding is carried over; a create has none.
        return (new UmbracoMountSettings(mount, name, connection, attribution, folder, publicBase, current?.Binding), []);
    }

    protected override async Task<MountSettingsChange<UmbracoMountSettings>> ConnectAsync(
        HttpContext context, MountIdentity mount, MountSettingsTarget<UmbracoMountSettings> target,
        UmbracoMountSettings connection)
    {
        // The connection is tested as it would be served; the change records what the test reached.
        var installation = await context.RequestServices.GetRequiredService<UmbracoMountPlanner>()
            .TestConnectionAsync(connection, context.RequestAborted).ConfigureAwait(false);
        var change = UmbracoMountCodec.Encode(installation.Identity is { } identity
            ? connection with { Binding = MountInstallationBinding.Of(identity, connection.Connection.BaseUri) }
            : connection);
        return MountSettingsChange<UmbracoMountSettings>.Of(change, new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["installation"] = new
            {
                id = installation.Identity,
                umbraco = installation.Server.Version,
                package = installation.Package.ToString(),
                serviceUser = installation.ServiceUser.Name,
                languages = installation.Languages.Select(language => language.IsoCode)
            }
        });
    }

    /// <summary>Only a refused connection names a refusal code; every other exception yields null.</summary>
    protected override string? RefusalCodeOf(Exception exception) =>
        exception is UmbracoConnectionRefusedException refused ? refused.Reason : null;

    /// <summary>The mount key the site says it is already set up under, when it says one.</summary>
    protected override string? SiteMountKeyOf(Exception exception) =>
        exception is UmbracoConnectionRefusedException refused ? refused.SiteMountKey : null;
}
