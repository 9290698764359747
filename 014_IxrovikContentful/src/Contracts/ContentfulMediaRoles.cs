using Ixrovik.Content.Contracts;
using Ixrovik.Media;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The type keys an asset is shown under and the roles they play. An asset's type key is its
/// category (<see cref="ContentfulAssetKinds"/>) behind the <see cref="AssetTypeKeyPrefix"/>; a
/// Contentful content type id cannot hold a colon, so no asset key names a content type.
/// </summary>
public static class ContentfulMediaRoles
{
    public const string AssetTypeKeyPrefix = "asset:";

    /// <summary>
    /// The MIME type an asset is taken as: the record's declared type, or, where it names none,
    /// the type of its extension; empty when neither says.
    /// </summary>
    public static string DecidingMimeType(string? mimeType, string? extension)
    {
        if (!string.IsNullOrWhiteSpace(mimeType))
        {
            return mimeType.Trim();
        }
        string bare = (extension ?? string.Empty).Trim().TrimStart('.');
        return bare.Length == 0 ? string.Empty : MediaMetadataResolver.ResolveMimeType(bare) ?? string.Empty;
    }

    /// <summary>The type key of an asset with this MIME type and extension.</summary>
    public static string AssetTypeKeyOf(string? mimeType, string? extension = null)
        => AssetTypeKeyPrefix + ContentfulAssetKinds.KindOf(DecidingMimeType(mimeType, extension));

    /// <summary>Whether the key names an asset category.</summary>
    public static bool IsAssetTypeKey(string? typeKey)
        => KindOf(typeKey) is not null;

    /// <summary>The display name of an asset type key; any other key is its own name.</summary>
    public static string AssetTypeNameOf(string? typeKey)
        => KindOf(typeKey) is { } kind ? ContentfulAssetKinds.NameOf(kind) : typeKey ?? string.Empty;

    /// <summary>Whether assets of this key play the well-known role (file, image, video).</summary>
    public static bool Plays(string typeKey, ContentWellKnownType wellKnown)
        => KindOf(typeKey) is { } kind
            && ContentfulAssetKinds.All.Any(type => StringComparer.Ordinal.Equals(type.Id, kind)
                && type.Roles is { } roles && roles.Contains(wellKnown));

    // Ordinal throughout, as the category ids are.
    private static string? KindOf(string? typeKey)
    {
        if (typeKey is null || !typeKey.StartsWith(AssetTypeKeyPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        string kind = typeKey[AssetTypeKeyPrefix.Length..];
        return ContentfulAssetKinds.IsKind(kind) ? kind : null;
    }
}
