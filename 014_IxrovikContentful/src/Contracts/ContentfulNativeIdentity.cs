using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Identity;

namespace Ixrovik.Contentful.Contracts;

// The identifier a site owner follows back to Contentful — its entry or asset id. It lives
// here, behind the provider's own seam, so Ixrovik itself knows nothing about Contentful.
internal sealed class ContentfulNativeIdentity : INativeIdentityExtension, IContentExtension
{
    internal const string EntryIdLabel = "Entry ID";
    internal const string AssetIdLabel = "Asset ID";
    internal const string WebAppLinkLabel = "Open in the Contentful web app";

    /// <summary>
    /// With no web-app base URL for the region, identities carry no link.
    /// </summary>
    internal static ContentfulNativeIdentity For(string? region)
        => new(ContentfulRegions.WebAppBaseUrl(region));

    private readonly string? _webApp;

    private ContentfulNativeIdentity(string? webApp) => _webApp = webApp;

    // An item's entry or asset id, with a link into the web app where one can be built.
    public NativeIdentity? NativeIdentityOf(ContentStub item)
    {
        var id = item?.Reference.NativeId;
        // Items without a native id have no identity; Entry or Asset is picked by IsMediaItem.
        return id is { Length: > 0 }
            ? new NativeIdentity(
                item!.IsMediaItem ? AssetIdLabel : EntryIdLabel, id, LinkOf(item.Reference.StoreId, id, item.IsMediaItem))
            : null;
    }

    // Only when the store id still names its space and environment — a rename since could lie.
    private NativeAppLink? LinkOf(string storeId, string sysId, bool asset)
    {
        if (_webApp is null || !TrySpaceAndEnvironment(storeId, out var space, out var environment))
            return null;
        // Every segment is escaped, so ids with slashes or spaces cannot change the path.
        return new NativeAppLink(
            new Uri($"{_webApp}/spaces/{Uri.EscapeDataString(space)}/environments/{Uri.EscapeDataString(environment)}/"
                    + $"{(asset ? "assets" : "entries")}/{Uri.EscapeDataString(sysId)}", UriKind.Absolute),
            WebAppLinkLabel);
    }

    // Store ids read "contentful:{space}/{environment}".
    private const string StoreIdPrefix = "contentful:";

    private static bool TrySpaceAndEnvironment(string? storeId, out string space, out string environment)
    {
        space = environment = "";
        if (storeId is null || !storeId.StartsWith(StoreIdPrefix, StringComparison.Ordinal)) return false;
        // Exactly one slash is required; "contentful:a/b/c" has three parts and gives no link.
        var parts = storeId[StoreIdPrefix.Length..].Split('/');
        if (parts.Length != 2) return false;
        // The parts are unescaped here because the store id holds them escaped, and they are
        // escaped again for the URL.
        space = Uri.UnescapeDataString(parts[0]);
        environment = Uri.UnescapeDataString(parts[1]);
        return space.Length > 0 && environment.Length > 0;
    }

    /// <summary>
    /// The shared instance has no web-app base, so it never builds links.
    /// </summary>
    internal static ContentfulNativeIdentity Instance { get; } = new(null);
}
