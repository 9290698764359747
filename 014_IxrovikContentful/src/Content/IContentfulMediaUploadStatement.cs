namespace Ixrovik.Content;

/// <summary>States that a Contentful store uploads files as assets.</summary>
public interface IContentfulMediaUploadStatement
{
}
