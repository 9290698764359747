using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Contracts;
using Xunit;

namespace Ixrovik.Tests.Umbraco;

public class UmbracoValueCodecTests
{
    private const string Store = "umbraco:site";
    private static readonly Guid Page = new("7a1c2f3e-0000-4000-8000-000000000001");
    private static readonly Guid Image = new("7a1c2f3e-0000-4000-8000-000000000002");

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    private static UmbracoFieldShape Of(string editor, string config = "{}")
    {
        var values = Json(config);
        return UmbracoFieldKinds.Of(editor, key => values.TryGetProperty(key, out var value) ? value : null);
    }

    [Fact]
    public void PickersReadAsReferencesOfTheStoreAndWriteBackTheirKeys()
    {
        var picker = Of("Umbraco.ContentPicker");
        var read = UmbracoValueCodec.Read(picker, Json($"\"umb://document/{Page:N}\""), Store);
        Assert.Equal(new ContentReferenceValue(Store, Page.ToString("D")).Format(), read.Canonical);

        var written = UmbracoValueCodec.Write(picker, read.Canonical, Store, null, _ => null);
        Assert.True(written.IsWritable);
        Assert.Equal(Page.ToString("D"), written.Value!.GetValue<string>());
    }

    [Fact]
    public void ValuesTheEditorDoesNotTakeAreRefused()
    {
        // a reference into another store is not a value of this one.
        var foreign = new ContentReferenceValue("contentful:space", Page.ToString("D")).Format();
        Assert.False(UmbracoValueCodec.Write(Of("Umbraco.ContentPicker"), foreign, Store, null, _ => null).IsWritable);

        // a radio list takes only its own items.
        var radio = Of("Umbraco.RadioButtonList", """{"items":["red","blue"]}""");
        Assert.False(UmbracoValueCodec.Write(radio, "green", Store, null, _ => null).IsWritable);
        Assert.True(UmbracoValueCodec.Write(radio, "blue", Store, null, _ => null).IsWritable);

        // a stored value that is not the kind's form reads as refused, not guessed.
        Assert.False(UmbracoValueCodec.Read(Of("Umbraco.Integer"), Json("\"twelve\""), Store).IsCovered);
    }

    [Fact]
    public void AMediaPickKeepsTheEntryThePageAlreadyHoldsAndMintsOnlyNewOnes()
    {
        var picker = Of("Umbraco.MediaPicker3");
        var stored = Json($$"""[{"key":"11111111-1111-4111-8111-111111111111","mediaKey":"{{Image:D}}","mediaTypeAlias":"Image","crops":[{"alias":"wide"}]}]""");
        var file = new ContentReferenceValue(Store, Image.ToString("D"), ContentReferenceKind.Asset).Format();

        var kept = UmbracoValueCodec.Write(picker, file, Store, stored, _ => null);
        Assert.Equal("11111111-1111-4111-8111-111111111111", kept.Value![0]!["key"]!.GetValue<string>());

        // a medium the site cannot type is refused rather than stored unplaceable.
        var other = new ContentReferenceValue(Store, Page.ToString("D"), ContentReferenceKind.Asset).Format();
        Assert.False(UmbracoValueCodec.Write(picker, other, Store, stored, _ => null).IsWritable);
        Assert.Equal("Image", UmbracoValueCodec.Write(picker, other, Store, stored, _ => "Image").Value![0]!["mediaTypeAlias"]!.GetValue<string>());
    }

    [Fact]
    public void ASchedulePayloadReadsBackWhatItWrote()
    {
        var at = new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc);
        var payload = UmbracoSchedulePayload.TryRead(UmbracoSchedulePayload.ForCancellation(Page, "en-US", PublicationScheduleAction.Unpublish, at));

        Assert.NotNull(payload);
        Assert.Equal((false, Page, "en-US", PublicationScheduleAction.Unpublish, at), (payload!.IsBooking, payload.Document, payload.Culture, payload.Action, payload.At));
        Assert.Null(UmbracoSchedulePayload.TryRead("{\"umbs\":1}"));
    }
}
