using Ixrovik.Umbraco.Preview;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>The preview a mount serves, and whether it serves one.</summary>
internal static class UmbracoPreviewExtensions
{
    /// <summary>Whether the mount serves previews: only one its host gave a preview connection does.</summary>
    public static bool Publishes(this UmbracoMount mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return mount.Preview is not null;
    }

    /// <summary>The mount's preview extensions, or none when it serves no preview.</summary>
    public static IReadOnlyList<object> For(UmbracoMount mount) =>
        mount.Publishes() ? [new UmbracoPersonPreview(mount)] : [];
}
