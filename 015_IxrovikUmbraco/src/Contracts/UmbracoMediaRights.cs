using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>Who Umbraco lets change the media library, by the user in hand.</summary>
internal static class UmbracoMediaRights
{
    public const string MediaSection = "Umb.Section.Media";

    public const string NoMediaSection = "Your Umbraco account has no access to the Media section, so it may not change media.";
    public const string NoMediaRoot    = "Your Umbraco account may only work below its media start nodes, not at the top of the media tree: choose a folder you can open.";

    /// <summary>Administrators, or users allowed into the Media section.</summary>
    public static bool MayWriteMedia(UmbracoCurrentUser user)
        => user.IsAdmin || user.AllowedSections.Contains(MediaSection, StringComparer.Ordinal);

    /// <summary>
    /// Users who are not administrators and lack media root access must pick a folder below their
    /// start nodes.
    /// </summary>
    public static bool MayUseMediaRoot(UmbracoCurrentUser user) => user.IsAdmin || user.HasMediaRootAccess;
}
