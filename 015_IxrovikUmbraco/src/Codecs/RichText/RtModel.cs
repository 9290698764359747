/*
 * Nine rich-text content models; their implicit values follow declaration order from zero.
 */
namespace Ixrovik.Umbraco.Codecs.RichText;

internal enum RtModel
{
    Top,
    Phrasing,
    Flow,
    List,
    Table,
    ColumnGroup,
    RowGroup,
    Row,
    Void,
}
