namespace Ixrovik.Content;

/// <summary>States that a Contentful store publishes and unpublishes entries.</summary>
public interface IContentfulPublishingStatement
{
}
