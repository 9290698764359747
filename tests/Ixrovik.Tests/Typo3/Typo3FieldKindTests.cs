/*
 * Tests Typo3FieldKinds.Of, which maps a TCA field type and config to the ContentFieldKind that
 * edits it. The result can include a read-only reason, or be null for fields never shown. The
 * schema has pages, tx_child and a tt_content collection whose items live in tx_child.
 */
using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol.Answers;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3FieldKindTests
{
    private static readonly Typo3Schema Schema = new(new ConnectorSchema(
        [new SchemaTable("pages", "Page", true, true, "doktype", "title", [], new Dictionary<string, SchemaField>()),
         new SchemaTable("tx_child", "Child", true, true, null, null, [], new Dictionary<string, SchemaField>())],
        [], [], [], [], [], [new SchemaCollection("tt_content", "accordion", "items", "tx_child", null, null)]));

    /// <summary>
    /// Builds a field of the given TCA type with its config parsed from JSON; the kind argument
    /// defaults to "value".
    /// </summary>
    private static SchemaField Field(string type, string config = "{}", string kind = "value") =>
        new(type, "Label", kind, false, "", false, false,
            JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(config));

    /// <summary>
    /// File fields with maxitems 1 become Image when an allowed extension is an image, as jpg,pdf
    /// shows, and Attachment otherwise. Without maxitems 1 they become ReferenceList. A select with
    /// a foreign table is one Reference; a group is a list.
    /// </summary>
    [Theory]
    [InlineData("input", "{}", ContentFieldKind.Text)]
    [InlineData("text", """{"enableRichtext":true}""", ContentFieldKind.RichText)]
    [InlineData("text", "{}", ContentFieldKind.MultilineText)]
    [InlineData("number", """{"format":"decimal"}""", ContentFieldKind.Number)]
    [InlineData("datetime", """{"dbType":"date"}""", ContentFieldKind.Date)]
    [InlineData("file", """{"maxitems":1,"allowed":"jpg,png"}""", ContentFieldKind.Image)]
    [InlineData("file", """{"maxitems":1,"allowed":"jpg,pdf"}""", ContentFieldKind.Image)]
    [InlineData("file", """{"maxitems":1,"allowed":"pdf"}""", ContentFieldKind.Attachment)]
    [InlineData("file", """{"allowed":"jpg"}""", ContentFieldKind.ReferenceList)]
    [InlineData("select", """{"foreign_table":"pages"}""", ContentFieldKind.Reference)]
    [InlineData("group", """{"allowed":"pages"}""", ContentFieldKind.ReferenceList)]
    public void TcaConfigurationMapsToTheKindThatEditsIt(string type, string config, ContentFieldKind kind)
    {
        var read = Typo3FieldKinds.Of(Field(type, config), Schema);

        Assert.Equal((kind, (string?)null), read!.Value);
    }

    [Fact]
    public void RawHtmlAndRecordsOutsideTheItemsAreShownReadOnly()
    {
        // A code editor in html format stays multiline text but read-only. A select into tx_child,
        // which the collection owns, and a group allowing a table missing from the schema are
        // read-only as foreign records.
        var html = Typo3FieldKinds.Of(Field("text", """{"renderType":"codeEditor","format":"html"}"""), Schema)!.Value;
        var owned = Typo3FieldKinds.Of(Field("select", """{"foreign_table":"tx_child"}"""), Schema)!.Value;
        var unknownTable = Typo3FieldKinds.Of(Field("group", """{"allowed":"fe_users"}"""), Schema)!.Value;

        Assert.Equal((ContentFieldKind.MultilineText, Typo3FieldKinds.RawHtmlReason), html);
        Assert.Equal((ContentFieldKind.Unknown, Typo3FieldKinds.ForeignRecordsReason), owned);
        Assert.Equal(Typo3FieldKinds.ForeignRecordsReason, unknownTable.ReadOnlyReason);
    }

    [Theory]
    [InlineData("password", "value")]
    [InlineData("input", "owned")]
    public void FieldsIxrovikNeverShowsHaveNoKind(string type, string kind)
    {
        // Password fields and fields of kind "owned" get no kind at all.
        Assert.Null(Typo3FieldKinds.Of(Field(type, kind: kind), Schema));
    }
}
