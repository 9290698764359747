/*
 * Immutable record of one layout entry's keys, optional grid sizes, nested areas and extra JSON.
 */
using System.Text.Json.Nodes;
namespace Ixrovik.Umbraco.Codecs;
public sealed record UmbracoBlockLayoutItem(Guid ContentKey, Guid? SettingsKey,
    int? ColumnSpan, int? RowSpan, int? AreaGridColumns, IReadOnlyList<UmbracoBlockArea> Areas,
    JsonObject Other);
