/*
 * Three rich-text link target kinds: a document, a media item or an external address.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

internal enum RtLinkKind
{
    Document,
    Media,
    External,
}
