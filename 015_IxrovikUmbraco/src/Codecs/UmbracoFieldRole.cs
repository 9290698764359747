/*
 * Four public field roles; Field is zero, so an unset role reads as Field.
 */
namespace Ixrovik.Umbraco.Codecs;

public enum UmbracoFieldRole
{
    Field,
    RichText,
    Composition,
    ReadOnly,
}
