using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// Where an upload field keeps its file: the child node of the item named <paramref name="Name"/>,
/// of primary type <paramref name="Type"/>.
/// </summary>
internal sealed record MagnoliaFileNode(string Name, string Type)
{
    /// <summary>The primary type of a file node whose form names none.</summary>
    public const string DefaultType = "mgnl:resource";

    /// <summary>
    /// Whether Ixrovik may write the file node: a name with a namespace prefix (such as
    /// <c>jcr:content</c>) is reserved to the repository.
    /// </summary>
    public bool Writable => !Name.Contains(':');

    /// <summary>The file node a form field declares, or null when it keeps its file on the item itself.</summary>
    public static MagnoliaFileNode? Of(SchemaField field) =>
        string.IsNullOrWhiteSpace(field.FileNode)
            ? null
            : new MagnoliaFileNode(field.FileNode, string.IsNullOrWhiteSpace(field.FileNodeType) ? DefaultType : field.FileNodeType);
}
