using Ixrovik.Server.ContentMounts.Settings;

namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>
/// One mount's account connection as the person asking sees it: the store the mount reaches, whether
/// an account can be connected to it, the revision it was read at and the person's own link, if any.
/// </summary>
internal sealed record MountAccountLinkAnswer(
    string MountKey,
    string? StoreId,
    bool Linkable,
    int MountRevision,
    MountAccountLinkState? Link)
{
    /// <summary>The CMS's own location for the mount; keys compare ordinally.</summary>
    public Dictionary<string, object?> Location { get; init; } = new(StringComparer.Ordinal);
}
