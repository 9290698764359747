using System.Text;
using System.Text.Json;
using Ixrovik.Umbraco.Codecs.RichText;
using Xunit;

namespace Ixrovik.Tests.Umbraco;

public class UmbracoRichTextTests
{
    private const string Store = "umbraco-test";

    private static JsonElement Stored(string markup) =>
        JsonSerializer.SerializeToElement(new { markup, blocks = (object?)null });

    [Fact]
    public void StoredImageReadsAsAPlaceholderAndWritesBackByteForByte()
    {
        const string markup = "<p>a <img src=\"/media/x.jpg\" alt=\"red\" data-udi=\"umb://media/4a1b2c3d4e5f40718293a4b5c6d7e8f9\"> b</p>";
        var read = UmbracoRichTextCodec.Read(Stored(markup), Store);

        Assert.True(read.IsCovered, read.Refusal);
        Assert.Contains("data-ixrovik-embed=\"image\"", read.Canonical);

        var write = UmbracoRichTextCodec.Write(read.Canonical!, Store, Stored(markup));
        Assert.True(write.IsWritable, write.Refusal);
        Assert.Equal(markup, write.Value!["markup"]!.GetValue<string>());
    }

    [Fact]
    public void PlaceholderWithAPayloadThatDoesNotReadBackIsForged()
    {
        var write = UmbracoRichTextCodec.Write(
            "<p>a <span data-ixrovik-embed=\"image\" data-ixrovik-node=\"%%%\"></span></p>", Store);

        Assert.Equal(UmbracoRichTextRefusalKind.ForgedPlaceholder, write.RefusalKind);
    }

    [Fact]
    public void PlaceholderWithAForeignAttributeIsForged()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("<img src=\"x\">"));
        var write = UmbracoRichTextCodec.Write(
            $"<p><span data-ixrovik-embed=\"image\" class=\"x\" data-ixrovik-node=\"{payload}\"></span></p>", Store);

        Assert.Equal(UmbracoRichTextRefusalKind.ForgedPlaceholder, write.RefusalKind);
    }

    [Theory]
    [InlineData("javascript:alert(1)")]
    [InlineData(" &#106;avascript:alert(1)")]
    [InlineData("java\tscript:alert(1)")]
    public void ScriptAddressInALinkIsRefused(string href)
    {
        var write = UmbracoRichTextCodec.Write($"<p><a href=\"{href}\">x</a></p>", Store);

        Assert.Equal(UmbracoRichTextRefusalKind.ExecutableContent, write.RefusalKind);
    }
}
