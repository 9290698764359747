using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Ixrovik.Tests.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Tests.HostJobs;

/// <summary>
/// The booted host of <see cref="HostBootTests.BootedHost"/> with its bootstrap administrator
/// signed in and past the first password change, calling the routes as the editor page does: JSON
/// bodies, the <c>X-Ixrovik-Request</c> marker and the anti-forgery token the host hands out in
/// its readable cookie.
/// </summary>
public sealed class SignedInHost : IAsyncLifetime
{
	private const string AdminPassword = "Boot-Admin-Pass-1";
	private HttpClient? _client;
	private CookieContainer? _cookies;

	public HostBootTests.BootedHost Host { get; } = new();

	public async Task InitializeAsync()
	{
		await Host.InitializeAsync();
		_cookies = new CookieContainer();
		_client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies })
		{
			BaseAddress = Host.Client().BaseAddress,
		};
		using var signedIn = await PostFormAsync(_client, "/ixrovik/auth/login", new() { ["UserName"] = "Admin", ["Password"] = AdminPassword });
		using var changed = await PostFormAsync(_client, "/ixrovik/auth/change-password", new()
		{
			["CurrentPassword"] = AdminPassword,
			["NewPassword"] = AdminPassword + "-changed",
			["ConfirmPassword"] = AdminPassword + "-changed",
		});
		Assert.Equal(HttpStatusCode.Redirect, changed.StatusCode);
		// The editor's routes hand out the anti-forgery cookie the page echoes on every post.
		using var status = await _client.GetAsync("/ixrovik/status");
		status.EnsureSuccessStatusCode();
	}

	public async Task DisposeAsync()
	{
		_client?.Dispose();
		await Host.DisposeAsync();
	}

	public async Task<(HttpStatusCode Status, JToken? Body)> GetAsync(string path)
	{
		using var response = await _client!.GetAsync(path);
		return (response.StatusCode, await BodyAsync(response));
	}

	public async Task<(HttpStatusCode Status, JToken? Body)> PostAsync(string path, object body)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, path)
		{
			Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"),
		};
		request.Headers.Add("X-Ixrovik-Request", "fetch");
		request.Headers.Add("X-Ixrovik-CSRF-Token", _cookies!.GetAllCookies().First(cookie => cookie.Name.StartsWith("XSRF-TOKEN", StringComparison.Ordinal)).Value);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		using var response = await _client!.SendAsync(request);
		return (response.StatusCode, await BodyAsync(response));
	}

	/// <summary>Posts a form with the antiforgery token that the same page's GET hands out.</summary>
	internal static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string path, Dictionary<string, string> fields)
	{
		var page = await client.GetStringAsync(path);
		fields["__RequestVerificationToken"] = WebUtility.HtmlDecode(Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value);
		return await client.PostAsync(path, new FormUrlEncodedContent(fields));
	}

	private static async Task<JToken?> BodyAsync(HttpResponseMessage response)
	{
		var text = await response.Content.ReadAsStringAsync();
		return text.Length == 0 ? null : JToken.Parse(text);
	}
}
