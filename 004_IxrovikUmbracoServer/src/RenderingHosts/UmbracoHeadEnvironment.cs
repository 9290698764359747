using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.RenderingHosts;
using Ixrovik.Umbraco.Server.Mounts;

namespace Ixrovik.Umbraco.Server.RenderingHosts;

/// <summary>
/// The connection environment an Umbraco mount's head start text quotes: the mount's own connection under the
/// <c>UMBRACO_*</c> names the universal proxy's start mode reads. A mount with no connection yet gives a note, so the
/// text still says what is missing.
/// </summary>
internal sealed class UmbracoHeadEnvironment(IServiceProvider services) : IRenderingHostMountEnvironment
{
    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>?> LinesForAsync(string mountKey, CancellationToken cancellationToken)
    {
        var target = await MountHeadSettings.FindAsync<UmbracoMountSettings>(services, mountKey, cancellationToken).ConfigureAwait(false);
        // An unknown mount gives null, which is different from the single note line returned for a
        // known mount that is not connected.
        return target is null ? null : Lines(target);
    }

    internal static IReadOnlyList<string> Lines(MountSettingsTarget<UmbracoMountSettings> target)
    {
        // Both connection settings and a store id are needed, because IXROVIK_STORE cannot be
        // written without the store id.
        if (target.Settings is not { } settings || target.Summary.StoreId is not { } storeId)
        {
            return [$"# Umbraco mount '{target.Summary.MountKey}' is not connected; connect it to fill in its site address."];
        }

        return
        [
            "UMBRACO_DELIVERY_URL=" + settings.Connection.BaseUri.ToString().TrimEnd('/'),
            settings.Connection.DeliveryApiKey is { Length: > 0 } key
                ? "UMBRACO_DELIVERY_API_KEY=" + key
                : "# UMBRACO_DELIVERY_API_KEY: the connection holds no Delivery API key; set the site's "
                    + "Umbraco:CMS:DeliveryApi:ApiKey when its Delivery API is protected.",
            "# UMBRACO_IMAGING_HMAC_SECRET: the site's Umbraco:CMS:Imaging:HMACSecretKey (the head signs its image URLs with it).",
            "# UMBRACO_CULTURES: the site's cultures, comma-separated (default en-US); UMBRACO_LANGUAGE_FALLBACK: culture:fallback pairs.",
            "IXROVIK_STORE=" + storeId,
        ];
    }
}
