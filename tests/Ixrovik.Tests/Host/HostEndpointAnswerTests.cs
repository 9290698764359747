/*
 * Signs the bootstrap administrator of the shared booted host in through the login form and makes
 * the first password change. It then reads two JSON endpoints and checks only that each body names
 * its top-level collection. The host, its database and its process-wide state come from the setup
 * and teardown of the fixture that the boot tests use.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Ixrovik.Tests.Host;

/// <summary>
/// Endpoints whose handlers take only the request write the answer they return, as a signed-in
/// administrator of the booted host reads it.
/// </summary>
[Collection("Sql")]
public sealed class HostEndpointAnswerTests : IClassFixture<HostBootTests.BootedHost>
{
	private const string AdminPassword = "Boot-Admin-Pass-1";
	private readonly HostBootTests.BootedHost _host;

	public HostEndpointAnswerTests(HostBootTests.BootedHost host) => _host = host;

	[Fact]
	public async Task BrowseRootsAndTheMountListAnswerWithTheirBodies()
	{
		using var client = _host.Client();
		using var signedIn = await PostFormAsync(client, "/ixrovik/auth/login", new() { ["UserName"] = "Admin", ["Password"] = AdminPassword });
		using var changed = await PostFormAsync(client, "/ixrovik/auth/change-password", new()
		{
			["CurrentPassword"] = AdminPassword,
			["NewPassword"] = AdminPassword + "-changed",
			["ConfirmPassword"] = AdminPassword + "-changed",
		});
		Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);

		Assert.Contains("\"roots\"", await client.GetStringAsync("/ixrovik/browse/roots"));
		Assert.Contains("\"mounts\"", await client.GetStringAsync("/ixrovik/integrations/typo3/mounts"));
	}

	private static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string path, Dictionary<string, string> fields)
	{
		var page = await client.GetStringAsync(path);
		// The token is taken from the page's hidden field and HTML-decoded, because the page
		// writes it encoded; a page without that field gives an empty match, so an empty token is
		// posted.
		fields["__RequestVerificationToken"] = WebUtility.HtmlDecode(Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value);
		return await client.PostAsync(path, new FormUrlEncodedContent(fields));
	}
}
