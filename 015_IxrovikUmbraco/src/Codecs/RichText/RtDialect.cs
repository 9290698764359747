/*
 * Two rich-text dialects, Stored then Canonical, so Stored is the default value.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

internal enum RtDialect
{
    Stored,
    Canonical,
}
