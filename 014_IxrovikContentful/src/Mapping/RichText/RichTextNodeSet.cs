using System.Collections.Immutable;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// Every fact Ixrovik knows about the Contentful rich-text node set, in one shape.
/// </summary>
public static class RichTextNodeSet
{
    /// <summary>
    /// Node-type names compare ordinally everywhere they are looked up, so a change of case here
    /// makes a node unknown, and an unknown node is treated as opaque.
    /// </summary>
    public const string Document = "document";
    public const string Text = "text";
    public const string Hr = "hr";

    public const string Paragraph = "paragraph";
    public const string ListItem = "list-item";
    public const string OrderedList = "ordered-list";
    public const string UnorderedList = "unordered-list";
    public const string Blockquote = "blockquote";
    public const string Table = "table";
    public const string TableRow = "table-row";
    public const string TableCell = "table-cell";
    public const string TableHeaderCell = "table-header-cell";

    public const string Hyperlink = "hyperlink";
    public const string EntryHyperlink = "entry-hyperlink";
    public const string AssetHyperlink = "asset-hyperlink";
    public const string ResourceHyperlink = "resource-hyperlink";

    public const string EmbeddedEntryBlock = "embedded-entry-block";
    public const string EmbeddedEntryInline = "embedded-entry-inline";
    public const string EmbeddedAssetBlock = "embedded-asset-block";
    public const string EmbeddedResourceBlock = "embedded-resource-block";
    public const string EmbeddedResourceInline = "embedded-resource-inline";

    /// <summary>
    /// The address scheme Ixrovik itself reserves for a Contentful link.
    /// </summary>
    public const string ReservedLinkScheme = "ixrovik:";

    /// <summary>
    /// Attributes carrying Ixrovik's own reconstruction of embedded content.
    /// </summary>
    public const string EmbedKindAttribute = "data-ixrovik-embed";

    public const string EmbedTargetAttribute = "data-ixrovik-target";
    public const string EmbedLabelAttribute = "data-ixrovik-label";
    public const string EmbedPayloadAttribute = "data-ixrovik-node";

    /// <summary>
    /// A mark left outside every mark element it could have used (pos.0009 A8).
    /// </summary>
    public const string BareGapAttribute = "data-ixrovik-bare";

    /// <summary>
    /// A node type may appear only once in this table: ToDictionary throws on a duplicate key and
    /// fails the type initializer. The three hyperlink kinds share "a", so a tag alone cannot tell
    /// them apart.
    /// </summary>
    private static readonly RichTextElement[] ElementTable =
    {
        new(Document, "", RichTextContentModel.Blocks, RichTextPosition.Root),
        new(Paragraph, "p", RichTextContentModel.Inline, RichTextPosition.Block),
        new("heading-1", "h1", RichTextContentModel.Inline, RichTextPosition.Block),
        new("heading-2", "h2", RichTextContentModel.Inline, RichTextPosition.Block),
        new("heading-3", "h3", RichTextContentModel.Inline, RichTextPosition.Block),
        new("heading-4", "h4", RichTextContentModel.Inline, RichTextPosition.Block),
        new("heading-5", "h5", RichTextContentModel.Inline, RichTextPosition.Block),
        new("heading-6", "h6", RichTextContentModel.Inline, RichTextPosition.Block),
        new(UnorderedList, "ul", RichTextContentModel.ListItems, RichTextPosition.Block),
        new(OrderedList, "ol", RichTextContentModel.ListItems, RichTextPosition.Block),
        new(ListItem, "li", RichTextContentModel.Blocks, RichTextPosition.ListItem),
        new(Blockquote, "blockquote", RichTextContentModel.Blocks, RichTextPosition.Block),
        new(Hr, "hr", RichTextContentModel.None, RichTextPosition.Block),
        new(Table, "table", RichTextContentModel.Rows, RichTextPosition.Block),
        new(TableRow, "tr", RichTextContentModel.Cells, RichTextPosition.Row),
        new(TableCell, "td", RichTextContentModel.Blocks, RichTextPosition.Cell),
        new(TableHeaderCell, "th", RichTextContentModel.Blocks, RichTextPosition.Cell),
        new(Hyperlink, "a", RichTextContentModel.Inline, RichTextPosition.Inline),
        new(EntryHyperlink, "a", RichTextContentModel.Inline, RichTextPosition.Inline),
        new(AssetHyperlink, "a", RichTextContentModel.Inline, RichTextPosition.Inline),
    };

    /// <summary>
    /// Each node type here is kept whole rather than edited. ResourceHyperlink is inline and
    /// opaque, not a covered link, because its target is a resource URN rather than a link id.
    /// </summary>
    private static readonly RichTextOpaqueKind[] OpaqueTable =
    {
        new(EmbeddedEntryBlock, RichTextPosition.Block, RichTextOpaqueTarget.LinkId),
        new(EmbeddedAssetBlock, RichTextPosition.Block, RichTextOpaqueTarget.LinkId),
        new(EmbeddedResourceBlock, RichTextPosition.Block, RichTextOpaqueTarget.ResourceUrn),
        new(EmbeddedEntryInline, RichTextPosition.Inline, RichTextOpaqueTarget.LinkId),
        new(EmbeddedResourceInline, RichTextPosition.Inline, RichTextOpaqueTarget.ResourceUrn),
        new(ResourceHyperlink, RichTextPosition.Inline, RichTextOpaqueTarget.ResourceUrn),
    };

