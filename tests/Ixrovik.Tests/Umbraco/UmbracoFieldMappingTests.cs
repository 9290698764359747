using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Umbraco.Codecs;
using Xunit;

namespace Ixrovik.Tests.Umbraco;

public class UmbracoFieldMappingTests
{
    private static UmbracoFieldShape Of(string editor, string config = "{}")
    {
        var values = JsonDocument.Parse(config).RootElement;
        return UmbracoFieldKinds.Of(editor, key => values.TryGetProperty(key, out var value) ? value : null);
    }

    [Theory]
    [InlineData("Umbraco.TextBox", "{}", ContentFieldKind.Text)]
    [InlineData("Umbraco.TextArea", "{}", ContentFieldKind.MultilineText)]
    [InlineData("Umbraco.Decimal", "{}", ContentFieldKind.Number)]
    [InlineData("Umbraco.DateTime", """{"format":"YYYY-MM-DD"}""", ContentFieldKind.Date)]
    [InlineData("Umbraco.DateTime", """{"format":"YYYY-MM-DD HH:mm"}""", ContentFieldKind.DateTime)]
    [InlineData("Umbraco.MediaPicker3", """{"multiple":true}""", ContentFieldKind.ReferenceList)]
    [InlineData("Umbraco.MediaPicker3", "{}", ContentFieldKind.Attachment)]
    [InlineData("Umbraco.MultiNodeTreePicker", "{}", ContentFieldKind.ReferenceList)]
    [InlineData("Umbraco.Tags", "{}", ContentFieldKind.TextList)]
    public void EditorsMapToTheCoresFieldKinds(string editor, string config, ContentFieldKind expected)
    {
        var shape = Of(editor, config);
        Assert.Equal(UmbracoFieldRole.Field, shape.Role);
        Assert.Equal(expected, shape.Kind);
    }

    [Fact]
    public void BlockEditorsAreLayoutsAndUncoveredEditorsAreReadOnly()
    {
        Assert.Equal((UmbracoFieldRole.Composition, ContentFieldKind.Layout), (Of("Umbraco.BlockGrid").Role, Of("Umbraco.BlockGrid").Kind));

        var cropper = Of("Umbraco.ImageCropper");
        Assert.Equal(UmbracoFieldRole.ReadOnly, cropper.Role);
        Assert.Equal(ContentFieldKind.Unknown, cropper.Kind);
        Assert.False(string.IsNullOrEmpty(cropper.ReadOnlyReason));
    }
}
