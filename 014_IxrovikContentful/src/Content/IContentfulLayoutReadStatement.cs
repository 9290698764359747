namespace Ixrovik.Content;

/// <summary>States that a Contentful store reads the blocks placed on a page's slots.</summary>
public interface IContentfulLayoutReadStatement
{
}
