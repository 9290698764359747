/*
 * Feeds model replies to ConversionAiParsing against an AiMappingContext that lists what is on
 * offer: target and source fields, languages per component, placeholders and children.
 * ParseMappingReply keeps field and child entries that refer only to offered names and records
 * each other entry in Rejected. ParseRewriteReply keeps only the asked keys, ShapeRewrite fits
 * text to a field type, and CleanInstructions tidies the instructions list.
 */
using System;
using System.Collections.Generic;
using Ixrovik.ComponentConversion;
using Xunit;

namespace Ixrovik.Tests.Operations;

/// <summary>
/// How the conversion window reads the model's replies: only what the payload offered is kept.
/// </summary>
public class ConversionAiParsingTests
{
    private static readonly Guid Title = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
    private static readonly Guid Body = Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7");
    private static readonly Guid Teaser = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    /// <summary>
    /// The context offers two target fields keyed by their "D" GUID, one source field "heading",
    /// and component c1 in en and de. It also offers placeholder "items", which allows only the
    /// Teaser type, and two children, of which only child-1 has the Teaser type.
    /// </summary>
    private static AiMappingContext Context()
    {
        var context = new AiMappingContext { DefaultComponent = "c1", DefaultLanguage = "en" };
        context.TargetFields[Title.ToString("D")] = "single-line text";
        context.TargetFields[Body.ToString("D")] = "rich text";
        context.SourceFields["heading"] = "single-line text";
        context.Slots["c1"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "en", "de" };
        context.Placeholders["items"] = new HashSet<Guid> { Teaser };
        context.Children["child-1"] = Teaser;
        context.Children["child-2"] = Guid.NewGuid();
        return context;
    }

    [Fact]
    public void AMappingReplyKeepsOfferedFieldsAndValues()
    {
        // The reply is wrapped in a json code fence, which the parser must get past. Body's uses
        // list names an unknown "nope", and its values carry the unoffered language "fr" and the
        // unoffered component "c9".
        string reply = "```json\n{\"fields\":[" +
            "{\"target\":\"" + Title + "\",\"mode\":\"copy\",\"source\":\"heading\",\"reason\":\"same text\"}," +
            "{\"target\":\"" + Body + "\",\"mode\":\"generate\",\"uses\":[\"heading\",\"nope\"],\"values\":{\"c1\":{\"en\":\"<p>Hi</p>\",\"fr\":\"Salut\"},\"c9\":{\"en\":\"x\"}}}]}\n```";

        var parsed = ConversionAiParsing.ParseMappingReply(reply, Context());

        // Unknown uses, languages and components inside a field are dropped without rejecting the
        // field, so Rejected stays empty.
        Assert.Empty(parsed.Rejected);
        Assert.Equal(2, parsed.Fields.Count);
        Assert.Equal("heading", parsed.Fields[0].SourceKey);
        Assert.Equal(new[] { "heading" }, parsed.Fields[1].Uses);
        var values = Assert.Single(parsed.Fields[1].Values);
        Assert.Equal("c1", values.Key);
        // Of all the values, only c1/en survives.
        Assert.Equal("<p>Hi</p>", Assert.Single(values.Value).Value);
    }

    [Fact]
    public void EntriesNamingWhatThePayloadDidNotOfferAreRejected()
    {
        // This reply has five entries that should be rejected: an unknown target, an unknown
        // source, the mode "guess", child-2 whose type "items" does not allow, and child-3, which
        // is not an offered child.
        string reply = "{\"fields\":[" +
            "{\"target\":\"" + Guid.NewGuid() + "\",\"mode\":\"copy\",\"source\":\"heading\"}," +
            "{\"target\":\"" + Title + "\",\"mode\":\"copy\",\"source\":\"missing\"}," +
            "{\"target\":\"" + Title + "\",\"mode\":\"guess\"}]," +
            "\"children\":[{\"componentId\":\"child-1\",\"action\":\"move\",\"placeholder\":\"items\"}," +
            "{\"componentId\":\"child-2\",\"action\":\"move\",\"placeholder\":\"items\"}," +
            "{\"componentId\":\"child-3\",\"action\":\"remove\"}]}";

        var parsed = ConversionAiParsing.ParseMappingReply(reply, Context());

        Assert.Empty(parsed.Fields);
        var child = Assert.Single(parsed.Children);
        Assert.Equal("child-1", child.ComponentId);
        Assert.Equal(5, parsed.Rejected.Count);
    }

    [Fact]
    public void AReplyThatIsNoJsonGivesNothing()
    {
        // Plain text gives one rejection and no fields. A truncated rewrite reply gives an empty
        // result instead of throwing.
        Assert.Single(ConversionAiParsing.ParseMappingReply("Sorry, I cannot help.", Context()).Rejected);
        Assert.Empty(ConversionAiParsing.ParseRewriteReply("{\"values\":", new[] { "a" }));
    }

    [Fact]
    public void ARewriteReplyKeepsTheAskedKeysOnly()
    {
        // Key matching ignores case, so "A" matches "a". "b" was not asked for and "c" holds a
        // number, so only one value remains.
        var values = ConversionAiParsing.ParseRewriteReply("{\"values\":{\"A\":\"one\",\"b\":\"two\",\"c\":3}}", new[] { "a", "c" });

        Assert.Equal("one", Assert.Single(values).Value);
    }

    [Theory]
    [InlineData("<p>Line one</p><p>Line two</p>", "single-line text", "Line one Line two")]
    [InlineData("<p>Line one</p><p>Line two</p>", "multi-line text", "Line one\nLine two")]
    [InlineData("First\n\nSecond", "rich text", "<p>First</p><p>Second</p>")]
    [InlineData(" <p>Kept</p> ", "rich text", "<p>Kept</p>")]
    [InlineData(null, "rich text", "")]
    public void RewrittenTextIsShapedForTheTargetField(string text, string type, string expected)
    {
        // Single-line text joins paragraphs with a space and multi-line text with a newline. Rich
        // text wraps blank-line-separated blocks in p tags and is trimmed. Null becomes the empty
        // string.
        Assert.Equal(expected, ConversionAiParsing.ShapeRewrite(text, type));
    }

    [Fact]
    public void InstructionsAreTrimmedAndBlankOnesDropped()
    {
        // Entries are trimmed, empty and null ones are dropped, and order is kept; a null list
        // gives an empty result.
        Assert.Equal(new[] { "shorter", "formal" }, ConversionAiParsing.CleanInstructions(new[] { " shorter ", "", null, "formal" }));
        Assert.Empty(ConversionAiParsing.CleanInstructions(null));
    }
}
