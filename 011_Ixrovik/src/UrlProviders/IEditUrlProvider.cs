/*
 * Pairs CanHandle for a page item with BuildEditUrl, whose site defaults to null.
 */
using Ixrovik.Content;

namespace Ixrovik.UrlProviders;

public interface IEditUrlProvider
{
    bool CanHandle(ContentItemDescriptor pageItem);
    string BuildEditUrl(ContentItemDescriptor pageItem, string mode, string? site = null);
}
