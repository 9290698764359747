/*
 * Three rich-text coverage statuses; Markup is zero, so an unset value reads as Markup.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

internal enum UmbracoRichTextCoverageStatus
{
    Markup,
    Placeholder,
    ReadOnly,
}
