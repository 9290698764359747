/*
 * Seven rich-text categories; their implicit values follow declaration order from zero.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

internal enum RtCategory
{
    Phrasing,
    Block,
    ListItem,
    TableSection,
    Column,
    Row,
    Cell,
}
