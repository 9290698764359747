/*
 * Tests the realtime CSRF policy on request facts built for one editor URL on port 6180, and the
 * policy that rewrites a URL from forwarded headers. A first GET receives one token in two cookies
 * whose names carry the port. A POST that echoes the token in the header, sends the marker header
 * and comes from the same origin passes. A POST without the marker, with a mismatched token or
 * from a foreign origin is refused with 403.
 */
using Ixrovik.Security;
using Xunit;

namespace Ixrovik.Tests.Server;

public sealed class RealtimeCsrfPolicyTests
{
	/// <summary>
	/// Every request here requires the marker header. Cookies are read from the optional
	/// dictionary, so leaving it null means the request carries no cookies.
	/// </summary>
	private static CsrfRequestFacts Facts(string method, string origin = null, IDictionary<string, string> cookies = null, string header = null, string token = null)
		=> new()
		{
			RawRequestUri = new Uri("http://editor.test:6180/ixrovik/api/save"),
			HttpMethod = method,
			Origin = origin,
			IxrovikRequestHeader = header,
			HeaderToken = token,
			RequireIxrovikRequestHeader = true,
			ReadCookie = name => cookies != null && cookies.TryGetValue(name, out var value) ? value : null,
			RemoteAddress = "10.0.0.5",
		};

	[Fact]
	public void AFirstVisitGetsOneTokenInBothCookiesAndASaveEchoingItPasses()
	{
		var first = RealtimeCsrfPolicy.Evaluate(Facts("GET"));
		Assert.True(first.Allowed);
		Assert.Equal("XSRF-TOKEN-6180", first.CookieNames.Readable);
		Assert.Equal(2, first.Cookies.Length);
		// Both cookies carry the same token. Only the first is HttpOnly, so script can read the
		// second one and echo it back.
		Assert.Equal(first.Cookies[0].Value, first.Cookies[1].Value);
		Assert.True(first.Cookies[0].HttpOnly);
		Assert.False(first.Cookies[1].HttpOnly);

		var token = first.Cookies[0].Value;
		var cookies = new Dictionary<string, string> { [first.CookieNames.AntiForgery] = token, [first.CookieNames.Readable] = token };
		var save = RealtimeCsrfPolicy.Evaluate(Facts("POST", "http://editor.test:6180", cookies, "fetch", token));
		Assert.True(save.Allowed);
		// A request that already holds the cookies is not sent new ones.
		Assert.Empty(save.Cookies);
	}

	[Fact]
	public void UnsafeRequestsWithoutTheMarkerTheTokenOrTheOriginAreRefused()
	{
		// These are the port-suffixed cookie names that the first test received, both holding the
		// token "t".
		var cookies = new Dictionary<string, string> { ["__RequestVerificationToken-6180"] = "t", ["XSRF-TOKEN-6180"] = "t" };

		var noMarker = RealtimeCsrfPolicy.Evaluate(Facts("POST", null, cookies, null, "t"));
		var wrongToken = RealtimeCsrfPolicy.Evaluate(Facts("POST", null, cookies, "fetch", "other"));
		var crossOrigin = RealtimeCsrfPolicy.Evaluate(Facts("POST", "http://evil.test", cookies, "fetch", "t"));

		Assert.All(new[] { noMarker, wrongToken, crossOrigin }, result =>
		{
			Assert.False(result.Allowed);
			Assert.Equal(403, result.StatusCode);
			Assert.True(result.Decision.IsUnsafeMethod);
		});
		Assert.False(RealtimeCsrfPolicy.IsSameOrigin(Facts("GET", "http://evil.test")));
		Assert.True(RealtimeCsrfPolicy.IsSameOrigin(Facts("GET")));
	}

	[Fact]
	public void ForwardedHeadersMoveTheOriginOnlyForATrustedProxy()
	{
		var forwarded = new System.Collections.Specialized.NameValueCollection
		{
			["X-Forwarded-Proto"] = "https",
			["X-Forwarded-Host"] = "cms.example.org",
		};
		var current = new Uri("http://10.0.0.2:8080/ixrovik");

		// The remote address is not in the trusted proxy list, so the same URI instance comes back
		// unchanged.
		Assert.Same(current, ForwardedRequestUrlPolicy.Resolve(current, "10.0.0.9", forwarded, "10.0.0.1"));
		// The IPv4-mapped IPv6 address matches the first entry of the semicolon-separated proxy
		// list, so scheme and host come from the forwarded headers and the path is kept.
		Assert.Equal("https://cms.example.org/ixrovik", ForwardedRequestUrlPolicy.Resolve(current, "::ffff:10.0.0.1", forwarded, "10.0.0.1; 10.0.0.3").ToString());
	}
}
