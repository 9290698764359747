/*
 * Checks item tag formatting and deduplication, and which queries count as a bare item id.
 */
using System;
using Ixrovik.AiSearch;
using Ixrovik.Search.Providers;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class SearchTagRuleTests
{
    [Fact]
    public void AnItemTagHasOneFormWhateverFormTheIdCameInAndFiltersDropBlanksAndRepeats()
    {
        var id = Guid.Parse("{0DE95AE4-41AB-4D01-9EB0-67441B7C2450}");
        Assert.Equal("0de95ae4-41ab-4d01-9eb0-67441b7c2450", EmbeddingTags.OfItem(id));
        // The N-form id yields the same tag as the first entry, so it is dropped along with the
        // blanks. First occurrences keep their order.
        Assert.Equal(new[] { EmbeddingTags.OfItem(id), "page" }, EmbeddingTags.Distinct(new[] { EmbeddingTags.OfItem(id), " ", null, "page", EmbeddingTags.OfItem(Guid.Parse(id.ToString("N"))) }));
        Assert.Empty(EmbeddingTags.Distinct(null));
    }

    [Theory]
    [InlineData(" {0DE95AE4-41AB-4D01-9EB0-67441B7C2450} ", true)]
    [InlineData("0de95ae441ab4d019eb067441b7c2450", true)]
    [InlineData("0de95ae4-41ab-4d01-9eb0-67441b7c2450 teaser", false)]
    [InlineData("", false)]
    public void OnlyAQueryThatIsWhollyAnItemIdSkipsTheSemanticSearch(string query, bool pureId)
    {
        Assert.Equal(pureId, SearchQueryClassifier.IsPureItemIdQuery(query));
        // The provider claims only non-empty queries that are not a pure item id.
        Assert.Equal(!pureId && query.Length > 0, AiSearchProviderEligibility.CanHandle(false, query));
    }
}
