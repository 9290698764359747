/*
 * Checks that ContentfulContentMapping.Normalize trims and deduplicates a mapping's names, and
 * that the mapping survives a ToJson/FromJson round trip. It also checks that ApplyTo overwrites
 * only the options the mapping sets. The second test covers null input and the ArgumentException
 * thrown for names that are not valid ids.
 */
using Ixrovik.Contentful;
using Ixrovik.Contentful.Server.Mounts;
using Xunit;

namespace Ixrovik.Tests.Modules;

public class ContentfulContentMappingTests
{
    [Fact]
    public void AMappingIsNormalisedStoredAndAppliedOverTheDefaults()
    {
        // Normalize trims " urlSlug " and "  Site  ", drops the blank and the repeated home type,
        // and turns the empty NameFields list into null. The null-forgiving operator is there
        // because Normalize returns null for null input.
        var mapping = ContentfulContentMapping.Normalize(new ContentfulContentMapping
        {
            SlugField = " urlSlug ",
            HomeTypes = ["homePage", " ", "homePage", "landing-page"],
            NameFields = [],
            RootName = "  Site  ",
            SingleSlots = ["page.hero"],
        })!;

        Assert.Equal("urlSlug", mapping.SlugField);
        Assert.Equal(["homePage", "landing-page"], mapping.HomeTypes);
        Assert.Null(mapping.NameFields);
        Assert.Equal("Site", mapping.RootName);

        var read = ContentfulContentMapping.FromJson(mapping.ToJson())!;
        var options = new ContentfulOptions();
        read.ApplyTo(options);

        Assert.Equal("urlSlug", options.SlugField);
        Assert.Equal(["homePage", "landing-page"], options.HomeTypes);
        Assert.Equal(["page.hero"], options.SingleSlots);
        Assert.Equal("Site", options.RootName);
        // Members the mapping leaves out keep the deployment's values.
        Assert.Equal("parentPage", options.ParentField);
        Assert.Equal(new ContentfulOptions().NameFields, options.NameFields);
    }

    [Fact]
    public void NamesThatAreNoContentfulIdsAreRefused()
    {
        Assert.Null(ContentfulContentMapping.Normalize(null));
        // A field name with a space is refused. A single slot without a dot, such as "hero", is
        // also refused, while "page.hero" above passes.
        Assert.Throws<ArgumentException>(() => ContentfulContentMapping.Normalize(new ContentfulContentMapping { ParentField = "parent page" }));
        Assert.Throws<ArgumentException>(() => ContentfulContentMapping.Normalize(new ContentfulContentMapping { SingleSlots = ["hero"] }));
    }
}
