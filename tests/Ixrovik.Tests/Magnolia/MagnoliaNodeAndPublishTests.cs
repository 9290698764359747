using System.Net;
using System.Text.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Providers;
using RefusalAnswer = Ixrovik.Typo3.Protocol.Answers.RefusalAnswer;
using Xunit;

namespace Ixrovik.Tests.Magnolia;

public class MagnoliaNodeAndPublishTests
{
    static MagnoliaSchema Schema() => new(new ConnectorSchema(
        [], new SchemaSite("travel", [new SchemaLocale("en", "")], "en", true), [], [], new Dictionary<string, string>(), [], [], [], null!));

    [Fact]
    public void Node_kinds_take_the_fixed_types_first_then_the_workspace()
    {
        var schema = Schema();

        // The schema holds components as owned blocks, yet the fixed type still names the kind.
        Assert.True(schema.IsOwned("mgnl:component"));
        Assert.Equal(MagnoliaNodeKind.Component, MagnoliaNode.KindOf("mgnl:component", "website", schema));
        Assert.Equal(MagnoliaNodeKind.Page, MagnoliaNode.KindOf("mgnl:page", "website", schema));
        // An unknown type is a page's owned block in the website and an app's entry elsewhere.
        Assert.Equal(MagnoliaNodeKind.Owned, MagnoliaNode.KindOf("travel:tour", "website", schema));
        Assert.Equal(MagnoliaNodeKind.Entry, MagnoliaNode.KindOf("travel:tour", "tours", schema));
        Assert.False(MagnoliaNode.IsTreeChild("mgnl:component", "website", schema));
        Assert.True(MagnoliaNode.IsTreeChild("travel:tour", "tours", schema));

        Assert.Equal("/", MagnoliaNode.ParentPathOf("/a"));
        Assert.Equal(["/a/b", "/a"], MagnoliaNode.AncestorPathsOf("/a/b/c").ToArray());
    }

    [Fact]
    public void Asset_variants_follow_the_media_type_and_file_names()
    {
        Assert.Equal(MagnoliaAssetTypes.ImageKey, MagnoliaAssetTypes.KeyOf("Image/PNG; q=1"));
        Assert.Equal(MagnoliaAssetTypes.VideoKey, MagnoliaAssetTypes.KeyOf("video/mp4"));
        // A group with no type after the slash, or no media type at all, is a plain file.
        Assert.Equal(MagnoliaAssetTypes.FileKey, MagnoliaAssetTypes.KeyOf("video/"));
        Assert.Equal(MagnoliaAssetTypes.FileKey, MagnoliaAssetTypes.KeyOf((string?)null));

        // A recorded type wins over the extension; with neither the bytes are octet-stream.
        Assert.Equal("text/plain", MagnoliaAssetTypes.MimeTypeOf(" text/plain ", "jpg"));
        Assert.Equal("application/octet-stream", MagnoliaAssetTypes.MimeTypeOf(null, null));

        Assert.Equal("gz", MagnoliaAssetTypes.ExtensionOfName("a.tar.gz"));
        Assert.Null(MagnoliaAssetTypes.ExtensionOfName(".env"));
        Assert.Null(MagnoliaAssetTypes.ExtensionOfName("file."));
    }

    [Fact]
    public void A_publish_denial_names_the_reasons_the_connector_gave()
    {
        using var body = JsonDocument.Parse("""{"refusal":"publish-denied","reasons":["app-access","quota"]}""");
        var refused = new ConnectorRefusedException(HttpStatusCode.Forbidden, "publish-denied", null, "publish",
            body.RootElement.Clone());

        var reasons = refused.BodyAs<RefusalAnswer>()?.Reasons;

        // Known reasons are put in words; one Magnolia names that is not known passes through.
        Assert.Equal(
            "Magnolia does not let your user publish this item: your Magnolia user may not open the app that publishes it; quota.",
            MagnoliaPublishing.RefusedBecause(reasons));
        Assert.Equal("Magnolia does not let your user publish this item.", MagnoliaPublishing.RefusedBecause(null));
    }

    [Fact]
    public void A_mount_declares_its_reads_beside_its_writes_and_none_twice()
    {
        // The capabilities refuse an operation declared twice, so this throws if two faces overlap.
        var capabilities = new StoreOperationCapabilities("magnolia", new ContentCapabilitySet(true, []),
            MagnoliaEditableContent.Operations);

        Assert.True(capabilities.Supports(ContentOperation.ReadMedia));
        Assert.True(capabilities.Supports(ContentOperation.ReadComposition));
        Assert.True(capabilities.Supports(ContentOperation.ReadPublishState));
        Assert.True(capabilities.Supports(ContentOperation.Save));
        // Magnolia declares no generic read.
        Assert.False(capabilities.Supports(ContentOperation.Read));
    }
}
