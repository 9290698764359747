using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Typo3.Codecs;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3ValueCodecTests
{
    private const string Store = "typo3-site";
    private static readonly Guid Page12 = Guid.Parse("11111111-1111-4111-8111-111111111111");
    private static readonly Guid File5 = Guid.Parse("55555555-5555-4555-8555-555555555555");

    // Page 12 and file 5 have ids; anything else is a record whose identity conflicts.
    private static Guid? Bound(RecordAddress address) =>
        address.ToString() switch { "pages:12" => Page12, "sys_file:5" => File5, _ => null };

    private static Typo3FieldDefinition Field(ContentFieldKind kind, string type = "input", string config = "{}", string schemaKind = "value") =>
        new("field", "tt_content",
            new SchemaField(type, "Field", schemaKind, false, "", false, false,
                JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(config)),
            kind, null, Guid.NewGuid(), 0, null, 0);

    private static Typo3ValueRead Read(Typo3FieldDefinition field, string json, IReadOnlyList<FileReference>? files = null) =>
        Typo3ValueCodec.Read(field, JsonSerializer.Deserialize<JsonElement>(json), [], Store, Bound, files!);

    [Fact]
    public void RichTextNamesLinkedPagesAndFilesByTheirIds()
    {
        var read = Read(Field(ContentFieldKind.RichText), "\"<p><a href=\\\"t3://page?uid=12\\\">Team</a> <a href='t3://file?uid=5'>CV</a></p>\"");

        Assert.True(read.IsCovered);
        Assert.Equal($"<p><a href=\"ixrovik:entry/{Store}/{Page12:D}\">Team</a> <a href='ixrovik:asset/{Store}/{File5:D}'>CV</a></p>", read.Canonical);
        Assert.Equal("<p><a href=\"t3://page?uid=12\">Team</a> <a href='t3://file?uid=5'>CV</a></p>",
            Typo3RichText.Write(read.Canonical, reference => reference.Target == Page12.ToString("D")
                ? RecordAddress.Of("pages", 12) : RecordAddress.Of("sys_file", 5)));
    }

    [Theory]
    [InlineData("<p onclick=\"x()\">Hi</p>", Typo3RichText.ScriptReason)]
    [InlineData("<script>x()</script>", Typo3RichText.ScriptReason)]
    [InlineData("<a href=\"t3://record?identifier=news&amp;uid=3\">News</a>", Typo3RichText.LinkReason)]
    [InlineData("<a href=\"t3://page?uid=99\">Gone</a>", Typo3ValueCodec.UnboundTargetReason)]
    public void RichTextIxrovikCannotPutBackIsReadOnly(string html, string reason)
    {
        var read = Read(Field(ContentFieldKind.RichText), JsonSerializer.Serialize(html));

        Assert.Equal(reason, read.Refusal);
    }

    [Theory]
    [InlineData("t3://page?uid=12#c4 _blank - \"Our team\"", "{\"type\":\"entry\",\"reference\":\"ixrovik:entry/typo3-site/11111111-1111-4111-8111-111111111111\",\"anchor\":\"c4\",\"title\":\"Our team\",\"window\":\"_blank\"}")]
    [InlineData("https://example.org/a", "{\"type\":\"external\",\"url\":\"https://example.org/a\"}")]
    [InlineData("mailto:team@example.org", "{\"type\":\"mailto\",\"url\":\"mailto:team@example.org\"}")]
    public void LinkFieldReadsAsTheCanonicalLink(string typolink, string canonical)
    {
        var read = Read(Field(ContentFieldKind.Link, "link"), JsonSerializer.Serialize(typolink));

        Assert.Equal(canonical, read.Canonical);
    }

    [Theory]
    [InlineData("javascript:alert(1)")]
    [InlineData("t3://folder?storage=1&identifier=/user_upload/")]
    public void LinkFieldRefusesScriptAndTargetsItDoesNotName(string typolink)
    {
        Assert.False(Read(Field(ContentFieldKind.Link, "link"), JsonSerializer.Serialize(typolink)).IsCovered);
    }

    private static FileReference File(long uid, string? alternative = null) =>
        new(uid + 100, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            alternative is null ? $"{{\"uid_local\":{uid}}}" : $"{{\"uid_local\":\"{uid}\",\"alternative\":\"{alternative}\"}}")!);

    [Fact]
    public void FileFieldsReadTheirFilesAsAssets()
    {
        var image = Read(Field(ContentFieldKind.Image, "file", """{"maxitems":1}"""), "null", [File(5, "Portrait")]);
        var gallery = Read(Field(ContentFieldKind.ReferenceList, "file"), "null", [File(5), File(5)]);
        var tooMany = Read(Field(ContentFieldKind.Attachment, "file", """{"maxitems":1}"""), "null", [File(5), File(5)]);
        var unbound = Read(Field(ContentFieldKind.ReferenceList, "file"), "null", [File(5), File(6)]);

        Assert.Equal($"{{\"asset\":\"ixrovik:asset/{Store}/{File5:D}\",\"alt\":\"Portrait\"}}", image.Canonical);
        Assert.Equal($"[\"ixrovik:asset/{Store}/{File5:D}\",\"ixrovik:asset/{Store}/{File5:D}\"]", gallery.Canonical);
        Assert.Equal(Typo3FileField.SeveralFilesReason, tooMany.Refusal);
        Assert.Equal(Typo3ValueCodec.UnboundTargetReason, unbound.Refusal);
    }

    [Theory]
    [InlineData("1", "true")]
    [InlineData("0", "false")]
    [InlineData("2", null)]
    public void ACheckBoxReadsOnlyZeroOrOne(string stored, string? canonical)
    {
        var read = Read(Field(ContentFieldKind.Boolean, "check"), stored);

        Assert.Equal(canonical, read.Canonical);
        Assert.Equal(canonical is not null, read.IsCovered);
    }

    [Fact]
    public void ReferencesSplitTableAndUidAtTheLastUnderscore()
    {
        var field = Field(ContentFieldKind.ReferenceList, "group", """{"allowed":"pages,sys_file"}""");

        var read = Read(field, "\"pages_12,sys_file_5\"");
        var foreign = Read(field, "\"tt_content_12\"");

        Assert.Equal($"[\"ixrovik:entry/{Store}/{Page12:D}\",\"ixrovik:entry/{Store}/{File5:D}\"]", read.Canonical);
        Assert.Equal(Typo3ValueCodec.RelationShapeReason, foreign.Refusal);
    }
}
