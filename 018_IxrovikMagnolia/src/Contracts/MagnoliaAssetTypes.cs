using System.Text.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Magnolia's Media Browser assets, as their own tier: a <c>dam</c> asset is an <c>mgnl:asset</c> node whose
/// bytes live in a child <c>mgnl:resource</c> node (<c>jcr:mimeType</c>, <c>extension</c>, <c>fileName</c>).
/// </summary>
internal static class MagnoliaAssetTypes
{
    /// <summary>The Magnolia node type of a Media Browser asset.</summary>
    public const string NodeType = "mgnl:asset";

    public const string ImageKey = NodeType + ":image";

    public const string VideoKey = NodeType + ":video";

    /// <summary>The asset that is not an image or a video.</summary>
    public const string FileKey = NodeType + ":file";

    /// <summary>The name of the bytes child an asset carries.</summary>
    public const string ResourceName = "jcr:content";

    public const string ResourceType = "mgnl:resource";

    /// <summary>The Magnolia node type, and the type key, of a folder.</summary>
    public const string Folder = "mgnl:folder";

    /// <summary>Why an asset's file is not saved through Ixrovik.</summary>
    internal const string FileFieldReason = "An asset's file is changed by uploading or replacing the asset in the Media Browser, not by saving its form.";

    public static IReadOnlyList<string> Keys { get; } = [ImageKey, VideoKey, FileKey];

    public static bool IsAssetKey(string typeKey) => typeKey is ImageKey or VideoKey or FileKey;

    /// <summary>The variant a file with this media type is filed under — unrecognised and media-less files are files.</summary>
    public static string KeyOf(string? mimeType) =>
        IsGroup(mimeType, "image/") ? ImageKey
            : IsGroup(mimeType, "video/") ? VideoKey
            : FileKey;

    /// <summary>The variant an asset's own resource classifies it as.</summary>
    public static string KeyOf(MagnoliaNode asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        return KeyOf(MimeTypeOf(ResourceOf(asset.Record)));
    }

    // Whether the media type, without its parameters, lies in the group and names a type after the slash: a value
    // that carries no group ("video") or no name ("video/") lies in none.
    private static bool IsGroup(string? mimeType, string group)
    {
        // Parameters after ';' are dropped and case is ignored, so "Image/PNG; q=1" is an image,
        // while "image/" or a null type is a file.
        string media = (mimeType ?? string.Empty).Split(';')[0].Trim();
        return media.StartsWith(group, StringComparison.OrdinalIgnoreCase) && media.Length > group.Length;
    }

    public static string NameOf(string typeKey) => typeKey switch
    {
        ImageKey => "Image",
        VideoKey => "Video",
        _ => "File",
    };

    /// <summary>The asset icons, named <c>Neutral/32x32/…</c>.</summary>
    public static string IconOf(string typeKey) => typeKey switch
    {
        ImageKey => "Neutral/32x32/image.svg",
        VideoKey => "Neutral/32x32/media.svg",
        _ => "Neutral/32x32/file.svg",
    };

    /// <summary>
    /// An unknown key has no roles, while NameOf and IconOf fall back to the file variant.
    /// </summary>
    public static IReadOnlyList<ContentWellKnownType> RolesOf(string typeKey) => typeKey switch
    {
        ImageKey => [ContentWellKnownType.Image, ContentWellKnownType.File],
        VideoKey => [ContentWellKnownType.Video, ContentWellKnownType.File],
        FileKey => [ContentWellKnownType.File],
        _ => [],
    };

    public static Guid FieldIdOf(string name) => MagnoliaItemIds.Field(NodeType, name);

    /// <summary>
    /// The file field is computed and locked, so its bytes are never saved through the asset's
    /// form.
    /// </summary>
    public static MagnoliaFieldDefinition FileField { get; } = new(
        Name: ResourceName,
        ConnectorKind: "attachment",
        Localized: false,
        Required: false,
        ReadOnly: true,
        Label: "File",
        FieldId: FieldIdOf(ResourceName),
        Order: 0,
        File: new MagnoliaFileNode(ResourceName, ResourceType),
        AssetFile: true);

    /// <summary>The asset's own bytes child, or null when it carries none.</summary>
    public static NodeRecord? ResourceOf(NodeRecord asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // The bytes child must be named "jcr:content" and belong to this asset's uuid, compared
        // without case, so a same-named child of another node is never taken.
        return asset.Owned?.FirstOrDefault(owned =>
            owned.Name == ResourceName && string.Equals(owned.Parent, asset.Uuid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>What the asset's bytes answer: the recorded media type, or the one the extension classifies.</summary>
    public static string MimeTypeOf(NodeRecord? resource) =>
        MimeTypeOf(TextOf(resource, "jcr:mimeType"), ExtensionOf(resource));

    /// <summary>
    /// A recorded type wins even if the extension disagrees; with neither recorded type nor
    /// extension the type is "application/octet-stream".
    /// </summary>
    public static string MimeTypeOf(string? recorded, string? extension) =>
        !string.IsNullOrWhiteSpace(recorded)
            ? recorded.Trim()
            : extension is { Length: > 0 }
                ? Media.MediaMetadataResolver.ResolveMimeType(extension)
                : "application/octet-stream";

    /// <summary>
    /// A recorded extension wins; otherwise it is taken from the file name, so "photo.jpg" gives
    /// "jpg".
    /// </summary>
    public static string? ExtensionOf(NodeRecord? resource) =>
        TextOf(resource, "extension") is { Length: > 0 } recorded
            ? recorded
            : ExtensionOfName(TextOf(resource, "fileName"));

    /// <summary>
    /// The extension is appended only when the name does not already end with it: "photo" with
    /// "jpg" gives "photo.jpg", "photo.JPG" stays as it is.
    /// </summary>
    public static string? FileNameOf(NodeRecord? resource) =>
        TextOf(resource, "fileName") is not { } name
            ? null
            : TextOf(resource, "extension") is { Length: > 0 } extension
                && !name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)
                    ? name + "." + extension
                    : name;

    /// <summary>
    /// A leading or trailing dot gives no extension: ".env" and "file." both give null, "a.tar.gz"
    /// gives "gz".
    /// </summary>
    public static string? ExtensionOfName(string? fileName) =>
        fileName is not null && fileName.LastIndexOf('.') is > 0 and var dot && dot < fileName.Length - 1
            ? fileName[(dot + 1)..]
            : null;

    /// <summary>Whether a node is an asset's bytes child.</summary>
    public static bool IsResource(MagnoliaNode node) =>
        node.Kind == MagnoliaNodeKind.Owned && node.Workspace == "dam" && node.Name == ResourceName;

    private static string? TextOf(NodeRecord? record, string name)
    {
        IReadOnlyDictionary<string, NodeProperty>? properties = record?.Properties;
        // Only string properties count; a number or array under the name reads as absent.
        return properties is not null
            && properties.TryGetValue(name, out NodeProperty property)
            && property.Value is { ValueKind: JsonValueKind.String } value
                ? value.GetString()
                : null;
    }
}
