namespace Ixrovik.Content;

/// <summary>States that a Contentful store moves, renames and deletes entries in its entry tree.</summary>
public interface IContentfulHierarchyWriteStatement
{
}
