using Ixrovik.Content.Contracts;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Codecs;

/// <summary>The item identity a Magnolia link field spells: a <c>reference</c> field names a node of
/// its workspace (<c>website</c> unless declared otherwise) by its UUID, an <c>image</c> field an asset
/// of the <c>dam</c> workspace as <c>jcr:{uuid}</c>, and a <c>referenceList</c> the items of its
/// declared workspace.</summary>
internal sealed record MagnoliaLink(string Workspace, string RootPath, bool AssetKeys)
{
    private const string AssetKeyPrefix = "jcr:";

    /// <summary>The link a schema field declares, or nothing when the field is no link or a link list
    /// names no workspace.</summary>
    public static MagnoliaLink? Of(SchemaField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        var root = field.RootPath is { Length: > 0 } path && path.StartsWith('/') ? path : "/";
        return field.Kind switch
        {
            "reference" => new MagnoliaLink(field.Workspace is { Length: > 0 } workspace ? workspace : "website", root, false),
            "image" => new MagnoliaLink("dam", root, true),
            "referenceList" when field.Workspace is { Length: > 0 } listWorkspace
                => new MagnoliaLink(listWorkspace, root, field.ItemKind == "image"),
            _ => null,
        };
    }

    public ContentReferenceKind ReferenceKind =>
        Workspace == "dam" ? ContentReferenceKind.Asset : ContentReferenceKind.Entry;

    public string LookupSource => MagnoliaRoots.PlacePrefixOf(Workspace) + RootPath;

    /// <summary>The node a stored entry names: a UUID, prefixed with <c>jcr:</c> for asset keys.</summary>
    public NodeAddress? AddressOf(string? stored)
    {
        if (stored is null)
        {
            return null;
        }

        var prefixed = stored.StartsWith(AssetKeyPrefix, StringComparison.Ordinal);
        if (prefixed != AssetKeys)
        {
            return null;
        }

        var text = prefixed ? stored[AssetKeyPrefix.Length..] : stored;
        return Guid.TryParseExact(text, "D", out var uuid) && uuid.ToString("D") == text
            ? NodeAddress.Of(Workspace, uuid)
            : null;
    }

    public string Spell(NodeAddress address) => AssetKeys ? AssetKeyPrefix + address.Uuid : address.Uuid;
}
