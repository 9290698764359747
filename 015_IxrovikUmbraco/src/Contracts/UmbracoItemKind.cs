/*
 * Four item kinds: the content and media roots, then documents and media.
 */
namespace Ixrovik.Umbraco.Contracts;

internal enum UmbracoItemKind
{
    ContentRoot,
    MediaRoot,
    Document,
    Media,
}
