/*
 * Catalogues the rich text constructs the codec covers, one row each. A row gives a display name,
 * the editor features or data it comes from, a coverage status, a stored markup sample and, where
 * one is given, the written form or a note on it. Rows fall into three status groups in order:
 * Markup rows, whose notes describe canonical forms and stored spellings kept while unchanged;
 * Placeholder rows, which show the data-ixrovik-* element the stored markup is rewritten to; and
 * ReadOnly rows. ReadOnly rows give "-" as their written form and end with a refusal kind. The
 * static import lets those refusal kinds appear unqualified.
 */
using static Ixrovik.Umbraco.Codecs.RichText.UmbracoRichTextRefusalKind;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>Feature coverage of the Umbraco rich text codec.</summary>
internal static class UmbracoRichTextCoverage
{
    /// <summary>
    /// Block key shared by the block samples, namely the block, inline block and comment-spelled
    /// block placeholders and the duplicate-block row. In the duplicate-block row it appears twice
    /// in one sample, anchoring the same block twice. The block-without-data row uses a different
    /// key instead. Unlike the two keys below, this one is public.
    /// </summary>
    public const string ExampleBlockKey = "48605bbd-6ec5-4299-86f2-eae06153c99c";

    const string Doc = "0b0d0000-0000-4000-8000-000000000003";
    /// <summary>
    /// Media key used the same way. It appears in the media link sample and its
    /// ixrovik:asset/&lt;store&gt;/ written form, and as the image placeholder's
    /// data-ixrovik-target. Without hyphens, it is also the image sample's data-udi value.
    /// </summary>
    const string Media = "0b0e0000-0000-4000-8000-000000000002";

