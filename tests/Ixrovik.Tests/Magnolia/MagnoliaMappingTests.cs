/*
 * Tests for the pure mapping helpers of the Magnolia integration. MagnoliaSchema maps a field name
 * to the property for a locale and decides which node types count as owned blocks.
 * MagnoliaReplayPayload round-trips a save payload and refuses one of another version or kind.
 * ConnectorPaths builds version paths and checks version names. MagnoliaFileNode and
 * MagnoliaLinkScope build upload nodes and link scopes and reject invalid input.
 */
using Ixrovik.Magnolia;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;
using Ixrovik.Magnolia.Writes;
using Xunit;

namespace Ixrovik.Tests.Magnolia;

public class MagnoliaMappingTests
{
    /// <summary>
    /// Builds a schema for site "travel" with "en" as default and the given locales; every other
    /// part of the schema is empty.
    /// </summary>
    static MagnoliaSchema Schema(params SchemaLocale[] locales) => new(new ConnectorSchema(
        [], new SchemaSite("travel", locales, "en", true), [], [], new Dictionary<string, string>(), [], [], [], null!));

    [Fact]
    public void Localized_fields_are_stored_under_the_locale_suffix_the_instance_states()
    {
        // "en" is the default and maps to the bare name, "de" uses its stated "_de" suffix, and
        // "fr" is stated with an empty suffix.
        var schema = Schema(new SchemaLocale("en", ""), new SchemaLocale("de", "_de"), new SchemaLocale("fr", ""));

        Assert.Equal("title", schema.PropertyOf("title", localized: true, "en"));
        Assert.Equal("title_de", schema.PropertyOf("title", localized: true, "de"));
        // A locale stated without a suffix takes "_" and its code.
        Assert.Equal("title_fr", schema.PropertyOf("title", localized: true, "fr"));
        // An unlocalized field keeps one property whatever the locale.
        Assert.Equal("title", schema.PropertyOf("title", localized: false, "de"));
        // With no rule stated, a page's areas, components and content nodes are its owned blocks.
        Assert.True(schema.IsOwned("mgnl:component"));
        // With no rule stated, a page node is not one of its own owned blocks.
        Assert.False(schema.IsOwned("mgnl:page"));
    }

    [Fact]
    public void A_save_payload_reads_back_and_a_foreign_one_is_refused()
    {
        var node = NodeAddress.Of("website", Guid.Parse("0b7c5a52-8cf0-4c1c-a6a3-5a0f3f0e1d11"));
        var change = new MagnoliaPropertyChange("title", Guid.NewGuid(), "en", "title",
            PropertyWrite.Single("String", "Old"), PropertyWrite.Single("String", "New"));

        // Of builds the payload, Format turns it into text, and TryRead parses it back with the
        // node and the before and after values intact.
        var read = MagnoliaReplayPayload.TryRead(MagnoliaReplayPayload.Of(node, "en", [change]).Format());

        Assert.NotNull(read);
        Assert.Equal(node, read.Node);
        Assert.Equal("Old", Assert.Single(read.Changes).Before!.Value);
        // Version 2, a different kind, and non-JSON text all read as null instead of throwing.
        Assert.Null(MagnoliaReplayPayload.TryRead("""{"Version":2,"Kind":"magnolia-fields-saved","Node":{"Workspace":"website","Uuid":"0b7c5a52-8cf0-4c1c-a6a3-5a0f3f0e1d11"},"Locale":"en","Changes":[]}"""));
        Assert.Null(MagnoliaReplayPayload.TryRead("""{"Version":1,"Kind":"magnolia-part-made"}"""));
        Assert.Null(MagnoliaReplayPayload.TryRead("not json"));
    }

    [Fact]
    public void Connector_paths_refuse_what_is_no_version_name()
    {
        Assert.Equal("nodes/website/u-1/versions/1-2", ConnectorPaths.Version("website", "u-1", "1-2"));
        // "draft" is accepted as a version name, while "1.0", a relative path and an empty string
        // are not.
        Assert.True(ConnectorPaths.IsVersionId("draft"));
        Assert.False(ConnectorPaths.IsVersionId("1.0"));
        Assert.False(ConnectorPaths.IsVersionId("../x"));
        Assert.False(ConnectorPaths.IsVersionId(""));
        // A name containing a slash makes Version throw instead of building a path.
        Assert.Throws<ArgumentException>(() => ConnectorPaths.Version("website", "u-1", "a/b"));
    }

    [Fact]
    public void Upload_fields_name_their_file_node_and_refuse_reserved_names()
    {
        // A field that names no file node has no upload node.
        Assert.Null(MagnoliaFileNode.Of(new SchemaField("file", "attachment", false, false, false)));
        var declared = MagnoliaFileNode.Of(new SchemaField("file", "attachment", false, false, false, FileNode: "upload"));
        // A declared file node gets the default node type.
        Assert.Equal(new MagnoliaFileNode("upload", MagnoliaFileNode.DefaultType), declared);
        Assert.True(declared!.Writable);
        // "jcr:content" is a reserved name, so a file node with that name is not writable.
        Assert.False(new MagnoliaFileNode("jcr:content", "mgnl:resource").Writable);
    }

    [Fact]
    public void A_link_scope_needs_an_installation()
    {
        var installation = Guid.Parse("5e0b6a0e-3c57-4c55-9a6e-8f6d2f3a8c01");
        // The scope is "installation:" followed by the id in its D format; an empty Guid throws.
        Assert.Equal("installation:5e0b6a0e-3c57-4c55-9a6e-8f6d2f3a8c01", MagnoliaLinkScope.Of(installation));
        Assert.Throws<ArgumentException>(() => MagnoliaLinkScope.Of(Guid.Empty));
    }
}
