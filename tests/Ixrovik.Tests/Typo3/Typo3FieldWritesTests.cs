/*
 * Tests Typo3FieldWrites: EncodeAsync turns a field patch on a tt_content element into before and
 * after values in TYPO3's stored form, and ExecutableIn names executable content in a value.
 * ReadsAsync builds shared reads with one text element type, a single en-US site, issued
 * identities for records and folders, and a bound id for page 12. A patch is all or nothing: one
 * unwritable field rejects the save and yields no changes.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Http;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;
using Ixrovik.Typo3.Writes;
using Xunit;

namespace Ixrovik.Tests.Typo3;

public class Typo3FieldWritesTests
{
    private const string Installation = "0f8fad5b-d9cb-469f-a165-70867728950e";

    internal static SchemaField Field(string type, string config = "{}") =>
        new(type, type, "value", false, "", false, false, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(config));

    /// <summary>
    /// Builds reads for "typo3-site" over in-memory id rows, so issued ids last only for this call.
    /// Record ids derive from installation, workspace 1 and address, and spelled addresses parse
    /// back. Binding pages 12 returns the Guid that entry references must carry.
    /// </summary>
    internal static async Task<(Typo3StoreReads Reads, Guid Page12)> ReadsAsync()
    {
        var schema = new Typo3Schema(new ConnectorSchema(
        [
            new SchemaTable("tt_content", "Content", true, true, "CType", "header",
                [new SchemaRecordType("text", "Text", ["header", "bodytext", "pages", "link", "secret"], [])],
                new Dictionary<string, SchemaField>
                {
                    ["CType"] = Field("select"),
                    ["header"] = Field("input"),
                    ["bodytext"] = Field("text", """{"enableRichtext":true}"""),
                    ["pages"] = Field("group", """{"allowed":"pages"}"""),
                    ["link"] = Field("link"),
                    ["secret"] = Field("input"),
                }),
            new SchemaTable("pages", "Page", true, true, "doktype", "title", [], new Dictionary<string, SchemaField>()),
        ], [new SchemaSite("main", 1, "/", [new SchemaLanguage(0, "English", "en-US", "/", true, "strict", [])])], [], [], [], [], []));
        var connection = new Typo3ConnectionSettings
        {
            BaseUrl = "https://cms.example.org", KeyId = "k", Key = new string('A', 43), Installation = Installation, Workspace = 1,
        };
        var identities = new IssuedIdentities<RecordAddress>("typo3-site", new InMemoryIssuedIdRows(),
            address => Typo3ItemIds.Of(Installation, 1, address), address => Typo3ItemIds.KindOf(address.Table),
            spelled => RecordAddress.TryParse(spelled, out var address) ? address : null);
        var folders = new IssuedIdentities<Typo3Folder>("typo3-site", new InMemoryIssuedIdRows(),
            folder => Typo3ItemIds.Folder(Installation, 1, folder), _ => Typo3ItemIds.FolderKind,
            spelled => Typo3Folder.TryParse(spelled, out var folder) ? folder : null);
        var bound = await identities.BindAsync([RecordAddress.Of("pages", 12)], CancellationToken.None);
        var reads = new Typo3StoreReads("typo3-site", schema, Typo3Connector.Client(new HttpClient(), connection),
            identities, folders, Installation, 1);
        return (reads, bound[RecordAddress.Of("pages", 12)]);
    }

    /// <summary>
    /// An answer for element uid 7 of type text on page 12 with field values from JSON. The secret
    /// field is listed read-only, which later makes writing it an authorization rejection.
    /// </summary>
    private static CoordinateAnswer Element(string fields) => new(
        "tt_content", 7, 0, "", "token", new CoordinateState(null, null), new CoordinateAccess(true, true, false, false),
        "text", [0], new CoordinateLocation(12), JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(fields)!,
        ReadOnlyFields: new Dictionary<string, string> { ["secret"] = "field-excluded" });

    /// <summary>
    /// Turns field and value pairs into the key-value pairs a FieldPatch takes; values may be null.
    /// </summary>
    private static FieldPatch Patch(params (string Field, string? Value)[] values) =>
        new(values.Select(value => new KeyValuePair<string, string?>(value.Field, value.Value)));

    [Fact]
    public async Task ItemReferencesAreWrittenAsTheRecordsTypo3Stores()
    {
        var (reads, page) = await ReadsAsync();
        var reference = $"ixrovik:entry/typo3-site/{page:D}";

        // The reader is Nobody, yet encoding succeeds, so no linked person is needed at this
        // stage.
        var (changes, rejected) = await Typo3FieldWrites.EncodeAsync(reads, MountReader.Nobody,
            Element("""{"header":"Old","bodytext":"","pages":"","link":""}"""),
            Patch(("header", "New"), ("bodytext", $"<p><a href=\"{reference}\">Team</a></p>"), ("pages", $"[\"{reference}\"]"),
                ("link", $"{{\"type\":\"entry\",\"reference\":\"{reference}\",\"window\":\"_blank\"}}")),
            CancellationToken.None);

        Assert.Null(rejected);
        var after = changes!.ToDictionary(change => change.Field, change => change.After!.GetValue<string>());
        Assert.Equal("New", after["header"]);
        Assert.Equal("<p><a href=\"t3://page?uid=12\">Team</a></p>", after["bodytext"]);
        Assert.Equal("12", after["pages"]);
        Assert.Equal("t3://page?uid=12 _blank", after["link"]);
        Assert.Equal("Old", changes!.Single(change => change.Field == "header").Before!.GetValue<string>());
    }

    /// <summary>
    /// A field absent from the schema and rich text with an event handler are validation errors.
    /// The read-only secret field is an authorization error, and a page reference to an id
    /// ReadsAsync never bound is a validation error. Each time the valid header change is dropped
    /// as well, and only the bad field is named.
    /// </summary>
    [Theory]
    [InlineData("nosuch", "x", MutationOutcome.RejectionKind.Validation)]
    [InlineData("secret", "x", MutationOutcome.RejectionKind.Authorization)]
    [InlineData("bodytext", "<p onclick=\"x()\">Hi</p>", MutationOutcome.RejectionKind.Validation)]
    [InlineData("pages", "[\"ixrovik:entry/typo3-site/00000000-0000-4000-8000-000000000001\"]", MutationOutcome.RejectionKind.Validation)]
    public async Task AFieldThatCannotBeWrittenRefusesTheWholeSave(string field, string value, MutationOutcome.RejectionKind kind)
    {
        var (reads, _) = await ReadsAsync();

        var (changes, rejected) = await Typo3FieldWrites.EncodeAsync(reads, MountReader.Nobody,
            Element("""{"header":"Old"}"""), Patch(("header", "Fine"), (field, value)), CancellationToken.None);

        Assert.Null(changes);
        Assert.Equal(kind, rejected!.Kind);
        Assert.Equal(field, Assert.Single(rejected.Details).Field);
    }

    [Fact]
    public void ScriptInRichTextOrALinkIsNamed()
    {
        // A rich-text definition; the with expression turns it into a link field that differs only
        // in name and kind.
        var richText = new Typo3FieldDefinition("bodytext", "tt_content", Field("text"), Ixrovik.Content.ContentFieldKind.RichText, null, Guid.NewGuid(), 0, null, 0);
        var link = richText with { Name = "link", Kind = Ixrovik.Content.ContentFieldKind.Link };

        // The result is a phrase naming what was found, or null when the value holds nothing
        // executable.
        Assert.Equal("a script", Typo3FieldWrites.ExecutableIn(richText, JsonValue.Create("<script>x()</script>")));
        Assert.Equal("a javascript: link", Typo3FieldWrites.ExecutableIn(link, JsonValue.Create("javascript:alert(1)")));
        Assert.Null(Typo3FieldWrites.ExecutableIn(richText, JsonValue.Create("<p>Hi</p>")));
    }
}
