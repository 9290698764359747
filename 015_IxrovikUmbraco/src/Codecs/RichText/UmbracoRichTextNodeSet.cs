using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// The node set of Umbraco's rich text dialect: the recognized element kinds, what each model
/// holds, the attributes they carry, and the spellings of the editor's placeholder and block markup.
/// </summary>
internal static class UmbracoRichTextNodeSet
{
  /// <summary>
  /// The reserved attribute prefix: embed metadata the editor round-trips and the document never
  /// authors.
  /// </summary>
  public const string ReservedAttributePrefix = "data-ixrovik-";

  /// <summary>
  /// Whether a parent of this model holds nodes of this category — <c>Flow</c> holds block and
  /// phrasing, <c>Phrasing</c> holds phrasing, <c>Top</c> holds block, the rest hold exactly their
  /// own, and <c>Void</c> holds nothing at all.
  /// </summary>
  public static bool Holds(RtModel model, RtCategory category) =>
    (model, category) switch
    {
      (RtModel.Phrasing, RtCategory.Phrasing) => true,
      (RtModel.Flow, RtCategory.Phrasing or RtCategory.Block) => true,
      (RtModel.List, RtCategory.ListItem) => true,
      (RtModel.Table, RtCategory.TableSection) => true,
      (RtModel.ColumnGroup, RtCategory.Column) => true,
      (RtModel.RowGroup, RtCategory.Row) => true,
      (RtModel.Row, RtCategory.Cell) => true,
      (RtModel.Top, RtCategory.Block) => true,
      _ => false,
    };

  /// <summary>Whether a parent of this model may hold text directly.</summary>
  public static bool HoldsText(RtModel model) => model is RtModel.Phrasing or RtModel.Flow;

  /// <summary>Whether an element carries an attribute — its own, a global, or a <c>data-*</c> one.</summary>
  public static bool Carries(RtElementKind element, string attribute) =>
    GlobalAttributes.Contains(attribute) || element.OwnAttributes.Contains(attribute) || IsDataAttribute(attribute);

  /// <summary>Whether an attribute is in the reserved namespace the dialect never authors by hand.</summary>
  public static bool IsReserved(string attribute) =>
    attribute.StartsWith(ReservedAttributePrefix, StringComparison.Ordinal);

  /// <summary>The embed placeholder's KIND attribute.</summary>
  public const string EmbedKindAttribute = "data-ixrovik-embed";

  /// <summary>The embed placeholder's optional TARGET attribute.</summary>
  public const string EmbedTargetAttribute = "data-ixrovik-target";

  /// <summary>The embed placeholder's optional visible LABEL attribute.</summary>
  public const string EmbedLabelAttribute = "data-ixrovik-label";

  /// <summary>
  /// The embed placeholder's payload attribute: base64 of the verbatim stored markup.
  /// </summary>
  public const string EmbedPayloadAttribute = "data-ixrovik-node";

  /// <summary>The block placeholder kind.</summary>
  public const string BlockKind = "block";

  /// <summary>The inline block placeholder kind.</summary>
  public const string InlineBlockKind = "inline-block";

  /// <summary>The image placeholder kind.</summary>
  public const string ImageKind = "image";

  /// <summary>The embed placeholder kind.</summary>
  public const string EmbedKind = "embed";

  /// <summary>The embed placeholder's holder class.</summary>
  public const string EmbedHolderClass = "umb-embed-holder";

  /// <summary>The anchor placeholder kind.</summary>
  public const string AnchorKind = "anchor";

  /// <summary>The block boundary element's tag name.</summary>
  public const string BlockTag = "umb-rte-block";

  /// <summary>The inline block boundary element's tag name.</summary>
  public const string InlineBlockTag = "umb-rte-block-inline";

  /// <summary>The boundary's content key attribute.</summary>
  public const string BlockKeyAttribute = "data-content-key";

  /// <summary>The block boundary's data comment.</summary>
  public const string BlockComment = "<!--Umbraco-Block-->";

  /// <summary>The udi scheme and entity segment a media reference UDI uses.</summary>
  public const string MediaUdiPrefix = "umb://media/";

  /// <summary>The udi scheme and entity segment a document reference UDI uses.</summary>
  public const string DocumentUdiPrefix = "umb://document/";

  /// <summary>The editor's query-string attribute on links.</summary>
  public const string EditorQueryStringAttribute = "data-querystring";

