namespace Ixrovik.Content;

/// <summary>States that a Contentful store reads its entry tree: the root entries and each entry's children.</summary>
public interface IContentfulHierarchyReadStatement
{
}
