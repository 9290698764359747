/*
 * Covers the asset side of the Contentful mapping. It checks how a MIME type or file extension
 * picks an asset type key, and which media roles such a key plays. It checks which restore state a
 * delete backup can prove from an entry's sys versions. It also reads the CMA answers these rest
 * on: editor interfaces, snapshot pages and read refusals. Each test calls static members
 * directly, and none shares state with another.
 */
using System.Net;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// How assets are typed and what a delete's backup keeps of an entry's publication, with the CMA answers
/// both rest on (editor interfaces, snapshot pages, read refusals).
/// </summary>
public class ContentfulMediaAndCaptureTests
{
    [Fact]
    public void AssetsAreTypedByTheirDecidingMimeType()
    {
        // "image/png" decides the key. The next line shows that the record's MIME type wins over a
        // conflicting "pdf" extension.
        Assert.Equal("asset:image", ContentfulMediaRoles.AssetTypeKeyOf("image/png"));
        // The record's own type wins; the extension stands in only when it names none.
        Assert.Equal("asset:image", ContentfulMediaRoles.AssetTypeKeyOf("image/jpeg", "pdf"));
        // The extension is accepted with a leading dot. With neither a type nor an extension the
        // asset is a plain attachment.
        Assert.Equal("asset:pdfdocument", ContentfulMediaRoles.AssetTypeKeyOf(null, ".pdf"));
        Assert.Equal("asset:attachment", ContentfulMediaRoles.AssetTypeKeyOf(null, null));
        Assert.Equal("Image", ContentfulMediaRoles.AssetTypeNameOf("asset:image"));
    }

    /// <summary>
    /// A video key plays both the Video and File roles, while an image key does not play File. A
    /// key with the prefix but an unknown category is not an asset key.
    /// </summary>
    [Theory]
    [InlineData("asset:video", ContentWellKnownType.Video, true, true)]
    [InlineData("asset:video", ContentWellKnownType.File, true, true)]
    [InlineData("asset:image", ContentWellKnownType.File, true, false)]
    [InlineData("image", ContentWellKnownType.Image, false, false)]
    [InlineData("asset:unknown", ContentWellKnownType.File, false, false)]
    public void OnlyAssetKeysPlayMediaRoles(string typeKey, ContentWellKnownType role, bool isAssetKey, bool plays)
    {
        // A content type id can hold no colon, so a bare category name is never an asset key.
        Assert.Equal(isAssetKey, ContentfulMediaRoles.IsAssetTypeKey(typeKey));
        Assert.Equal(plays, ContentfulMediaRoles.Plays(typeKey, role));
    }

    /// <summary>
    /// The rows are Draft (never published), Published (version 5 is the published 4 plus one),
    /// Archived (archived at 6), and DraftOnly (version 9 has moved well past the published 4).
    /// </summary>
    [Theory]
    [InlineData(4, null, null, ContentfulRestoreState.Draft)]
    [InlineData(5, 4, null, ContentfulRestoreState.Published)]
    [InlineData(7, null, 6, ContentfulRestoreState.Archived)]
    [InlineData(9, 4, null, ContentfulRestoreState.DraftOnly)]
    public async Task DeleteBackupsCaptureThePublicationTheyCanProve(int version, int? published, int? archived,
        ContentfulRestoreState expected)
    {
        // Only the sys state's current, published and archived versions vary, and the document
        // itself is left empty.
        var entry = new CmaEntry(version, new JsonObject())
        {
            SysState = new CmaSysState(version, published, ArchivedVersion: archived),
        };

        // Without a gateway that reads published entries, a changed entry's published state cannot be
        // proven, so it is kept as a draft only and says why.
        var capture = await ContentfulPublishedCapture.CaptureAsync(null, "e1", "page", entry,
            new CmaCallContext(Ixrovik.Content.ActingSubject.Unknown), CancellationToken.None);

        Assert.Equal(expected, capture.State);
        // Only DraftOnly carries a reason, since the other states are fully proven from the
        // versions.
        Assert.Equal(expected == ContentfulRestoreState.DraftOnly, capture.IncompleteReason is not null);
        // Whatever Spelling writes for a state, Parse reads back as the same state.
        Assert.Equal(expected, ContentfulPublishedCapture.Parse(ContentfulPublishedCapture.Spelling(expected)));
    }

