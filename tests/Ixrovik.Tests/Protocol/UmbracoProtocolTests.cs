/*
 * Checks revision ids written by IxrovikRevisionIds.Of and read back by TryRead, and how the
 * documents and status answers bind from web-style JSON. An id is the revision, a colon, then the
 * first twelve lowercase hash characters.
 */
using System.Text.Json;
using Ixrovik.Umbraco.Protocol;
using Xunit;

namespace Ixrovik.Tests.Protocol;

public class UmbracoProtocolTests
{
    /// <summary>
    /// Web defaults bind camelCase JSON names to the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void RevisionIdKeepsTwelveHashCharactersAndReadsBack()
    {
        var id = IxrovikRevisionIds.Of(7, "abcdef0123456789");

        // Of keeps only the first twelve characters of the hash, so "abcdef0123456789" becomes
        // "abcdef012345".
        Assert.Equal("7:abcdef012345", id);
        Assert.True(IxrovikRevisionIds.TryRead(id, out var revision, out var prefix));
        Assert.Equal(7, revision);
        Assert.Equal("abcdef012345", prefix);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0:abc")]
    [InlineData("+7:abc")]
    [InlineData("7:")]
    [InlineData("7:ABC")]
    [InlineData("7:abcdef0123456")]
    [InlineData("7:abc:def")]
    public void RevisionIdRefusesWhatOfNeverWrites(string? id)
    {
        // On refusal both outputs are reset to revision 0 and an empty prefix, never null. The
        // refused cases are a null id, revision 0, a leading sign, an empty or upper-case prefix,
        // thirteen characters and a third part.
        Assert.False(IxrovikRevisionIds.TryRead(id, out var revision, out var prefix));
        Assert.Equal(0, revision);
        Assert.Equal("", prefix);
    }

    [Fact]
    public void RevisionIdRefusesUpperCaseHashAndRevisionZero()
    {
        // Of refuses to write what TryRead would refuse: an upper-case hash throws
        // ArgumentException and revision 0 is out of range.
        Assert.Throws<ArgumentException>(() => IxrovikRevisionIds.Of(3, "ABCDEF"));
        Assert.Throws<ArgumentOutOfRangeException>(() => IxrovikRevisionIds.Of(0, "abc"));
    }

    [Fact]
    public void DocumentsAnswerBindsParentAncestorsAndTemplate()
    {
        var parent = Guid.NewGuid();
        var json = $$"""
            {"items":[{"id":"{{Guid.NewGuid()}}","revision":4,"contentHash":"c","stateHash":"s",
              "documentType":{"id":"{{Guid.NewGuid()}}","alias":"page"},"isTrashed":false,
              "parent":{"id":"{{parent}}"},"ancestors":[{"id":"{{parent}}"}],"template":null,
              "values":[],"variants":[]}],
             "refused":[],"missing":[]}
            """;

        var answer = JsonSerializer.Deserialize<IxrovikDocumentsResponse>(json, Web)!;

        var document = Assert.Single(answer.Items);
        Assert.Equal(parent, document.Parent!.Id);
        Assert.Equal(parent, Assert.Single(document.Ancestors).Id);
        // An explicit null template binds to null, while parent and ancestors bind through their
        // id members.
        Assert.Null(document.Template);
    }

    [Fact]
    public void StatusReadsJournalReadinessAndKeepsUnknownMembers()
    {
        const string json = """
            {"package":"p","journal":{"ok":true,"state":"ok","form":"f","database":"d",
              "schema":{"plan":"x","state":"ok","expected":"1","upToDate":true,"tables":true},
              "outbox":{"pending":0}},
             "newerField":42}
            """;

        var status = JsonSerializer.Deserialize<IxrovikStatus>(json, Web)!;

        Assert.True(status.JournalReady);
        Assert.NotNull(status.Journal.Outbox);
        // A member with no matching property, such as newerField, is kept in Other as a JSON
        // element.
        Assert.Equal(42, status.Other!["newerField"].GetInt32());
        // With no journal object at all, JournalReady is false rather than throwing.
        Assert.False(JsonSerializer.Deserialize<IxrovikStatus>("""{"package":"p"}""", Web)!.JournalReady);
    }
}