    /// <summary>
    /// Built from ElementTable, so "text" is not a key; IsMarkupNode checks it separately.
    /// </summary>
    private static readonly Dictionary<string, RichTextElement> ByNodeType =
        ElementTable.ToDictionary(element => element.NodeType, StringComparer.Ordinal);

    private static readonly Dictionary<string, RichTextOpaqueKind> OpaqueByNodeType =
        OpaqueTable.ToDictionary(kind => kind.NodeType, StringComparer.Ordinal);

    /// <summary>
    /// Only block-level tags map back; li, tr and the cell tags are left out because they are read
    /// only inside their own parent, and "a" is left out because three node types share it.
    /// </summary>
    private static readonly Dictionary<string, string> BlockTagToNode = new(StringComparer.Ordinal)
    {
        ["p"] = Paragraph,
        ["h1"] = "heading-1",
        ["h2"] = "heading-2",
        ["h3"] = "heading-3",
        ["h4"] = "heading-4",
        ["h5"] = "heading-5",
        ["h6"] = "heading-6",
        ["ul"] = UnorderedList,
        ["ol"] = OrderedList,
        ["blockquote"] = Blockquote,
        ["hr"] = Hr,
        ["table"] = Table,
    };

    /// <summary>
    /// Cell tags are looked up apart from block tags because a cell may stand only where a row
    /// holds it.
    /// </summary>
    private static readonly Dictionary<string, string> CellTagToNode = new(StringComparer.Ordinal)
    {
        ["td"] = TableCell,
        ["th"] = TableHeaderCell,
    };

    /// <summary>
    /// The single source for both directions of the mark mapping. Mark types and tags must each be
    /// unique, or one of the two dictionaries below throws at type initialization.
    /// </summary>
    private static readonly (string MarkType, string Tag)[] MarkTable =
    {
        ("bold", "strong"),
        ("italic", "em"),
        ("underline", "u"),
        ("code", "code"),
        ("superscript", "sup"),
        ("subscript", "sub"),
        ("strikethrough", "s"),
    };

    private static readonly Dictionary<string, string> MarkToTag = MarkTable.ToDictionary(
        entry => entry.MarkType,
        entry => entry.Tag,
        StringComparer.Ordinal);

    private static readonly Dictionary<string, string> TagToMark = MarkTable.ToDictionary(
        entry => entry.Tag,
        entry => entry.MarkType,
        StringComparer.Ordinal);

    /// <summary>The node types Ixrovik's markup covers, in table order, followed by <c>text</c>.</summary>
    public static IReadOnlyCollection<string> MarkupNodeTypes { get; } =
        ElementTable.Select(element => element.NodeType).Append(Text).ToArray();

    /// <summary>
    /// The node types that are kept whole as someone else's content.
    /// </summary>
    public static IReadOnlyCollection<string> OpaqueNodeTypes { get; } =
        OpaqueTable.Select(kind => kind.NodeType).ToArray();

    /// <summary>
    /// The marks Ixrovik's markup names with an element, as <c>&lt;strong&gt;</c> does.
    /// </summary>
    public static IReadOnlyCollection<string> CoveredMarkTypes { get; } =
        MarkTable.Select(entry => entry.MarkType).ToArray();

    /// <summary>Whether a node type has covering markup at all.</summary>
    public static bool IsMarkupNode(string nodeType) =>
        nodeType is not null
        && (string.Equals(nodeType, Text, StringComparison.Ordinal)
            || ByNodeType.ContainsKey(nodeType));

    /// <summary>Whether one of Contentful's own marks is one Ixrovik covers with markup.</summary>
    public static bool IsCoveredMark(string markType) => markType is not null && MarkToTag.ContainsKey(markType);

    /// <summary>The markup element a node corresponds to, or <c>null</c> for content and <c>text</c>.</summary>
    public static RichTextElement? Element(string nodeType) =>
        nodeType is not null && ByNodeType.TryGetValue(nodeType, out var element) ? element : null;

    /// <summary>The leaf an opaque node corresponds to, or <c>null</c> when it is content.</summary>
    public static RichTextOpaqueKind? OpaqueKind(string nodeType) =>
        nodeType is not null && OpaqueByNodeType.TryGetValue(nodeType, out var kind) ? kind : null;

    /// <summary>Whether the node is someone else's and must be kept whole.</summary>
    /// <remarks>
    /// Defaults to <c>true</c> for anything that is not recognised markup, so a point
    /// revision can never cost content nobody has seen.
    /// </remarks>
    public static bool IsOpaque(string nodeType) =>
        OpaqueByNodeType.ContainsKey(nodeType) || !IsMarkupNode(nodeType);