  /// <summary>
  /// The link element's attribute order —
  /// <c>a[href,target,rel,class,title,data-anchor,data-culture,type]</c>.
  /// </summary>
  public static IReadOnlyList<string> LinkAttributeOrder { get; } =
    ["href", "target", "rel", "class", "title", "data-anchor", "data-culture", "type"];

  /// <summary>The universal global attributes.</summary>
  public static IReadOnlySet<string> GlobalAttributes { get; } =
    new HashSet<string>(["class", "style", "id", "dir"], StringComparer.Ordinal);

  /// <summary>
  /// This is one shared set for every kind without own attributes, so it must never be mutated.
  /// </summary>
  private static readonly IReadOnlySet<string> None = new HashSet<string>(StringComparer.Ordinal);

  private static IReadOnlySet<string> Own(params string[] names) =>
    new HashSet<string>(names, StringComparer.Ordinal);

  public static bool IsDataAttribute(string attribute) =>
    attribute.StartsWith("data-", StringComparison.Ordinal) && attribute.Length > 5;

  /// <summary>The tag of a placeholder's canonical element by its category.</summary>
  public static string PlaceholderTag(RtCategory category) => category == RtCategory.Phrasing ? "span" : "div";

  /// <summary>The element kind of this name, or null when the dialect does not recognize it.</summary>
  public static RtElementKind? Element(string name) => ByName.TryGetValue(name, out var kind) ? kind : null;

  /// <summary>
  /// Each name appears once; ToDictionary below throws at type initialization on a duplicate.
  /// </summary>
  private static readonly RtElementKind[] Table =
  [
    // Block elements.
    new("p", RtCategory.Block, RtModel.Phrasing, None),
    new("h1", RtCategory.Block, RtModel.Phrasing, None),
    new("h2", RtCategory.Block, RtModel.Phrasing, None),
    new("h3", RtCategory.Block, RtModel.Phrasing, None),
    new("h4", RtCategory.Block, RtModel.Phrasing, None),
    new("h5", RtCategory.Block, RtModel.Phrasing, None),
    new("h6", RtCategory.Block, RtModel.Phrasing, None),
    new("pre", RtCategory.Block, RtModel.Phrasing, None),
    new("figcaption", RtCategory.Block, RtModel.Phrasing, None),
    new("blockquote", RtCategory.Block, RtModel.Flow, None),
    new("div", RtCategory.Block, RtModel.Flow, None),
    new("figure", RtCategory.Block, RtModel.Flow, None),
    new("ul", RtCategory.Block, RtModel.List, None),
    new("ol", RtCategory.Block, RtModel.List, Own("start", "type")),
    new("li", RtCategory.ListItem, RtModel.Flow, None),
    new("hr", RtCategory.Block, RtModel.Void, None),
    // Table structure.
    new("table", RtCategory.Block, RtModel.Table, None),
    new("colgroup", RtCategory.TableSection, RtModel.ColumnGroup, None),
    new("col", RtCategory.Column, RtModel.Void, Own("span")),
    new("thead", RtCategory.TableSection, RtModel.RowGroup, None),
    new("tbody", RtCategory.TableSection, RtModel.RowGroup, None),
    new("tfoot", RtCategory.TableSection, RtModel.RowGroup, None),
    new("tr", RtCategory.Row, RtModel.Row, None),
    new("td", RtCategory.Cell, RtModel.Flow, Own("colspan", "rowspan", "colwidth")),
    new("th", RtCategory.Cell, RtModel.Flow, Own("colspan", "rowspan", "colwidth")),

    // Phrasing, and link elements.
    new("a", RtCategory.Phrasing, RtModel.Phrasing,
      Own("href", "target", "rel", "title", "data-anchor", "data-culture", "type")),
    new("span", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("strong", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("em", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("u", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("s", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("sub", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("sup", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("code", RtCategory.Phrasing, RtModel.Phrasing, None),
    new("br", RtCategory.Phrasing, RtModel.Void, None)
  ];

  /// <summary>The element kinds the dialect recognizes, keyed by name for direct lookup.</summary>
  private static readonly Dictionary<string, RtElementKind> ByName = Table.ToDictionary(e => e.Name, StringComparer.Ordinal);

  /// <summary>The names of the elements the dialect recognizes.</summary>
  public static IReadOnlyCollection<string> MarkupElements { get; } = Table.Select(e => e.Name).ToArray();

  /// <summary>The placeholder kinds.</summary>
  public static IReadOnlyCollection<string> PlaceholderKinds { get; } = [BlockKind, InlineBlockKind, ImageKind, EmbedKind, AnchorKind];
}
