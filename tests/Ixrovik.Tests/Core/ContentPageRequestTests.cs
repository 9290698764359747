/*
 * Checks ContentPageRequest.Matches. Null text matches any name. Otherwise the trimmed text must
 * occur in the name regardless of case, and a null name never matches.
 */
using Ixrovik.Content.Contracts;
using Xunit;

namespace Ixrovik.Tests.Core;

public class ContentPageRequestTests
{
    [Theory]
    [InlineData(null, "Anything", true)]
    [InlineData("  news ", "Latest NEWS items", true)]
    [InlineData("news", "Events", false)]
    [InlineData("news", null, false)]
    public void Text_matches_names_by_case_blind_substring(string? text, string? name, bool matches)
    {
        Assert.Equal(matches, new ContentPageRequest(text: text).Matches(name));
    }
}
