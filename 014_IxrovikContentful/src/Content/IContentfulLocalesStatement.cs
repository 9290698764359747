namespace Ixrovik.Content;

/// <summary>States that a Contentful store reads its environment's locales.</summary>
public interface IContentfulLocalesStatement
{
}