    [Fact]
    public void UnknownRestoreStateNamesAreNotRead()
    {
        // The capitalized "Published" is not a spelling Parse reads, and "restored" names no
        // state.
        Assert.Null(ContentfulPublishedCapture.Parse("Published"));
        Assert.Null(ContentfulPublishedCapture.Parse("restored"));
    }

    [Fact]
    public void EditorInterfacesGiveHelpTextAndSectionsByField()
    {
        // The title control has help text. The body's help text is only spaces, and the slug sits
        // inside the nested meta group under the nameless "seo" group.
        var document = JsonNode.Parse("""
            { "sys": { "id": "default", "type": "EditorInterface",
                       "contentType": { "sys": { "type": "Link", "linkType": "ContentType", "id": "page" } } },
              "controls": [ { "fieldId": "title", "widgetId": "singleLine", "settings": { "helpText": "Shown in the tab" } },
                            { "fieldId": "body", "settings": { "helpText": "  " } } ],
              "editorLayout": [ { "groupId": "content", "name": "Content", "items": [ { "fieldId": "title" }, { "fieldId": "body" } ] },
                                { "groupId": "seo", "name": "", "items": [ { "groupId": "meta", "items": [ { "fieldId": "slug" } ] } ] } ] }
            """)!.AsObject();

        var editor = CmaEditorInterface.FromDocument(document)!;

        Assert.Equal("page", editor.ContentTypeId);
        Assert.Equal("Shown in the tab", editor.HelpTextOf("title"));
        Assert.Null(editor.HelpTextOf("body"));
        // Body is item 1 in group 0, "Content".
        Assert.Equal(new CmaEditorInterface.FieldPlacement("Content", 0, 1), editor.PlacementOf("body"));
        // A nested field set belongs to its top-level group; a nameless group goes by its id.
        Assert.Equal(new CmaEditorInterface.FieldPlacement("seo", 1, 0), editor.PlacementOf("slug"));
        // A field missing from every layout group has no placement, and a document with no
        // contentType link gives no interface at all.
        Assert.Null(editor.PlacementOf("hero"));
        Assert.Null(CmaEditorInterface.FromDocument(JsonNode.Parse("""{ "sys": { "id": "x" } }""")!.AsObject()));
    }

    /// <summary>
    /// HasMore holds while skip plus count is below total: 0+3 against 3 is false, 0+3 against 4 is
    /// true, and 20+7 against 27 is false.
    /// </summary>
    [Theory]
    [InlineData(0, 3, 3, false)]
    [InlineData(0, 3, 4, true)]
    [InlineData(20, 7, 27, false)]
    public void SnapshotPagesHaveMoreWhileTheTotalIsNotReached(int skip, int count, long total, bool more)
    {
        var snapshots = Enumerable.Range(0, count)
            .Select(index => new CmaEntrySnapshot("s" + index, DateTimeOffset.UnixEpoch, null, new JsonObject(), null))
            .ToArray();

        Assert.Equal(more, new CmaEntrySnapshotPage(total, snapshots) { Skip = skip }.HasMore);
    }

    [Fact]
    public void ReadRefusalsCarryContentfulsReasonOrTheStatus()
    {
        var address = new Uri("https://api.contentful.com/spaces/s1/environments/master/entries?limit=5");

        // A JSON error body supplies the reason from "message" and the error id from sys.id.
        var refused = CmaReadRefusedException.FromBody(HttpStatusCode.BadRequest,
            """{ "sys": { "type": "Error", "id": "InvalidQuery" }, "message": "The query you sent was invalid." }""",
            address, "/spaces/s1/environments/master");
        // A body that is not JSON falls back to a reason built from the status number and name,
        // with no error id, while the status code itself is kept.
        var plain = CmaReadRefusedException.FromBody(HttpStatusCode.PaymentRequired, "<html/>", address, "/spaces/s1/environments/master");

        Assert.Equal(("The query you sent was invalid.", "InvalidQuery"), (refused.Reason, refused.ErrorId));
        Assert.Equal(("Contentful answered 402 PaymentRequired", null), (plain.Reason, plain.ErrorId));
        Assert.Equal(HttpStatusCode.PaymentRequired, plain.StatusCode);
    }
}
