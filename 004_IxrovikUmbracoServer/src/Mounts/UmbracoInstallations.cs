using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Umbraco.Server.Mounts;

/// <summary>
/// The binding rule the Umbraco settings read stored rows under and connections are checked by.
/// </summary>
internal static class UmbracoInstallations
{
    /// <summary>
    /// The words the shared binding rule speaks of Umbraco installations in.
    /// </summary>
    public static MountInstallationTexts Texts { get; } = new(
        Cms: "Umbraco",
        Targets: "Umbraco site",
        MountNoun: "site",
        MissingConnectorDetail: "the Ixrovik.Umbraco package states no installation",
        MissingConnectorAction: "Install the Ixrovik.Umbraco package there",
        BoundConnectorDetail: "with the Ixrovik.Umbraco package installed");
}
