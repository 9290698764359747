using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Turns a native type the living schema names into what one position of a site's content can be created as.
/// </summary>
internal static class MagnoliaCreation
{
    /// <summary>The node type of an entry whose content type names none.</summary>
    private const string EntryNodeType = "mgnl:content";

    /// <summary>The node type of a page.</summary>
    private const string PageType = "mgnl:page";

    /// <summary>The template kind of an area, which no creation stands for: an area is placed into a page, never made as one.</summary>
    private const string AreaTemplateType = "area";

    /// <summary>What one creation answers: the node type the shell carries, and the template a page is made from.</summary>
    public sealed record Plan(string PrimaryType, string? Template);

    /// <summary>
    /// The plan for creating <paramref name="typeKey"/> under a parent of <paramref name="parentKind"/> in
    /// <paramref name="workspace"/>, or a refusal of the position.
    /// </summary>
    public static (Plan? Plan, string? Refusal) Of(MagnoliaSchema schema, string workspace, MagnoliaNodeKind? parentKind, string typeKey)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(typeKey);
        // A missing parent and a folder parent both count as the top level.
        bool topLevel = parentKind is null or MagnoliaNodeKind.Folder;
        // Asset keys are refused first, before any folder or schema lookup.
        if (MagnoliaAssetTypes.IsAssetKey(typeKey)) return (null, "An asset is made by an upload into the Assets, not by a create.");
        if (string.Equals(typeKey, MagnoliaAssetTypes.Folder, StringComparison.Ordinal))
        {
            // The "website" workspace holds pages only, so a folder is refused there even at the
            // top level.
            if (workspace == "website") return (null, "The Pages hold pages only, no folders.");
            return topLevel ? (new(MagnoliaAssetTypes.Folder, null), null) : (null, "A folder stands at the top level or in a folder.");
        }
        if (typeKey.StartsWith("content-type:", StringComparison.Ordinal))
        {
            // The id is the text after the prefix; for "content-type:news" it is "news".
            string id = typeKey["content-type:".Length..];
            SchemaContentType? type = schema.ContentTypes.FirstOrDefault(type => string.Equals(type.Id, id, StringComparison.Ordinal));
            if (type is null) return (null, $"This Magnolia site has no content type '{id}'.");
            // An entry is created only in the workspace its content type names, compared
            // ordinally.
            if (!string.Equals(type.Workspace, workspace, StringComparison.Ordinal))
                return (null, $"An entry of '{id}' stands in its own workspace ({type.Workspace}).");
            // A content type naming no node type is created as a plain entry node.
            return topLevel ? (new(string.IsNullOrWhiteSpace(type.NodeType) ? EntryNodeType : type.NodeType, null), null) : (null, "An entry stands at the top level of its workspace or in a folder.");
        }
        SchemaTemplate? template = schema.Template(typeKey);
        if (template is null) return (null, $"This Magnolia site offers no type '{typeKey}'.");
        // Components and areas are refused: they are placed within a page, not created as items.
        if (template.Type is "component" or AreaTemplateType) return (null, "A component is placed into an area of its page (the page's composition), not created as an item.");
        if (workspace != "website") return (null, "A page stands in the Pages.");
        // A page may be made at the top level or under a page, never under a folder; its plan
        // carries the template id.
        return parentKind is null or MagnoliaNodeKind.Page ? (new(PageType, template.Id), null) : (null, "A page stands at the top level of the Pages or under a page.");
    }
}
