/*
 * Checks the rich text mapping between Contentful documents and the HTML profile. A document
 * converted to HTML and back must equal the original once both sides are in canonical form. HTML
 * the profile could not have written must be declined with a reason instead of producing a
 * document. Both directions take the store id, and a link naming another store is declined.
 */
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Mapping.RichText;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// Rich text makes the round trip through the canonical HTML profile, and what the profile did not
/// write is declined rather than stored.
/// </summary>
public class ContentfulRichTextTests
{
    /// <summary>
    /// The store id passed in both directions of the mapping.
    /// </summary>
    private const string Store = "contentful:main";

    [Fact]
    public void ProfileHtmlReadsBackIntoTheSameDocument()
    {
        // The document gathers the hard cases for a round trip: characters HTML must escape, a
        // line break and two marks on one text, a hyperlink whose query holds an ampersand, an
        // entry hyperlink, an empty text node, a paragraph inside a list item, an embedded entry
        // block and a rule.
        var document = JsonNode.Parse("""
            { "nodeType": "document", "data": {}, "content": [
              { "nodeType": "heading-2", "data": {}, "content": [ { "nodeType": "text", "value": "Title & more", "marks": [], "data": {} } ] },
              { "nodeType": "paragraph", "data": {}, "content": [
                { "nodeType": "text", "value": "Line one\nline <two>", "marks": [ { "type": "bold" }, { "type": "italic" } ], "data": {} },
                { "nodeType": "hyperlink", "data": { "uri": "https://example.com/?a=1&b=2" }, "content": [ { "nodeType": "text", "value": "site", "marks": [], "data": {} } ] },
                { "nodeType": "entry-hyperlink", "data": { "target": { "sys": { "type": "Link", "linkType": "Entry", "id": "e42" } } },
                  "content": [ { "nodeType": "text", "value": "entry", "marks": [], "data": {} } ] },
                { "nodeType": "text", "value": "", "marks": [], "data": {} } ] },
              { "nodeType": "unordered-list", "data": {}, "content": [
                { "nodeType": "list-item", "data": {}, "content": [
                  { "nodeType": "paragraph", "data": {}, "content": [ { "nodeType": "text", "value": "item", "marks": [], "data": {} } ] } ] } ] },
              { "nodeType": "embedded-entry-block", "data": { "target": { "sys": { "type": "Link", "linkType": "Entry", "id": "e7" } } }, "content": [] },
              { "nodeType": "hr", "data": {}, "content": [] }
            ] }
            """)!;
        var element = RichTextJson.Parse(document.ToJsonString());

        var html = ContentfulRichText.ToHtml(element, Store);
        var back = ContentfulRichText.ToDocument(html, Store);

        // Both sides go through CanonicalString before they are compared, so the check is on the
        // canonical form rather than on the raw JSON text.
        Assert.Equal(RichTextJson.CanonicalString(document), RichTextJson.CanonicalString(back));
    }

    /// <summary>
    /// Five kinds of HTML from outside the profile: markup with plain bold tags, bare text, a link
    /// naming another store, an unclosed paragraph, and an embed whose node attribute is not
    /// base64.
    /// </summary>
    [Theory]
    [InlineData("<p>plain <b>bold</b></p>")]
    [InlineData("loose text")]
    [InlineData("<p><a href=\"ixrovik:entry/another-store/e1\">x</a></p>")]
    [InlineData("<p>unclosed")]
    [InlineData("<div data-ixrovik-embed=\"embedded-entry-block\" data-ixrovik-node=\"not base64\"></div>")]
    public void HtmlTheProfileDidNotWriteIsDeclined(string html)
    {
        // A decline is reported through the result, not by throwing: false, a null document and a
        // non-null reason.
        Assert.False(ContentfulRichText.TryToDocument(html, Store, out var document, out var reason));
        Assert.Null(document);
        Assert.NotNull(reason);
    }
}
