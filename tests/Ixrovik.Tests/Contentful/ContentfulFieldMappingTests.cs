/*
 * Deserializes delivery content types and checks what the Contentful mapping derives from them.
 * ContentfulLookupSources turns a field's link type and linkContentType rule into a lookup source
 * string. Each validation names the rule kinds it carries. TryParse refuses source strings outside
 * the grammar. ContentfulRawFields answers values by field and locale.
 */
using System.Text.Json;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Contracts;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulFieldMappingTests
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The parent field's linkContentType list holds a leading space, a duplicate and an empty id,
    /// to show how the mapping cleans it.
    /// </summary>
    const string ArticleType = """
        {
          "sys": { "id": "article", "type": "ContentType" },
          "name": "Article",
          "displayField": "title",
          "fields": [
            { "id": "title", "name": "Title", "type": "Symbol", "localized": true, "required": true,
              "validations": [ { "regexp": { "pattern": "^[A-Z]" }, "message": "Capital first" }, { "size": { "max": 80 } } ] },
            { "id": "parent", "name": "Parent", "type": "Link", "linkType": "Entry",
              "validations": [ { "linkContentType": [ " news", "blog", "news", "" ] } ] },
            { "id": "gallery", "name": "Gallery", "type": "Array", "items": { "type": "Link", "linkType": "Asset" } },
            { "id": "related", "name": "Related", "type": "Array", "items": { "type": "Link", "linkType": "Entry" } },
            { "id": "legacy", "name": "Legacy", "type": "Text", "omitted": true, "disabled": true }
          ]
        }
        """;

    [Fact]
    public void ContentTypeFieldsMapToLookupSourcesFromTheirLinkValidations()
    {
        var type = JsonSerializer.Deserialize<CdaContentType>(ArticleType, Web)!;
        var byId = type.Fields.ToDictionary(field => field.Id);

        Assert.Equal("article", type.Sys.Id);
        Assert.Equal("title", type.DisplayField);
        Assert.True(byId["legacy"].Omitted && byId["legacy"].Disabled);
        // " news", "blog", "news", "" become "news,blog": values are trimmed, the duplicate and
        // the empty id are dropped, and first-seen order is kept.
        Assert.Equal("linkContentType:news,blog", ContentfulLookupSources.Of(byId["parent"]));
        // An array of asset links with no rule maps to any asset, and an array of entry links
        // (next line) maps to any entry.
        Assert.Equal(ContentfulLookupSources.AnyAsset, ContentfulLookupSources.Of(byId["gallery"]));
        Assert.Equal(ContentfulLookupSources.AnyEntry, ContentfulLookupSources.Of(byId["related"]));
        // A plain Symbol field is not a link, so it has no lookup source.
        Assert.Null(ContentfulLookupSources.Of(byId["title"]));
    }

    [Fact]
    public void ValidationKindsNameEveryRuleAFieldCarries()
    {
        var type = JsonSerializer.Deserialize<CdaContentType>(ArticleType, Web)!;
        var title = type.Fields[0];

        // Kinds names each rule in declaration order. The "message" property sits beside regexp
        // but is not a kind.
        Assert.Equal(["regexp", "size"], title.Validations!.SelectMany(validation => validation.Kinds));
        Assert.Equal("^[A-Z]", title.Validations![0].Regexp!.Pattern);
        Assert.Equal(["linkContentType"], type.Fields[1].Validations!.SelectMany(validation => validation.Kinds));
    }

    /// <summary>
    /// Refused sources: an id list that is empty once trimmed, a lowercase "linktype", a leading
    /// space, and an empty string.
    /// </summary>
    [Theory]
    [InlineData("linkContentType:, ")]
    [InlineData("linktype:entry")]
    [InlineData(" linkType:Entry")]
    [InlineData("")]
    public void LookupSourcesOutsideTheGrammarAreRefused(string source)
    {
        Assert.False(ContentfulLookupSources.TryParse(source, out _));
    }

    [Fact]
    public void RawFieldsAnswerOneFieldPerLocaleAndNothingForAnAbsentLocale()
    {
        var fields = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(
            """{ "title": { "en-US": "Hello", "de-DE": "Hallo" }, "parent": { "en-US": { "sys": { "type": "Link", "linkType": "Entry", "id": "home" } } } }""")!;
        // From wraps a field → locale → value map. Lookups miss, rather than throw, on an absent
        // field or locale.
        var raw = ContentfulRawFields.From(fields);

        Assert.True(raw.TryGetValue("title", "de-DE", out var german));
        Assert.Equal("Hallo", german.GetString());
        Assert.False(raw.TryGetValue("title", "fr-FR", out _));
        Assert.False(raw.TryGetValue("missing", "en-US", out _));
        // LocalesOf keeps the order in which the JSON gave the locales.
        Assert.Equal(["en-US", "de-DE"], raw.LocalesOf("title"));
        // ToJsonObject rebuilds the nested link under its field and locale.
        Assert.Equal("home", raw.ToJsonObject()["parent"]!["en-US"]!["sys"]!["id"]!.GetValue<string>());
    }
}
