using Ixrovik.Contentful.Server.Mounts;
using Ixrovik.Server.ContentMounts.Settings;
using Ixrovik.Server.RenderingHosts;

namespace Ixrovik.Contentful.Server.RenderingHosts;

/// <summary>
/// Merges a Contentful mount's stored identity into the rendering host's secrets environment, identity
/// first so a configured secret keeps its higher precedence.
/// </summary>
internal sealed class ContentfulHeadEnvironment : IRenderingHostMountEnvironment
{
    private readonly IServiceProvider _services;

    public ContentfulHeadEnvironment(IServiceProvider services) => _services = services;

    /// <summary>
    /// Returns null when the mount has no stored Contentful settings, and a single comment line
    /// when settings exist but hold no connection, so the caller can tell an unknown mount from an
    /// unconnected one.
    /// </summary>
    public async Task<IReadOnlyList<string>?> LinesForAsync(string mountKey, CancellationToken cancellationToken)
    {
        var settings = await MountHeadSettings
            .FindAsync<ContentfulMountSettings>(_services, mountKey, cancellationToken)
            .ConfigureAwait(false);
        // The connection is read from the stored settings on every call, so the lines always
        // reflect the current connection rather than one cached at startup.
        return settings is null ? null : Lines(mountKey, ContentfulMountTargets.Connection(settings));
    }

    /// <summary>
    /// Renders the mount's browser-shared identity as secret lines; exposed as the test seam that keeps the
    /// Delivery and Preview tokens on their own keys.
    /// </summary>
    internal static IReadOnlyList<string> Lines(string mountKey, ContentfulConnectionRecord? connection)
    {
        if (connection is null)
        {
            return [$"# Contentful mount '{mountKey}' is not connected; connect it to fill in its space and tokens."];
        }

        // A manually-keyed mount holds no Delivery token; name that gap rather than write an empty
        // assignment that would shadow any token the absorbed secrets already contributed.
        var accessTokenLine = string.IsNullOrEmpty(connection.DeliveryToken)
            ? "# CONTENTFUL_ACCESS_TOKEN: the connection holds no Delivery token (a manual connection); connect via OAuth to create a key pair."
            : $"CONTENTFUL_ACCESS_TOKEN={connection.DeliveryToken}";

        // The store id is derived from the connection, so the addon and the host agree on it.
        var binding = ContentfulMountTargets.Bind(connection);
        // Order matters: later assignments are written after earlier ones, and the Preview token
        // always gets its own line even when empty, while a missing Delivery token becomes a
        // comment.
        return
        [
            $"CONTENTFUL_SPACE_ID={connection.SpaceId}",
            $"CONTENTFUL_ENVIRONMENT={connection.Environment}",
            $"IXROVIK_STORE={binding.StoreId}",
            accessTokenLine,
            $"CONTENTFUL_PREVIEW_ACCESS_TOKEN={connection.PreviewToken}",
        ];
    }
}
