namespace Ixrovik.Content;

/// <summary>States that a Contentful store places, moves and removes blocks on a page's slots.</summary>
public interface IContentfulLayoutWriteStatement
{
}