    /// <summary>Where an opaque node goes in its host's tree, or <c>null</c> when the host cannot hold it.</summary>
    /// <remarks>
    /// Type-based for known opaque nodes; a node type not in the table takes its position
    /// from what the host holds, so a node Contentful adds later still has a position.
    /// </remarks>
    public static RichTextPosition? OpaquePosition(string nodeType, RichTextContentModel parent)
    {
        // A known opaque node keeps its own position even when the parent model disagrees; the
        // Holds check below then refuses it. For example, an embedded-entry-block inside a
        // paragraph (Inline) yields null. An unknown node under Blocks becomes a Block, and under
        // any other model it gets no position.
        var position = OpaqueByNodeType.TryGetValue(nodeType, out var kind)
            ? kind.Position
            : parent switch
            {
                RichTextContentModel.Blocks => RichTextPosition.Block,
                RichTextContentModel.Inline => RichTextPosition.Inline,
                _ => (RichTextPosition?)null,
            };
        // Null means the host cannot hold the node at all, and the caller has to refuse the write.
        return position is not null && Holds(parent, position.Value) ? position : null;
    }

    /// <summary>The element standing in for an opaque node at the given position.</summary>
    public static string PlaceholderTag(RichTextPosition position) =>
        position == RichTextPosition.Inline ? "span" : "div";

    /// <summary>Whether <paramref name="parent"/> may hold an element standing at <paramref name="child"/>.</summary>
    public static bool Holds(RichTextContentModel parent, RichTextPosition child) => parent switch
    {
        RichTextContentModel.Blocks => child is RichTextPosition.Block,
        RichTextContentModel.Inline => child is RichTextPosition.Inline,
        RichTextContentModel.ListItems => child is RichTextPosition.ListItem,
        RichTextContentModel.Rows => child is RichTextPosition.Row,
        RichTextContentModel.Cells => child is RichTextPosition.Cell,
        _ => false,
    };

    /// <summary>The node type a block tag corresponds to, or <c>null</c> when it names none of Ixrovik's markup.</summary>
    public static string? BlockNodeForTag(string tag) =>
        BlockTagToNode.TryGetValue(tag, out var nodeType) ? nodeType : null;

    /// <summary>The node type a table-cell tag corresponds to, or <c>null</c> when it is not one.</summary>
    public static string? CellNodeForTag(string tag) =>
        CellTagToNode.TryGetValue(tag, out var nodeType) ? nodeType : null;

    /// <summary>The mark a markup tag corresponds to, or <c>null</c> when it names none.</summary>
    public static string? MarkForTag(string tag) =>
        TagToMark.TryGetValue(tag, out var mark) ? mark : null;

    /// <summary>The markup tag a mark is spelled with. A covered mark has exactly one.</summary>
    public static string TagForMark(string mark) => MarkToTag[mark];

    /// <summary>The span attributes Ixrovik carries on a table cell.</summary>
    public static IReadOnlyList<string> CellSpanProperties { get; } = ["colspan", "rowspan"];

    /// <summary>Whether a node type is one of the hyperlink kinds Ixrovik's markup covers.</summary>
    public static bool IsLink(string nodeType) =>
        nodeType is Hyperlink or EntryHyperlink or AssetHyperlink;

    /// <summary>
    /// Both td and th count as cells, so span properties and cell handling apply to each of them.
    /// </summary>
    public static bool IsTableCell(string nodeType) =>
        nodeType is TableCell or TableHeaderCell;

    /// <summary>The link type a node's node type commits it to, or <c>null</c> for a web
    /// address.</summary>
    public static string? LinkTypeOf(string nodeType) => nodeType switch
    {
        EntryHyperlink => "Entry",
        AssetHyperlink => "Asset",
        _ => null,
    };

    /// <summary>The reference kind a node type commits it to, or <c>null</c> for a web
    /// address and for nodes that are not links.</summary>
    public static ContentReferenceKind? ReferenceKindOf(string nodeType) => nodeType switch
    {
        EntryHyperlink => ContentReferenceKind.Entry,
        AssetHyperlink => ContentReferenceKind.Asset,
        _ => null,
    };

    /// <summary>The node type a node of this kind is, so creation and diagnostics never
    /// spell a link by hand.</summary>
    public static string NodeTypeFor(ContentReferenceKind kind) =>
        kind == ContentReferenceKind.Asset ? AssetHyperlink : EntryHyperlink;

    /// <summary>The canonical mounted address a link node of this kind mounts to.</summary>
    public static string CanonicalHref(string nodeType, string storeId, string targetId)
    {
        // Only entry and asset hyperlinks have a reference kind; a web hyperlink or any other node
        // throws instead of producing an address.
        var kind = ReferenceKindOf(nodeType) ?? throw new ArgumentOutOfRangeException(
            nameof(nodeType), nodeType, "Not a reference link.");
        return new ContentReferenceValue(storeId, targetId, kind).Format();
    }
}
