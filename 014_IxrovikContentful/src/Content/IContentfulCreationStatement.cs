namespace Ixrovik.Content;

/// <summary>States that a Contentful store creates entries under a parent entry.</summary>
public interface IContentfulCreationStatement
{
}
