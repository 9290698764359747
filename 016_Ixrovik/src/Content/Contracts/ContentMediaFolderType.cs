using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// Whether a media library lets an item be filed beneath another item instead of at its
/// root: a folder is only ever an item whose type is registered to keep folders, and
/// keeping folders is the exception rather than the rule — the common store keeps every
/// item at its root, so a parser hands it <see cref="NoFolders"/> and moves nothing.
///
/// <see cref="Of"/> judges a library by one named type; <see cref="Untyped"/> keeps
/// folders of any kind.
/// </summary>
public sealed class ContentMediaFolderType
{
    /// <summary>
    /// The constructor is private, so NoFolders is the only instance whose KeepsFolders is false.
    /// </summary>
    private ContentMediaFolderType(bool keepsFolders, string? typeKey)
    {
        KeepsFolders = keepsFolders;
        TypeKey = typeKey;
    }

    /// <summary>A library whose items are filed at its root and never beneath one another.</summary>
    public static ContentMediaFolderType NoFolders { get; } = new ContentMediaFolderType(false, null);

    /// <summary>A library of folders of any one type — the kind a store's own refiling judges by.</summary>
    public static ContentMediaFolderType Untyped { get; } = new ContentMediaFolderType(true, null);

    /// <summary>A library whose items are filed beneath folders of <paramref name="typeKey"/>,
    /// and beneath nothing else.</summary>
    public static ContentMediaFolderType Of(string typeKey)
    {
        // A typed library always keeps folders. Its key is validated by ContentArguments.Required
        // before it is stored.
        return new ContentMediaFolderType(true, ContentArguments.Required(typeKey, nameof(typeKey)));
    }

    public bool KeepsFolders { get; }

    /// <summary>The one folder type this library works under; null for a library of any kind.</summary>
    public string? TypeKey { get; }
}
