/*
 * Tests Search Console property rules and error mapping: which property strings are valid, which
 * listed site is chosen for a page, and how a refused API call surfaces through GoogleApiTransport
 * as GoogleApiException.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Analytics.Google;
using Xunit;

namespace Ixrovik.Tests.Ai;

public class SearchConsoleRuleTests
{
    /// <summary>
    /// One domain property, one readable URL prefix and one prefix where the account is unverified.
    /// </summary>
    private static readonly SearchConsoleSite[] Sites =
    {
        new() { SiteUrl = "sc-domain:example.com", PermissionLevel = "siteFullUser" },
        new() { SiteUrl = "https://www.example.com/blog/", PermissionLevel = "siteRestrictedUser" },
        new() { SiteUrl = "https://shop.example.com/", PermissionLevel = "siteUnverifiedUser" },
    };

    /// <summary>
    /// Valid means the sc-domain: form or an http(s) prefix ending in a slash.
    /// </summary>
    [Theory]
    [InlineData("sc-domain:example.com", true)]
    [InlineData("https://www.example.com/", true)]
    [InlineData("https://www.example.com", false)]
    [InlineData("ftp://www.example.com/", false)]
    [InlineData("example.com", false)]
    public void APropertyIsADomainOrAUrlPrefixEndingInASlash(string property, bool valid)
    {
        Assert.Equal(valid, SearchConsoleClient.IsValidProperty(property));
    }

    [Fact]
    public void AReadableConfiguredPropertyWinsElseTheNarrowestReadableOneCoveringThePage()
    {
        // The configured property matches case-insensitively and comes back in its listed
        // spelling.
        Assert.Equal("sc-domain:example.com", SearchConsoleClient.ResolveProperty("SC-DOMAIN:example.com", "https://www.example.com/blog/a", Sites));
        // With nothing configured, both the domain property and the /blog/ prefix cover the page,
        // and the narrower prefix wins. A restricted user counts as readable.
        Assert.Equal("https://www.example.com/blog/", SearchConsoleClient.ResolveProperty(null, "https://www.example.com/blog/a", Sites));
        // The configured shop prefix is unverified, so the domain property covering
        // shop.example.com is used instead.
        Assert.Equal("sc-domain:example.com", SearchConsoleClient.ResolveProperty("https://shop.example.com/", "https://shop.example.com/cart", Sites));
        Assert.Null(SearchConsoleClient.ResolveProperty(null, "https://other.org/", Sites));
    }

    private sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.TooManyRequests)
            {
                Content = new StringContent("{\"error\":{\"code\":429,\"message\":\"Quota exceeded.\",\"status\":\"RESOURCE_EXHAUSTED\"}}")
            });
    }

    /// <summary>
    /// Returns a fixed token, so only the transport's handling of the 429 answer is under test.
    /// </summary>
    private sealed class FixedToken : IGoogleAccessTokenProvider
    {
        public Task<string> GetAccessTokenAsync(GoogleCredentialReference credential, System.Collections.Generic.IReadOnlyList<string> scopes, CancellationToken cancellationToken) =>
            Task.FromResult("tok");
    }

    [Fact]
    public async Task AGoogleRefusalBecomesAnApiErrorWithItsStatus()
    {
        var client = new SearchConsoleClient(new GoogleApiTransport(new HttpClient(new Refusing()), new FixedToken()));
        var credential = GoogleCredentialReference.Parse("UseMetadataServer=true");

        var error = await Assert.ThrowsAsync<GoogleApiException>(() =>
            client.QueryAsync("sc-domain:example.com", "2026-01-01", "2026-01-07", null, new[] { "https://www.example.com/a" }, 1, credential, CancellationToken.None));

        // A 429 with RESOURCE_EXHAUSTED is flagged as quota, and the message is taken from
        // error.message.
        Assert.True(error.IsQuota);
        Assert.Equal("Quota exceeded.", error.Message);
        // A property without a valid form also fails with GoogleApiException.
        await Assert.ThrowsAsync<GoogleApiException>(() =>
            client.QueryAsync("example.com", "2026-01-01", "2026-01-07", null, null, 1, credential, CancellationToken.None));
    }
}
