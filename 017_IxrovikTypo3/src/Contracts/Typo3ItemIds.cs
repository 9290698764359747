using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Derives the public <see cref="Guid"/> ids a TYPO3 installation's items carry.
/// </summary>
/// <remarks>
/// Ids derive from the installation and the workspace, never the mount label or the store id, so
/// every mount of one installation names the same record by the same id.
/// </remarks>
internal static class Typo3ItemIds
{
    // The kind byte each issued identity carries.
    public const byte PageKind = 1;
    /// <summary>
    /// These bytes are stored with each issued identity, so changing a value would misclassify ids
    /// already issued.
    /// </summary>
    public const byte ElementKind = 2;
    public const byte RecordKind = 3;
    /// <summary>
    /// KindOf never returns FolderKind; folders get their kind only through the folder identities.
    /// </summary>
    public const byte FileKind = 4;
    public const byte FolderKind = 5;

    /// <summary>
    /// The item id for an address in one workspace of an installation, named over the
    /// <see cref="ItemSeeds"/> key.
    /// </summary>
    public static Guid Of(string installation, long workspace, RecordAddress address)
    {
        // A null key means the installation or workspace spelling was refused, so no id is derived
        // rather than one that might differ between mounts.
        var key = ItemSeeds.Of(installation, workspace, address)
                  ?? throw new ArgumentException("The installation or the workspace is not spelled canonically.", nameof(installation));

        // The id is name based, so the same installation, workspace and address always give the
        // same Guid across mounts and restarts.
        return NameBasedGuid.Create(ItemSeeds.Namespace, key);
    }

    /// <summary>One table's kind: a page, a content element, a file, or another record.</summary>
    public static byte KindOf(string table) => table switch
    {
        "pages" => PageKind,
        "tt_content" => ElementKind,
        "sys_file" => FileKind,
        _ => RecordKind,
    };

    /// <summary>The item id for a folder in one workspace of an installation.</summary>
    public static Guid Folder(string installation, long workspace, Typo3Folder folder) =>
        NameBasedGuid.Create(ItemSeeds.Namespace,
            $"ixrovik-folder:{installation}:{workspace}:{folder}");

    /// <summary>The item id for the page root of one workspace of an installation.</summary>
    public static Guid PagesRoot(string installation, long workspace) =>
        NameBasedGuid.Create(ItemSeeds.Namespace,
            $"ixrovik-root:{installation}:{workspace}:pages");

    /// <summary>The item id for one content type.</summary>
    public static Guid Type(string typeKey) =>
        NameBasedGuid.Create(ItemSeeds.Namespace, "ixrovik-type:" + typeKey);

    /// <summary>The item id for one field of a table.</summary>
    public static Guid Field(string table, string field) =>
        NameBasedGuid.Create(ItemSeeds.Namespace, "ixrovik-field:" + table + ":" + field);

    /// <summary>The content backend id for a mount's store (see <see cref="ContentBackendIds"/>).</summary>
    public static string BackendIdFor(string storeId) => ContentBackendIds.Contract("typo3", storeId);
}