    public static IReadOnlyList<UmbracoRichTextConstruct> Constructs { get; } =
    [
        new("Paragraph, hard break", "RichTextEssentials", UmbracoRichTextCoverageStatus.Markup,
            "<p>one<br>two</p>"),
        new("Headings 1-6", "Heading", UmbracoRichTextCoverageStatus.Markup,
            "<h1>A</h1><h2>B</h2><h3>C</h3><h4>D</h4><h5>E</h5><h6>F</h6>"),
        new("Bold, italic, underline, strike, sub, sup", "Bold, Italic, Underline, Strike, Subscript, Superscript", UmbracoRichTextCoverageStatus.Markup,
            "<p><strong>b</strong><em>i</em><u>u</u><s>s</s><sub>2</sub><sup>3</sup></p>"),
        new("Blockquote", "Blockquote", UmbracoRichTextCoverageStatus.Markup,
            "<blockquote><p>quoted</p></blockquote>"),
        new("Bullet and ordered lists (start)", "BulletList, OrderedList", UmbracoRichTextCoverageStatus.Markup,
            "<ul><li><p>a</p></li></ul><ol start=\"3\"><li><p>c</p></li></ol>"),
        new("Horizontal rule", "HorizontalRule", UmbracoRichTextCoverageStatus.Markup,
            "<p>a</p><hr><p>b</p>"),
        new("Code block", "CodeBlock", UmbracoRichTextCoverageStatus.Markup,
            "<pre><code class=\"language-js\">let a = 1;</code></pre>"),
        new("Table (colgroup, header cells, spans, widths, styles)", "Table", UmbracoRichTextCoverageStatus.Markup,
            "<table style=\"min-width: 50px;\"><colgroup><col style=\"min-width: 25px;\">" +
            "<col style=\"min-width: 25px;\"></colgroup><thead><tr><th colspan=\"1\" rowspan=\"1\">" +
            "<p>h</p></th><th colspan=\"1\" rowspan=\"1\"><p>i</p></th></tr></thead><tbody><tr>" +
            "<td colspan=\"2\" rowspan=\"1\"><p>c</p></td></tr></tbody><tfoot><tr>" +
            "<td colspan=\"2\" rowspan=\"1\"><p>f</p></td></tr></tfoot></table>"),
        new("Alignment, direction, indent, class, id, data-*", "TextAlign, TextDirection, TextIndent, HtmlAttributeClass/Id/Style/Dataset",
            UmbracoRichTextCoverageStatus.Markup,
            "<p style=\"text-align: center\" dir=\"rtl\" class=\"lead\" id=\"intro\" data-note=\"x\">centred</p>"),
        new("Div and span containers", "HtmlTagDiv, HtmlTagSpan", UmbracoRichTextCoverageStatus.Markup,
            "<div class=\"box\"><p>in a <span style=\"color: red\">box</span></p></div>"),
        new("Figure with caption", "Figure", UmbracoRichTextCoverageStatus.Markup,
            "<figure><p>art</p><figcaption>caption</figcaption></figure>"),
        new("Whitespace stored between blocks, list items and table rows",
            "- (TinyMCE-era content, imports)", UmbracoRichTextCoverageStatus.Markup,
            "<h2>A</h2>\n<p>b</p>\n<ul>\n  <li>c</li>\n  <li>d</li>\n</ul>\n<table>\n<tbody>\n<tr>\n<td>e</td>\n</tr>\n</tbody>\n</table>\n",
            "as stored without the whitespace between blocks; written back where both neighbours are " +
            "unchanged in place"),
        new("Non-breaking space stored as the character", "- (TinyMCE-era content, imports)",
            UmbracoRichTextCoverageStatus.Markup, "<p>limited to:\u00A0<a href=\"https://example.com/\" target=\"_blank\" rel=\"noopener\">this</a></p>",
            "&nbsp; in the canonical form; the stored character is kept where its text is unchanged"),
        new("Link to a document (query, fragment, title, target)", "Link",
            UmbracoRichTextCoverageStatus.Markup,
            "<p><a href=\"/{localLink:" + Doc + "}?a=1#b\" target=\"_blank\" title=\"Beta\" data-anchor=\"?a=1#b\" type=\"document\">Beta</a></p>",
            "<a href=\"ixrovik:entry/<store>/" + Doc + "?a=1#b\" target=\"_blank\" title=\"Beta\">"),
        new("Link to a media item", "Link",
            UmbracoRichTextCoverageStatus.Markup,
            "<p><a href=\"/{localLink:" + Media + "}\" title=\"PDF\" type=\"media\">file</a></p>",
            "<a href=\"ixrovik:asset/<store>/" + Media + "\" title=\"PDF\">"),
        new("External and mailto links", "Link", UmbracoRichTextCoverageStatus.Markup,
            "<p><a href=\"https://example.com/\" title=\"https://example.com/\" type=\"external\">web</a> " +
            "<a href=\"mailto:a@example.com\" type=\"external\">mail</a></p>",
            "<a href=\"https://example.com/\" title=\"https://example.com/\"> (type dropped, restored on write)"),
        new("Local link in the migration spelling (type right after href)", "Link (V15 ConvertLocalLinks, Management API writers)",
            UmbracoRichTextCoverageStatus.Markup,
            "<p><a href=\"/{localLink:" + Doc + "}\" type=\"document\" title=\"Beta\">Beta</a></p>",
            "canonical link; the stored spelling is kept while the link is unchanged"),
        new("Legacy UDI local link", "pre-15 data", UmbracoRichTextCoverageStatus.Markup,
            "<p><a href=\"/{localLink:umb://document/0b0d0000000040008000000000000003}\" title=\"Beta\">Beta</a></p>",
            "canonical link; the stored spelling is kept while the link is unchanged"),
        new("Image (media item or external)", "Image, MediaPicker, MediaUpload", UmbracoRichTextCoverageStatus.Placeholder,
            "<p><img src=\"/media/r5ferplj/probe-red.png\" data-udi=\"umb://media/" +
            "0b0e0000000040008000000000000002\" alt=\"red\"></p>",
            "<span data-ixrovik-embed=\"image\" data-ixrovik-target=\"" + Media + "\" data-ixrovik-label=\"red\" " +
            "data-ixrovik-node=\"…\">"),
        new("Block", "Block", UmbracoRichTextCoverageStatus.Placeholder,
            "<umb-rte-block data-content-key=\"" + ExampleBlockKey + "\"></umb-rte-block>",
            "<div data-ixrovik-embed=\"block\" data-ixrovik-target=\"" + ExampleBlockKey + "\" data-ixrovik-node=\"…\">"),
        new("Inline block", "Block", UmbracoRichTextCoverageStatus.Placeholder,
            "<p>a <umb-rte-block-inline data-content-key=\"" + ExampleBlockKey + "\"></umb-rte-block-inline> b</p>",
            "<span data-ixrovik-embed=\"inline-block\" …>"),
        new("Block in the TinyMCE-era spelling (comment inside)", "Block (pre-16 data)", UmbracoRichTextCoverageStatus.Placeholder,
            "<umb-rte-block data-content-key=\"" + ExampleBlockKey + "\"><!--Umbraco-Block--></umb-rte-block>",
            "<div data-ixrovik-embed=\"block\" …>"),
        new("Embedded media", "Embed", UmbracoRichTextCoverageStatus.Placeholder,
            "<div class=\"umb-embed-holder\" data-embed-url=\"https://video.example/1\" " +
            "data-embed-height=\"240\" data-embed-width=\"360\" data-embed-constrain=\"true\">" +
            "<iframe src=\"https://video.example/embed/1\"></iframe></div>",
            "<div data-ixrovik-embed=\"embed\" data-ixrovik-target=\"https://video.example/1\" …>"),
        new("Anchor", "Anchor", UmbracoRichTextCoverageStatus.Placeholder,
            "<p>see <a id=\"part-2\"></a>here</p>",
            "<span data-ixrovik-embed=\"anchor\" data-ixrovik-label=\"part-2\" …>"),
        new("Link pinned to a culture", "Link", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p><a href=\"/{localLink:" + Doc + "}\" title=\"Beta\" data-culture=\"de-DE\" type=\"document\">Beta</a></p>",
            "-", LinkCulture),
        new("Local link by integer id", "pre-v8 data", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p><a href=\"/{localLink:1234}\">old</a></p>", "-", LegacyIntegerLink),
        new("Local link without its type", "-", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p><a href=\"/{localLink:" + Doc + "}\">x</a></p>", "-", LinkWithoutType),
        new("Image waiting for its upload", "MediaUpload", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p><img src=\"/umbraco/tmp/x.png\" data-tmpimg=\"x.png\"></p>", "-", PendingUpload),
        new("Block anchor without its block data", "Block", UmbracoRichTextCoverageStatus.ReadOnly,
            "<umb-rte-block data-content-key=\"68315b9a-a6cd-46f0-aaf8-c7bb2a0b032e\"></umb-rte-block>",
            "-", BlockWithoutData),
        new("The same block anchored twice", "Block", UmbracoRichTextCoverageStatus.ReadOnly,
            "<umb-rte-block data-content-key=\"" + ExampleBlockKey + "\"></umb-rte-block>" +
            "<umb-rte-block data-content-key=\"" + ExampleBlockKey + "\"></umb-rte-block>",
            "-", DuplicateBlock),
        new("Element outside the set (font, iframe outside an embed, script, b, i)", "-",
            UmbracoRichTextCoverageStatus.ReadOnly,
            "<p><font color=\"red\">x</font></p>", "-", UnknownElement),
        new("Attribute outside the set (event handlers)", "-", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p onclick=\"x()\">x</p>", "-", UnknownAttribute),
        new("Markup a browser would respell (<br/>, single quotes, &#39;, upper case)", "-",
            UmbracoRichTextCoverageStatus.ReadOnly,
            "<p>a<br/>b</p>", "-", NotByteExact),
        new("HTML comment", "-", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p>a</p><!-- note --><p>b</p>", "-", Malformed),
        new("Block inside a paragraph, text outside a block", "-", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p><ul><li>x</li></ul></p>", "-", Misplaced),
        new("Code block opening with a line break", "CodeBlock", UmbracoRichTextCoverageStatus.ReadOnly,
            "<pre>\nx</pre>", "-", DroppedByBrowser),
        new("Attribute value with < or >", "-", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p class=\"a > b\">x</p>", "-", AttributeAngleBracket),
        new("Reserved data-ixrovik-* attribute in stored markup", "-", UmbracoRichTextCoverageStatus.ReadOnly,
            "<p data-ixrovik-embed=\"x\">x</p>", "-", ReservedAttribute),
    ];
}
